/*
 * Runs the program end to end without the Stubs services. It covers the thunderbird service
 * writing into a local mailbox file, an unknown service failing every file, and a call with no
 * files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PstEngine.Tests
{
    public class RunTests
    {
        [Fact]
        public void ThunderbirdAppendsEachItemToTheNamedMbox()
        {
            string home = Engine.NewFolder();
            Directory.CreateDirectory(Path.Combine(home, ".thunderbird", "p1.default"));
            // The Default=1 profile is listed second and is the only one whose folder exists, so
            // the mailbox is expected under p1.default, not under the first section's path.
            File.WriteAllText(Path.Combine(home, ".thunderbird", "profiles.ini"),
                "[Profile1]\nName=other\nIsRelative=1\nPath=p0.other\n\n[Profile0]\nName=default\nIsRelative=1\nPath=p1.default\nDefault=1\n");
            string email = Engine.Email(home, "Quarterly report", "notes.txt");
            string contact = Engine.Contact(home, "Jo Bloggs");

            // HOME points at the temp folder so the program finds .thunderbird there.
            var run = Engine.Run(new Dictionary<string, string> { ["HOME"] = home }, "--service", "thunderbird", "--folder", "Imported", email, contact);

            Assert.Equal(0, run.Exit);
            Assert.Equal(new[] { $"sent {email}", $"sent {contact}" }, run.Out.Split('\n').Where(l => l.StartsWith("sent")));
            string mbox = File.ReadAllText(Path.Combine(home, ".thunderbird", "p1.default", "Mail", "Local Folders", "Imported"));
            // One From separator per item; the body line From the archive must appear as >From so
            // it is not read as a third.
            Assert.Equal(2, mbox.Split('\n').Count(l => l.StartsWith("From ")));
            Assert.Contains(">From the archive", mbox);
            Assert.Contains("name=notes.txt", mbox);
            Assert.Contains("YXR0YWNoZWQgdGV4dA==", mbox);
            Assert.Contains("Subject: Jo Bloggs", mbox);
        }

        [Fact]
        public void UnknownServiceFailsEachFileAndExitsOne()
        {
            string folder = Engine.NewFolder();
            string first = Engine.Email(folder, "One");
            string second = Engine.Email(folder, "Two");

            var run = Engine.Run(null, "--service", "carrier-pigeon", first, second);

            // Exit 1 with a failed line for each file: the program still tries the second file
            // after the first fails.
            Assert.Equal(1, run.Exit);
            Assert.Contains($"failed {first}: Error sending message: Unsupported email service: carrier-pigeon", run.Err);
            Assert.Contains($"failed {second}: Error sending message: Unsupported email service: carrier-pigeon", run.Err);
        }

        [Fact]
        public void NoFilePrintsUsageAndExitsTwo()
        {
            var run = Engine.Run(null, "--service", "thunderbird");

            Assert.Equal(2, run.Exit);
            Assert.StartsWith("usage:", run.Err);
        }
    }
}
