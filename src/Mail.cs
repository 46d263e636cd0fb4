/*
 * Sends email over SMTP using settings read from Mail.ini in the working directory. Every send
 * first calls LesInnSettinger, so file values are re-read each time and overwrite any matching
 * public fields a caller has set. Send passes an empty recipient to SendTo, which then falls back
 * to the configured TilAdresse. SendToWithAttachment and MailFeil read the settings into a
 * separate, newly created Mail instance and send from that, leaving this instance's fields as they
 * were. Failures are logged through Log and reported as a false return rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows.Forms;

namespace JBLibrary
{
   public class Mail
   {
      private readonly JB_Files files = new();
      private readonly JB_Strings strings = new();
      private readonly Tools tools = new();

      private static readonly string MailFile = "Mail.ini";
      /// <summary>
      /// Evaluated once when the type is initialized, so a later change of the current directory
      /// does not move where Mail.ini is read from.
      /// </summary>
      private static readonly string MailFilePath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;

      private readonly bool LogEvents = true;
      public string TilAdresse = "";
      public string FraAdresse = "";
      public string VisningsAdresse = "";
      public string SMTPServer = "";
      public string Bruker = "";
      public string Passord = "";
      /// <summary>
      /// Used when Mail.ini has no PORT line, or when the PORT value is not numeric and the
      /// assignment below is skipped.
      /// </summary>
      public int Port = 25;

    /// <summary>
    /// Each line containing '=' is split at its first '='. The key is trimmed and upper-cased, so
    /// "port", "Port" and "PORT" all match. The value is everything after that '=', trimmed, and
    /// may itself contain further '=' characters. Keys that are not recognised are ignored, and a
    /// null result from ReadFrom is treated as an empty file.
    /// </summary>
    private void LesInnSettinger()
    {
      // Les inn settingne fra fila
      string Innhold, Verdi;

      foreach (string En_Linje in files.ReadFrom(MailFilePath + MailFile) ?? new List<string>())
      {
        if (En_Linje != "" && En_Linje.Contains("="))
        {
          Innhold = En_Linje.Substring(0, En_Linje.IndexOf("=")).Trim().ToUpper();
          // Length arithmetic example: for "Port=587", IndexOf gives 4, so Substring(5, 8 - 4 - 1)
          // returns "587".
          Verdi = En_Linje.Substring(En_Linje.IndexOf("=") + 1, En_Linje.Length - En_Linje.IndexOf("=") - 1).Trim();

          switch (Innhold)
          {
            case "TILADRESSE": TilAdresse = Verdi; break;
            case "FRAADRESSE": FraAdresse = Verdi; break;
            case "VISNINGSADRESSE": VisningsAdresse = Verdi; break;
            case "SMTPSERVER": SMTPServer = Verdi; break;
            case "BRUKER": Bruker = Verdi; break;
            case "PASSORD": Passord = Verdi; break;
            case "PORT":
              if (strings.isNumeric(Verdi))
              {
                Port = Convert.ToInt32(Verdi);
              }
              else
              {
                System.Windows.Forms.MessageBox.Show("Feil med Port i Mail.ini");
                Application.Exit();
              }
              break;
          }
        }
      }

      // The non-short-circuit | evaluates all four checks, and any one empty value triggers the
      // message. Bruker, Passord and Port are not required here.
      if (SMTPServer == "" | TilAdresse == "" | FraAdresse == "" | VisningsAdresse == "")
      {
        System.Windows.Forms.MessageBox.Show("Feil i " + MailFile);
        Application.Exit();
      }
    }

      public bool Send(string Tittel, string Tekst, bool Logging)
      {
         string Prosedyre = "Send";
         try
         {
            // An empty recipient makes SendTo use TilAdresse from Mail.ini. SendTo handles its own
            // exceptions, so this catch only sees errors that escape it.
            return SendTo("", Tittel, Tekst);
         }
         catch (Exception e)
         {
            Log.ToFile(Prosedyre, "", e);
            return false;
         }
      }

      public bool SendTo(string To, string Tittel, string Tekst)
      {
         LesInnSettinger();

         try
         {
            NetworkCredential networkCredential = new()
            {
               UserName = Bruker,
               Password = Passord
            };

            // The 10000 ms timeout gives each send at most 10 seconds. EnableSsl means the server
            // must accept TLS on the configured port.
            SmtpClient smtpClient = new(SMTPServer)
            {
               UseDefaultCredentials = false,
               Credentials = networkCredential,
               Port = Port,
               Timeout = 10000,
               EnableSsl = true
            };

            MailMessage mail = new();
            if (!string.IsNullOrEmpty(To))
            {
               mail.To.Add(To);
            }
            else
            {
               mail.To.Add(TilAdresse);
            }

            mail.From = new MailAddress(FraAdresse, VisningsAdresse);
            mail.Sender = mail.From;
            // Line feeds are removed from the title before it is used as the subject.
            mail.Subject = Tittel.Replace("\n", "");
            mail.Body = Tekst;

            smtpClient.Send(mail);

            mail.Dispose();

            return true;
         }
         catch (SmtpFailedRecipientException ex)
         {
            Log.ToDebug("SendTo", "Failed recipient: " + ex.FailedRecipient + ". Error: " + ex.Message);
            return false;
         }
         catch (SmtpException ex)
         {
            Log.ToFile("SendTo", "SMTP Error", ex);
            return false;
         }
         catch (Exception e)
         {
            string Prosedyre = "SendTo";
            string Datadel = " (" + To + " - " + Tittel + ")";

            Log.ToFile(Prosedyre, Datadel, e);
            return false;
         }
      }

      /// <summary>
      /// Settings are read into a fresh Mail instance, Meg, and every address and credential comes
      /// from it. No Timeout is set, so the SmtpClient default of 100 seconds applies. If the
      /// attachment file cannot be opened, the Attachment constructor throws, the error is logged
      /// only when Logging is true, and the method returns false.
      /// </summary>
      public bool SendToWithAttachment(string To, string Tittel, string Tekst, string AttatchmentPath, bool Logging)
      {
         Mail Meg = new();
         Meg.LesInnSettinger();

         try
         {
            NetworkCredential theNetworkCredential = new NetworkCredential();
            theNetworkCredential.UserName = Meg.Bruker;
            theNetworkCredential.Password = Meg.Passord;

            SmtpClient smtpClient = new SmtpClient(Meg.SMTPServer)
            {
               UseDefaultCredentials = false,
               Credentials = theNetworkCredential,
               Port = Meg.Port,
               EnableSsl = true
            };

            MailMessage mailMessage = new();
            if (To != "" && To != null)
            {
               mailMessage.To.Add(To);
            }
            else
            {
               mailMessage.To.Add(Meg.TilAdresse);
            }

            mailMessage.From = new MailAddress(Meg.FraAdresse, Meg.VisningsAdresse);
            mailMessage.Subject = Tittel;
            mailMessage.Body = Tekst;
            mailMessage.Attachments.Add(new Attachment(AttatchmentPath));

            smtpClient.Send(mailMessage);

            if (smtpClient.Timeout == 0)
            {
               mailMessage.Dispose();
               return false;
            }

            mailMessage.Dispose();
            return true;
         }
         catch (Exception e)
         {
            if (Logging == true)
            {
               Log.ToDebug("Send", "", e);
               Log.ToFile("Send", "", e);
            }
            return false;
         }
      }

      // Test
      public void TestMail()
      {
         // The subject names the machine and the body is the current time, so a received test mail
         // shows where and when it was sent.
         if (Send("Testmail fra " + Environment.MachineName, DateTime.Now.ToString(), LogEvents))
            MessageBox.Show("Success");
         else
            MessageBox.Show("Failure");
      }

      // Spesiell Exception Håndtering som kaller på global send
      public void MailFeil(string Prosedyre, string ex)
      {
         // The subject combines a timestamp, the machine name and the failing procedure, and the
         // exception text becomes the body. Send reads Mail.ini again through SendTo.
         Mail Meg = new();
         Meg.LesInnSettinger();

         Meg.Send(DateTime.Now.ToString() + " " + Environment.MachineName + " Exception in " + Prosedyre, ex, false);
      }
   }
}
