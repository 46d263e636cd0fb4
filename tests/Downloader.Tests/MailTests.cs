/*
 * Tests Mail against a one-shot SMTP server on a loopback port that the test runs itself.
 * SmtpServer writes Mail.ini for that port into the shared folder, accepts one connection, insists
 * on STARTTLS before MAIL, upgrades the stream with a self-signed certificate, and returns the
 * DATA lines it received. The refusing variant answers the greeting with 554 and closes, which
 * Mail must report as false and log.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using JBLibrary;

namespace Downloader.Tests;

public class MailTests
{
    // Mail leser Mail.ini fra arbeidskatalogen slik den var første gang Mail ble brukt.
    private static readonly string Dir = Helpers.NewWorkingFolder();

    // Én SMTP-samtale som krever STARTTLS før MAIL; svarer 554 på hilsenen når refuse er satt. Gir tilbake DATA.
    private static Task<string> SmtpServer(bool refuse, out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port, which is read back here and written into
        // Mail.ini.
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        File.WriteAllText(Path.Combine(Dir, "Mail.ini"), "TilAdresse=til@test.no\nFraAdresse=fra@test.no\nVisningsAdresse=Test\n"
            + "SMTPServer=127.0.0.1\nBruker=bruker\nPassord=hemmelig\nPort=" + port + "\n");
        return Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            // Only one client is accepted; the listener stops right away.
            listener.Stop();
            Stream stream = client.GetStream();
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            var data = new StringBuilder();
            writer.WriteLine(refuse ? "554 nei takk" : "220 test");
            string? line;
            while (!refuse && (line = reader.ReadLine()) != null)
            {
                // STARTTLS is advertised only on the plain stream; once the stream is an
                // SslStream, EHLO falls through to a plain 250 ok.
                if (line.StartsWith("EHLO") && stream is NetworkStream)
                {
                    writer.WriteLine("250-test\r\n250 STARTTLS");
                    continue;
                }
                if (line == "STARTTLS")
                {
                    writer.WriteLine("220 klar");
                    // After 220 the TLS handshake runs, and reader and writer are rebuilt on the
                    // SslStream because the old ones wrap the plain socket stream.
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(Certificate());
                    stream = tls;
                    reader = new StreamReader(stream);
                    writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                    continue;
                }
                if (line.StartsWith("MAIL") && stream is NetworkStream)
                {
                    writer.WriteLine("530 STARTTLS først");
                    continue;
                }
                if (line == "DATA")
                {
                    writer.WriteLine("354 send");
                    // Body lines are collected until the lone dot; the 250 below then acknowledges
                    // the message.
                    while ((line = reader.ReadLine()) != ".")
                        data.AppendLine(line);
                }
                // Every other command gets 250 ok, as does the end of DATA; QUIT gets 221 and ends
                // the loop.
                writer.WriteLine(line == "QUIT" ? "221 ha det" : "250 ok");
                if (line == "QUIT")
                    break;
            }
            return data.ToString();
        });
    }

    // Selvsignert sertifikat fra openssl (Mono har ikke CertificateRequest), i PKCS12 som Mono kan lese.
    private static X509Certificate2 Certificate()
    {
        string pfx = Path.Combine(Dir, "test.pfx");
        // The script writes key and certificate in PEM, then packs them into test.pfx with an
        // empty password and SHA1 and 3DES protection.
        Helpers.Script(Path.Combine(Dir, "sertifikat"), "cd \"" + Dir + "\" && openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=127.0.0.1 -days 2"
            + " && openssl pkcs12 -export -inkey k.pem -in c.pem -out test.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        Process.Start(Path.Combine(Dir, "sertifikat"))!.WaitForExit();
        return new X509Certificate2(pfx, "");
    }

    [Fact]
    public async Task SendToWithAttachmentDeliversTheMessageAndTheFileOverStartTls()
    {
        Environment.CurrentDirectory = Dir;
        ServicePointManager.ServerCertificateValidationCallback = (_, _, _, _) => true; // Selvsignert testsertifikat
        var received = SmtpServer(false, out _);
        string attachment = Path.Combine(Dir, "vedlegg.txt");
        File.WriteAllText(attachment, "innhold");

        Assert.True(new Mail().SendToWithAttachment("mottaker@test.no", "Tittel", "Teksten", attachment, true));

        string data = await received;
        Assert.Contains("To: mottaker@test.no", data);
        Assert.Contains("Subject: Tittel", data);
        Assert.Contains("vedlegg.txt", data);
        // The attachment travels Base64-encoded, so its text is searched for in that form.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("innhold")), data);
    }

    [Fact]
    public async Task SendReturnsFalseAndLogsWhenTheServerRefuses()
    {
        Environment.CurrentDirectory = Dir;
        var received = SmtpServer(true, out _);

        Assert.False(new Mail().Send("Tittel", "Teksten", true));

        await received;
        // The refusal appears in LogFile.log in the same folder as a SendTo SMTP error.
        Assert.Contains(File.ReadAllLines(Path.Combine(Dir, "LogFile.log")), l => l.Contains("SendTo: SMTP Error SmtpException"));
    }
}
