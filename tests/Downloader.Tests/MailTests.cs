using System.Net;
using System.Net.Sockets;
using System.Text;
using JBLibrary;

namespace Downloader.Tests;

public class MailTests
{
    // Mail leser Mail.ini fra arbeidskatalogen slik den var første gang Mail ble brukt.
    private static readonly string Dir = Helpers.NewWorkingFolder();

    // Én SMTP-samtale uten TLS; svarer 554 på hilsenen når refuse er satt. Gir tilbake DATA.
    private static Task<string> SmtpServer(bool refuse, out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        File.WriteAllText(Path.Combine(Dir, "Mail.ini"), "TilAdresse=til@test.no\nFraAdresse=fra@test.no\nVisningsAdresse=Test\n"
            + "SMTPServer=127.0.0.1\nBruker=bruker\nPassord=hemmelig\nPort=" + port + "\n");
        return Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            listener.Stop();
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            var data = new StringBuilder();
            writer.WriteLine(refuse ? "554 nei takk" : "220 test");
            string? line;
            while (!refuse && (line = reader.ReadLine()) != null)
            {
                if (line == "DATA")
                {
                    writer.WriteLine("354 send");
                    while ((line = reader.ReadLine()) != ".")
                        data.AppendLine(line);
                }
                writer.WriteLine(line == "QUIT" ? "221 ha det" : "250 ok");
                if (line == "QUIT")
                    break;
            }
            return data.ToString();
        });
    }

    [Fact]
    public async Task SendToWithAttachmentDeliversTheMessageAndTheFile()
    {
        Environment.CurrentDirectory = Dir;
        var received = SmtpServer(false, out _);
        string attachment = Path.Combine(Dir, "vedlegg.txt");
        File.WriteAllText(attachment, "innhold");

        Assert.True(new Mail().SendToWithAttachment("mottaker@test.no", "Tittel", "Teksten", attachment, true));

        string data = await received;
        Assert.Contains("To: mottaker@test.no", data);
        Assert.Contains("Subject: Tittel", data);
        Assert.Contains("vedlegg.txt", data);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("innhold")), data);
    }

    [Fact]
    public async Task SendReturnsFalseAndLogsWhenTheServerRefuses()
    {
        Environment.CurrentDirectory = Dir;
        var received = SmtpServer(true, out _);

        Assert.False(new Mail().Send("Tittel", "Teksten", true));

        await received;
        Assert.Contains(File.ReadAllLines(Path.Combine(Dir, "LogFile.log")), l => l.Contains("SendTo: SMTP Error SmtpException"));
    }
}
