using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;

namespace PstEngine
{
    partial class Program
    {
        private static readonly string[] OptionNames = { "service", "username", "password", "server", "port", "ssl", "folder", "tenant-id", "client-id", "client-secret", "oauth", "oauth-token", "refresh-token" };

        private static async Task<int> Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && OptionNames.Contains(args[i].Substring(2)) && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    files.Add(args[i]);
            }

            if (files.Count == 0)
            {
                Console.Error.WriteLine("usage: PstEngine --service gmail|office365|imap|thunderbird [--username U] [--password P] [--server HOST] [--port N] [--ssl true|false] [--folder F] [--tenant-id T] [--client-id ID] [--client-secret S] [--oauth true|false] [--oauth-token T] [--refresh-token R] FILE.msg...");
                return 2;
            }

            string Option(string name) => options.TryGetValue(name, out var value) ? value : "";
            bool allSent = true;
            foreach (var file in files)
            {
                try
                {
                    var msg = MapiMessage.Load(file);
                    if (await SendEmailMessageAsync(msg, Option("service"), Option("username"), Option("password"), Option("server"), Option("folder"), Option("tenant-id"), Option("client-id"), Option("client-secret"), Option("port"), Option("ssl").Equals("true", StringComparison.OrdinalIgnoreCase), Option("oauth").Equals("true", StringComparison.OrdinalIgnoreCase), Option("oauth-token"), Option("refresh-token")))
                    {
                        Console.WriteLine($"sent {file}");
                        continue;
                    }
                    Console.Error.WriteLine($"failed {file}: the service did not store the item");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"failed {file}: {ex.Message}");
                }
                allSent = false;
            }
            return allSent ? 0 : 1;
        }

        private static readonly (string Prefix, string DataType)[] MessageClassTypes =
        {
            ("IPM.Appointment", "Calendar"), ("IPM.Schedule.Meeting", "Calendar"), ("IPM.Contact", "Contacts"),
            ("IPM.DistList", "DistributionList"), ("IPM.Task", "Tasks"), ("IPM.StickyNote", "Notes"), ("IPM.Activity", "Journal"),
            ("IPM.Post.Rss", "RssFeed"), ("IPM.Post", "Post"), ("IPM.Document", "Document")
        };

        private static string DetectDataType(MapiMessage msg)
        {
            string messageClass = msg.MessageClass ?? "";
            foreach (var (prefix, dataType) in MessageClassTypes)
            {
                if (messageClass.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return dataType;
            }
            return "Email";
        }

        private static string GetGmailAppPasswordFolder(string dataType, MapiMessage msg)
        {
            return dataType;
        }
    }
}
