using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Aspose.Email.Mapi;

namespace PstEngine
{
    partial class Program
    {
        private static bool SendViaImapForGmail(MapiMessage msg, string username, string password, string destinationFolder)
        {
            return SendViaGmail(msg, username, password, false, "", "", "", "", destinationFolder);
        }

        private static bool SendViaGmail(MapiMessage msg, string username, string password, bool useOAuth, string oauthToken, string refreshToken, string clientId, string clientSecret, string destinationFolder)
        {
            string host = Environment.GetEnvironmentVariable("GMAIL_IMAP_HOST") ?? "imap.gmail.com";
            string port = Environment.GetEnvironmentVariable("GMAIL_IMAP_PORT") ?? "993";
            return SendViaImap(msg, username, password, host, port, true, useOAuth, oauthToken, refreshToken, clientId, clientSecret, destinationFolder);
        }

        private static bool SendViaImap(MapiMessage msg, string username, string password, string server, string port, bool useSSL, bool useOAuth, string oauthToken, string refreshToken, string clientId, string clientSecret, string destinationFolder)
        {
            int portNumber = string.IsNullOrEmpty(port) ? (useSSL ? 993 : 143) : int.Parse(port);
            using var client = new ImapClient();
            client.Connect(server, portNumber, useSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
            if (useOAuth)
                client.Authenticate(new SaslMechanismOAuth2(username, oauthToken));
            else
                client.Authenticate(username, password);

            IMailFolder folder = client.Inbox;
            if (!string.IsNullOrWhiteSpace(destinationFolder))
            {
                try
                {
                    folder = client.GetFolder(destinationFolder);
                }
                catch (FolderNotFoundException)
                {
                    Logger.LogInfo($"Creating IMAP folder: {destinationFolder}");
                    folder = client.GetFolder(client.PersonalNamespaces[0]).Create(destinationFolder, true);
                }
            }

            folder.Append(MimeMessage.CreateFromMailMessage(msg.ToMailMessage(new MailConversionOptions())));
            client.Disconnect(true);
            Logger.LogInfo($"Uploaded {msg.Subject} to IMAP folder {folder.FullName} on {server}");
            return true;
        }

        private static bool SendViaThunderbird(MapiMessage msg, string destinationFolder)
        {
            string root = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".thunderbird");

            var profiles = new List<Dictionary<string, string>>();
            Dictionary<string, string> section = null;
            foreach (var line in File.ReadAllLines(Path.Combine(root, "profiles.ini")).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    section = line.StartsWith("[Profile", StringComparison.OrdinalIgnoreCase) ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : null;
                    if (section != null)
                        profiles.Add(section);
                }
                else if (section != null && line.Contains('='))
                {
                    section[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }

            var profile = profiles.FirstOrDefault(p => p.GetValueOrDefault("Default") == "1") ?? profiles.First();
            string profilePath = profile.GetValueOrDefault("IsRelative") == "1" ? Path.Combine(root, profile["Path"]) : profile["Path"];
            string mboxPath = Path.Combine(profilePath, "Mail", "Local Folders", string.IsNullOrWhiteSpace(destinationFolder) ? "Inbox" : destinationFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(mboxPath));

            var format = FormatOptions.Default.Clone();
            format.NewLineFormat = NewLineFormat.Unix;
            using var buffer = new MemoryStream();
            MimeMessage.CreateFromMailMessage(msg.ToMailMessage(new MailConversionOptions())).WriteTo(format, buffer);

            // mboxrd: a line that would read as a "From " separator gets one more '>'.
            var mbox = new StringBuilder($"From - {DateTime.UtcNow.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture)}\n");
            foreach (var line in Encoding.Latin1.GetString(buffer.ToArray()).TrimEnd('\n').Split('\n'))
                mbox.Append(Regex.IsMatch(line, "^>*From ") ? ">" : "").Append(line).Append('\n');
            File.AppendAllText(mboxPath, mbox.Append('\n').ToString(), Encoding.Latin1);
            Logger.LogInfo($"Appended {msg.Subject} to {mboxPath}");
            return true;
        }
    }
}
