/*
 * Test support helpers. Sandbox gives a test a temporary folder, builds paths under it and deletes
 * it recursively on disposal. ConsoleCapture replaces Console.Out when it is constructed, keeps
 * all text written to it and calls OnLine on each WriteLine(string); disposing it puts back the
 * previous writer. Helpers supplies a loopback port, an in-memory zip, and a polling wait that
 * fails the test once its timeout passes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Tests change the working directory, the console and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests
{
    /// <summary>
    /// A temporary folder, deleted afterwards.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;

        public string PathOf(params string[] parts)
        {
            // Puts Root in front of the parts before joining, so PathOf("a", "b.txt") gives
            // Root/a/b.txt.
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        public string Write(string relativePath, string content)
        {
            var path = PathOf(relativePath);
            // Creates any missing parent folders, so a nested path such as "x/y.txt" can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Takes the console, where the host's dialogs and loggers write, and calls OnLine for each line.
    /// </summary>
    internal sealed class ConsoleCapture : TextWriter
    {
        private readonly StringBuilder text = new StringBuilder();
        /// <summary>
        /// Holds whichever writer was current when the capture was built, and Dispose restores
        /// exactly that one.
        /// </summary>
        private readonly TextWriter original = Console.Out;

        public ConsoleCapture()
        {
            Console.SetOut(this);
        }

        public Action<string> OnLine { get; set; }

        public override Encoding Encoding => Encoding.UTF8;

        public string Text
        {
            get
            {
                // The lock guards the builder in case output arrives from more than one thread.
                lock (text)
                {
                    return text.ToString();
                }
            }
        }

        public override void Write(char value)
        {
            lock (text)
            {
                text.Append(value);
            }
        }

        public override void WriteLine(string value)
        {
            lock (text)
            {
                text.AppendLine(value);
            }

            // Called outside the lock, so a handler can read Text. Text sent through Write alone
            // never reaches OnLine.
            OnLine?.Invoke(value);
        }

        protected override void Dispose(bool disposing)
        {
            Console.SetOut(original);
            base.Dispose(disposing);
        }
    }

    internal static class Helpers
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the OS choose a free port. The listener is stopped so the caller
            // can bind that port.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A zip of the given entries (name, content), stored uncompressed so that equal contents give
        /// equal sizes.
        /// </summary>
        public static byte[] Zip(params (string Name, string Content)[] entries)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the archive is disposed, which completes
                // the zip; ToArray must run after this block.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(entry.Name, CompressionLevel.NoCompression).Open()))
                        {
                            writer.Write(entry.Content);
                        }
                    }
                }

                return stream.ToArray();
            }
        }

        public static void WaitFor(Func<bool> condition, Func<string> describe, int timeoutMilliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                // describe runs on every poll, not only on timeout, because it is evaluated as the
                // message argument.
                Assert.True(DateTime.UtcNow < deadline, "Timed out; last seen:\n" + describe());
                Thread.Sleep(20);
            }
        }
    }
}
