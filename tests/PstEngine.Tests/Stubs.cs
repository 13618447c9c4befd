/*
 * Runs stubs/start with a fresh Data folder and keeps the NAME=value pairs it prints as export
 * lines in Env. Dispose runs stubs/stop, and the collection definition below makes xUnit share one
 * instance across the stubs collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PstEngine.Tests
{
    // Starts the stand-ins of stubs/ into a temporary folder for the tests of one collection.
    public class Stubs : IDisposable
    {
        public readonly string Data = Engine.NewFolder();
        public readonly Dictionary<string, string> Env = new();

        public Stubs()
        {
            var start = Engine.Exec("bash", null, new[] { Path.Combine(Engine.Root, "stubs", "start"), Data });
            // A failing start script fails the fixture, with its stderr as the message.
            Assert.True(start.Exit == 0, start.Err);
            foreach (var line in start.Out.Split('\n').Where(l => l.StartsWith("export ")))
                Env[line.Substring(7, line.IndexOf('=') - 7)] = line.Substring(line.IndexOf('=') + 1);
        }

        public string[] Stored(params string[] folder)
        {
            string path = Path.Combine(folder.Prepend(Data).ToArray());
            // A folder that nothing was stored in gives an empty array rather than an error.
            return Directory.Exists(path) ? Directory.GetFiles(path).Select(File.ReadAllText).ToArray() : Array.Empty<string>();
        }

        public void Dispose()
        {
            Engine.Exec("bash", null, new[] { Path.Combine(Engine.Root, "stubs", "stop"), Data });
        }
    }

    [CollectionDefinition("stubs")]
    public class StubsCollection : ICollectionFixture<Stubs>
    {
    }
}
