// STAND-IN for the mail client that Helper.SendEmail starts (Helper.getEmailClientName), which cannot be had
// here. Given the path of the email XML, it writes each EmailItem as an .eml message into the Outbox folder of the
// temp folder. An item with Show='True' is written as an unsent draft (X-Unsent: 1): the real client opens it
// for the user to finish.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace EmailClient
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                string outbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Outbox")).FullName;
                XmlDocument email = new XmlDocument();
                email.Load(args[0]);
                foreach (XmlElement item in email.SelectNodes("//EmailItems/EmailItem"))
                {
                    string boundary = Guid.NewGuid().ToString("N");
                    StringBuilder message = new StringBuilder();
                    if (string.Compare(item.GetAttribute("Show"), "True", true) == 0) message.Append("X-Unsent: 1\r\n");
                    message.Append("To: " + item.SelectSingleNode("To").InnerText + "\r\n");
                    message.Append("Cc: " + item.SelectSingleNode("CC").InnerText + "\r\n");
                    message.Append("Subject: " + item.SelectSingleNode("Subject").InnerText + "\r\n");
                    message.Append("MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
                    message.Append("--" + boundary + "\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + item.SelectSingleNode("Body").InnerText + "\r\n");
                    foreach (XmlNode attachment in item.SelectNodes("Attachments/Attachment"))
                    {
                        string name = Path.GetFileName(attachment.InnerText);
                        message.Append("--" + boundary + "\r\nContent-Type: application/octet-stream; name=\"" + name + "\"\r\n");
                        message.Append("Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"" + name + "\"\r\n\r\n");
                        message.Append(Convert.ToBase64String(File.ReadAllBytes(attachment.InnerText), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                    }
                    message.Append("--" + boundary + "--\r\n");
                    File.WriteAllText(Path.Combine(outbox, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + boundary + ".eml"), message.ToString());
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
