/*
 * Runs the program against the services that the shared Stubs fixture starts, passing the
 * fixture's exported variables as its environment. It then checks what those services stored under
 * the fixture's Data folder. Stored takes a path of service, account and folder names. The stored
 * data lives for the whole stubs collection, while xUnit builds a new class instance and .msg
 * folder for each test, so each test sends to folder names no other test here uses.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PstEngine.Tests
{
    [Collection("stubs")]
    public class ServiceTests
    {
        private readonly Stubs stubs;
        private readonly string folder = Engine.NewFolder();

        public ServiceTests(Stubs stubs)
        {
            this.stubs = stubs;
        }

        private (int Exit, string Out, string Err) Run(params string[] args)
        {
            return Engine.Run(stubs.Env, args);
        }

        /// <summary>
        /// Shared credential arguments; each test appends its token, folder and files.
        /// </summary>
        private static readonly string[] Gmail = { "--service", "gmail", "--client-id", "gmail-client", "--client-secret", "gmail-secret" };
        private static readonly string[] Office365 = { "--service", "office365", "--tenant-id", "contoso", "--client-id", "o365-client", "--client-secret", "o365-secret" };

        [Fact]
        public void GmailRefreshTokenStoresEmailUnderFolderLabelAndContactUnderItsType()
        {
            string email = Engine.Email(folder, "Quarterly report", "notes.txt");
            string contact = Engine.Contact(folder, "Jo Bloggs");

            var run = Run(Gmail.Concat(new[] { "--refresh-token", "gmail-refresh", "--folder", "Reports", email, contact }).ToArray());
            // The second run names the folder in upper case; the test expects it to land in the
            // existing Reports label, leaving two messages there and no REPORTS label.
            var again = Run(Gmail.Concat(new[] { "--refresh-token", "gmail-refresh", "--folder", "REPORTS", email }).ToArray());

            Assert.Equal(0, run.Exit + again.Exit);
            var reports = stubs.Stored("gmail", "alice@gmail.com", "Reports");
            Assert.Equal(2, reports.Length);
            Assert.All(reports, eml => Assert.Contains("Content-Disposition: attachment; filename=\"notes.txt\"", eml));
            // Parses the first stored message with MimeKit to check that the HTML body reaches the
            // service with its markup intact.
            Assert.Contains("<table width=100%>", MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(reports[0]))).HtmlBody);
            Assert.Empty(stubs.Stored("gmail", "alice@gmail.com", "REPORTS"));
            // The contact does not go under Reports. It goes to a Contacts label as a message
            // whose subject carries the type in brackets and whose body lists its fields as HTML.
            var card = Assert.Single(stubs.Stored("gmail", "alice@gmail.com", "Contacts"));
            Assert.Contains("Subject: [Contacts] Jo Bloggs", card);
            Assert.Contains("<p><strong>Email:</strong> jo@example.org</p>", card);
        }

        [Fact]
        public void GmailRefusedAccessTokenIsRefreshedOnceAndSentAgain()
        {
            string email = Engine.Email(folder, "Stale token");

            // An expired access token comes with a valid refresh token. The test expects exactly
            // one refresh message and one stored copy, so the refused send is retried once and not
            // duplicated.
            var run = Run(Gmail.Concat(new[] { "--oauth-token", "expired", "--refresh-token", "gmail-refresh", "--folder", "Retried", email }).ToArray());
            // A revoked refresh token cannot be recovered: the run exits 1 and the error carries
            // the service's invalid_grant reply.
            var refused = Run(Gmail.Concat(new[] { "--refresh-token", "revoked", "--folder", "Retried", email }).ToArray());

            Assert.Equal(0, run.Exit);
            Assert.Single(Regex.Matches(run.Out, "Refreshing gmail access token"));
            Assert.Single(stubs.Stored("gmail", "alice@gmail.com", "Retried"));
            Assert.Equal(1, refused.Exit);
            Assert.Contains($"failed {email}: ", refused.Err);
            Assert.Contains("invalid_grant", refused.Err);
        }

        [Fact]
        public void Office365RefreshTokenStoresEachTypeInItsNamedFolder()
        {
            string[] items = { Engine.Email(folder, "Quarterly report", "notes.txt"), Engine.Appointment(folder, "Planning"), Engine.Contact(folder, "Jo Bloggs"), Engine.Task(folder, "Review") };

            var run = Run(Office365.Concat(new[] { "--refresh-token", "o365-refresh", "--folder", "Imported" }).Concat(items).ToArray());
            // Without --folder, the email is expected in Inbox rather than in the folder of the
            // first run.
            var inbox = Run(Office365.Concat(new[] { "--refresh-token", "o365-refresh", items[0] }).ToArray());

            Assert.Equal(0, run.Exit + inbox.Exit);
            Assert.Single(stubs.Stored("graph", "bob@contoso.com", "mail", "Inbox"));
            Assert.Contains("\"name\":\"notes.txt\"", Assert.Single(stubs.Stored("graph", "bob@contoso.com", "mail", "Imported")));
            Assert.Contains("\"location\":{\"displayName\":\"Room 4\"}", Assert.Single(stubs.Stored("graph", "bob@contoso.com", "calendars", "Imported")));
            Assert.Contains("\"displayName\":\"Jo Bloggs\"", Assert.Single(stubs.Stored("graph", "bob@contoso.com", "contacts", "Imported")));
            Assert.Contains("\"title\":\"Review\"", Assert.Single(stubs.Stored("graph", "bob@contoso.com", "todo", "Imported")));
        }

        [Fact]
        public void Office365ClientCredentialsStoresEachTypeInTheUsersMailbox()
        {
            string[] items = { Engine.Email(folder, "App only"), Engine.Appointment(folder, "Planning"), Engine.Contact(folder, "Jo Bloggs"), Engine.Task(folder, "Review") };

            // With --username and no refresh token, only the client credentials are used. The
            // output is expected to show user-scoped mailFolders paths for that account.
            var run = Run(Office365.Concat(new[] { "--username", "bob@contoso.com", "--folder", "AppOnly" }).Concat(items).ToArray());

            Assert.Equal(0, run.Exit);
            Assert.Contains("users/bob@contoso.com/mailFolders", run.Out);
            Assert.Contains("\"subject\":\"App only\"", Assert.Single(stubs.Stored("graph", "bob@contoso.com", "mail", "AppOnly")));
            Assert.Single(stubs.Stored("graph", "bob@contoso.com", "calendars", "AppOnly"));
            Assert.Single(stubs.Stored("graph", "bob@contoso.com", "contacts", "AppOnly"));
            Assert.Single(stubs.Stored("graph", "bob@contoso.com", "todo", "AppOnly"));
        }

        [Fact]
        public void GmailAppPasswordUploadsEmailToFolderAndCalendarToItsType()
        {
            string email = Engine.Email(folder, "Quarterly report");
            string appointment = Engine.Appointment(folder, "Planning");

            var run = Run("--service", "gmail", "--username", "alice@gmail.com", "--password", "app-password", "--folder", "Archive", email, appointment);

            Assert.Equal(0, run.Exit);
            // Stored IMAP mail sits in a dot-prefixed folder with a new subfolder; the appointment
            // ignores --folder and lands in .Calendar.
            Assert.Contains("Subject: Quarterly report", Assert.Single(stubs.Stored("mail", "alice@gmail.com", ".Archive", "new")));
            Assert.Contains("Subject: Planning", Assert.Single(stubs.Stored("mail", "alice@gmail.com", ".Calendar", "new")));
        }

        [Fact]
        public void ImapPasswordOverSslAndStartTlsCreatesTheFolder()
        {
            string email = Engine.Email(folder, "Quarterly report");
            string[] carol = { "--service", "imap", "--server", "localhost", "--username", "carol@example.org" };

            // The same account is reached on two ports, once with --ssl true and once without, and
            // then with a wrong password on the second port.
            var ssl = Run(carol.Concat(new[] { "--port", stubs.Env["GMAIL_IMAP_PORT"], "--ssl", "true", "--password", "imap-password", "--folder", "Old Mail", email }).ToArray());
            var startTls = Run(carol.Concat(new[] { "--port", stubs.Env["STUBS_IMAP_PORT"], "--password", "imap-password", "--folder", "Old Mail", email }).ToArray());
            var wrong = Run(carol.Concat(new[] { "--port", stubs.Env["STUBS_IMAP_PORT"], "--password", "guess", "--folder", "Old Mail", email }).ToArray());

            Assert.Equal(0, ssl.Exit + startTls.Exit);
            // Two messages, one per successful run; the failed login adds none and exits 1.
            Assert.Equal(2, stubs.Stored("mail", "carol@example.org", ".Old Mail", "new").Length);
            Assert.Equal(1, wrong.Exit);
            Assert.Contains($"failed {email}: Error sending message: Authentication failed.", wrong.Err);
        }

        [Fact]
        public void ImapXoauth2TokenUploadsToTheNamedFolder()
        {
            string email = Engine.Email(folder, "Quarterly report");

            // --oauth true sends the token instead of a password for the named account.
            var run = Run("--service", "imap", "--server", "localhost", "--port", stubs.Env["STUBS_IMAP_PORT"], "--oauth", "true", "--oauth-token", "imap-token", "--username", "dave@example.org", "--folder", "Projects", email);

            Assert.Equal(0, run.Exit);
            Assert.Single(stubs.Stored("mail", "dave@example.org", ".Projects", "new"));
        }
    }
}
