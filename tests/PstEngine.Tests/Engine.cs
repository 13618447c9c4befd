/*
 * Builds the inputs for the other test classes and runs the program under test. Run starts the
 * built PstEngine.dll through dotnet with the given arguments and extra environment. Exec returns
 * the process's exit code, standard output and standard error. The item helpers write .msg files
 * with MsgKit into a folder from NewFolder. Each item has a fixed sender, body and dates, so the
 * tests can look for exact strings in what the program sends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MsgKit;

namespace PstEngine.Tests
{
    // Runs the built program as a process and writes its .msg inputs with MsgKit.
    static class Engine
    {
        /// <summary>
        /// Five levels up from the test output folder, taken as the folder that holds stubs/; Stubs
        /// uses it to find its start and stop scripts.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        public static (int Exit, string Out, string Err) Run(IDictionary<string, string> env, params string[] args)
        {
            return Exec("dotnet", env, args.Prepend(Path.Combine(AppContext.BaseDirectory, "PstEngine.dll")));
        }

        public static (int Exit, string Out, string Err) Exec(string program, IDictionary<string, string> env, IEnumerable<string> args)
        {
            var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            // Each argument is added as its own entry, so values with spaces, such as the folder
            // Old Mail, arrive whole.
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // Entries are set over the environment the child inherits; a null env leaves that
            // environment unchanged.
            foreach (var (name, value) in env ?? new Dictionary<string, string>())
                start.Environment[name] = value;
            using var process = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill and block the child before WaitForExit.
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }

        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("pstengine-").FullName;
        }

        public static string Email(string folder, string subject, string attachment = null)
        {
            using var email = new Email(new Sender("ann@example.org", "Ann"), subject);
            email.Recipients.AddTo("bob@contoso.com", "Bob");
            // The second line begins with From, which the mbox test expects to find escaped.
            email.BodyText = $"Body of {subject}\nFrom the archive";
            email.BodyHtml = $"<table width=100%><tr><td>Body of {subject}</td></tr></table>\nFrom the archive";
            email.SentOn = new DateTime(2024, 3, 1, 9, 30, 0, DateTimeKind.Utc);
            if (attachment != null)
                email.Attachments.Add(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("attached text")), attachment);
            return Save(folder, subject, email);
        }

        public static string Contact(string folder, string name)
        {
            using var contact = new Contact(new Sender("jo@example.org", name), name) { GivenName = name, BodyText = "Phone: +1 555 0100" };
            return Save(folder, name, contact);
        }

        public static string Appointment(string folder, string subject)
        {
            using var appointment = new Appointment(new Sender("ann@example.org", "Ann"), subject)
            {
                Location = "Room 4",
                BodyText = "Where: Room 4",
                MeetingStart = new DateTime(2024, 3, 2, 9, 0, 0, DateTimeKind.Utc),
                MeetingEnd = new DateTime(2024, 3, 2, 10, 0, 0, DateTimeKind.Utc)
            };
            return Save(folder, subject, appointment);
        }

        public static string Task(string folder, string subject)
        {
            using var task = new MsgKit.Task(new Sender("ann@example.org", "Ann"), subject) { BodyText = "Review the archive" };
            return Save(folder, subject, task);
        }

        private static string Save(string folder, string name, Email item)
        {
            // Spaces become hyphens, so two items with the same name in one folder write to the
            // same file.
            string path = Path.Combine(folder, name.Replace(' ', '-') + ".msg");
            // Contact, Appointment and Task hide Email.Save with their own, which writes their class.
            ((dynamic)item).Save(path);
            return path;
        }
    }
}
