// Stand-in for Aspose.Email, which needs a paid licence: only the members that PstEngine calls,
// reading .msg files through the MsgReader package.
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MsgReader.Outlook;

namespace Aspose.Email.Storage.Pst { }
namespace Aspose.Email.Storage.Mbox { }
namespace Aspose.Email.Mime { }

namespace Aspose.Email.Mapi
{
    public class MailConversionOptions { }

    public class MapiMessage
    {
        public string Subject { get; private set; }
        public string Body { get; private set; }
        public string BodyHtml { get; private set; }
        public DateTime DeliveryTime { get; private set; }
        public DateTime ClientSubmitTime { get; private set; }
        public string MessageClass { get; private set; }
        public string DisplayName { get; private set; }
        public string SenderEmailAddress { get; private set; }
        public string SenderName { get; private set; }
        private (string Email, string Name, RecipientType? Type)[] recipients;
        private (string Name, byte[] Data, string MimeType)[] attachments;

        public static MapiMessage Load(string path)
        {
            using var message = new MsgReader.Outlook.Storage.Message(path);
            return new MapiMessage
            {
                Subject = message.Subject,
                Body = message.BodyText,
                BodyHtml = message.BodyHtml,
                DeliveryTime = message.ReceivedOn?.UtcDateTime ?? DateTime.MinValue,
                ClientSubmitTime = message.SentOn?.UtcDateTime ?? DateTime.MinValue,
                MessageClass = message.GetMapiProperty("001A") as string,
                DisplayName = message.GetMapiProperty("3001") as string,
                SenderEmailAddress = message.Sender?.Email,
                SenderName = message.Sender?.DisplayName,
                recipients = message.Recipients.Select(r => (r.Email, r.DisplayName, r.Type)).ToArray(),
                attachments = message.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>().Select(a => (a.FileName, a.Data, a.MimeType)).ToArray()
            };
        }

        public MailMessage ToMailMessage(MailConversionOptions options)
        {
            var mail = new MailMessage { Subject = Subject ?? "", IsBodyHtml = BodyHtml != null, Body = BodyHtml ?? Body ?? "" };
            if (!string.IsNullOrEmpty(SenderEmailAddress))
                mail.From = new MailAddress(SenderEmailAddress, SenderName);
            foreach (var (email, name, type) in recipients.Where(r => !string.IsNullOrEmpty(r.Email)))
            {
                if (type == RecipientType.Cc)
                    mail.CC.Add(new MailAddress(email, name));
                else if (type == RecipientType.To)
                    mail.To.Add(new MailAddress(email, name));
            }
            foreach (var (name, data, mimeType) in attachments)
                mail.Attachments.Add(new Attachment(new MemoryStream(data), name, mimeType ?? "application/octet-stream"));
            var date = DeliveryTime != DateTime.MinValue ? DeliveryTime : ClientSubmitTime;
            if (date != DateTime.MinValue)
                mail.Headers.Add("Date", date.ToString("R"));
            return mail;
        }
    }

    public static class AttachmentExtensions
    {
        public static void Save(this Attachment attachment, Stream stream)
        {
            attachment.ContentStream.Position = 0;
            attachment.ContentStream.CopyTo(stream);
        }
    }
}
