/*
 * Tests the launcher by calling Program's non-public static methods through reflection, with a
 * local FileServer serving a catalog and per-game metadata from a temporary folder. The
 * constructor builds the served tree and points FP_CATALOG_URL and FP_METADATA_URL at it, so
 * install links resolve against these files. The launcher writes into a separate "launcher"
 * subtree. The tests cover install links, the fp protocol registry keys, starting the update
 * helper, and how bad links, catalogs, folder names and missing assets are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MyCustomLauncher.Tests
{
    /// <summary>
    /// Runs Program's own methods, since Main reads the process's command line and ends in a message
    /// box. The file server serves a catalog and metadata made here, reached through FP_CATALOG_URL
    /// and FP_METADATA_URL.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path, and Dispose removes it with everything written there.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        private readonly FileServer.FileServer server;

        public LauncherTests()
        {
            Directory.CreateDirectory(Served("metadata"));
            // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped at
            // once so FileServer can take that port; another process could claim it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = new FileServer.FileServer(Served(), port);
            // These are process-wide variables, so the launcher code called through reflection
            // reads the same URLs.
            Environment.SetEnvironmentVariable("FP_CATALOG_URL", "http://127.0.0.1:" + port + "/catalog.xml");
            Environment.SetEnvironmentVariable("FP_METADATA_URL", "http://127.0.0.1:" + port + "/metadata");
            // A version-1 catalog with one entry: slug "test-game", whose TargetFolder "TestGame"
            // names the install folder the other tests look in.
            Write(Served("catalog.xml"), "<Catalog version='1'><Game slug='test-game'><Title>Test Game</Title><TargetFolder>TestGame</TargetFolder></Game></Catalog>");
            Write(Served("metadata", "test-game", "metadata.xml"), "<GameMetadata><Name>Test Game</Name></GameMetadata>");
            Write(Served("metadata", "test-game", "icon.ico"), "icon");
            Write(Served("metadata", "test-game", "cover.jpg"), "cover");
            Write(Served("metadata", "test-game", "background.jpg"), "background");
        }

        public void Dispose()
        {
            // The server goes first because it serves files from under root, which is deleted
            // next.
            server.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public void InstallLinkFillsPlayniteFiles()
        {
            // Base() with no parts is the launcher folder, passed as the install root, so the game
            // lands in launcher/Games/TestGame.
            Call("ProcessProtocolRequest", "fp://install/test-game", Base());

            // Each of the four served files must reach playnite_files with its content unchanged.
            var files = Base("Games", "TestGame", "playnite_files");
            Assert.Equal("<GameMetadata><Name>Test Game</Name></GameMetadata>", File.ReadAllText(Path.Combine(files, "metadata.xml")));
            Assert.Equal("icon", File.ReadAllText(Path.Combine(files, "icon.ico")));
            Assert.Equal("cover", File.ReadAllText(Path.Combine(files, "cover.jpg")));
            Assert.Equal("background", File.ReadAllText(Path.Combine(files, "background.jpg")));
        }

        [Fact]
        public void RegistersProtocolAndKeepsAMatchingRegistration()
        {
            const string protocolPath = @"Software\Classes\fp";
            var expectedCommand = "\"" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + "\" \"%1\"";
            // The false argument means a missing key is not an error, so the test starts from an
            // empty registration whatever an earlier run left.
            Registry.CurrentUser.DeleteSubKeyTree(protocolPath, false);
            try
            {
                Call("EnsureProtocolRegistered");
                using (var protocol = Registry.CurrentUser.CreateSubKey(protocolPath))
                using (var command = protocol.OpenSubKey(@"shell\open\command", true))
                {
                    // The key's default value is the protocol description, and an empty "URL
                    // Protocol" value marks it as a URL handler.
                    Assert.Equal("پروتکل norrizo", protocol.GetValue(""));
                    Assert.Equal("", protocol.GetValue("URL Protocol"));
                    Assert.Equal(expectedCommand, command.GetValue(""));
                    // An unrelated value checks that a re-registration repairs the key in place
                    // instead of deleting and rebuilding it.
                    protocol.SetValue("Kept", "yes");
                    // A moved executable leaves a stale command behind.
                    command.SetValue("", "\"/old/MyCustomLauncher.exe\" \"%1\"");
                }

                // The second call must find the stale command and write the current executable
                // path back.
                Call("EnsureProtocolRegistered");
                using (var command = Registry.CurrentUser.OpenSubKey(protocolPath + @"\shell\open\command"))
                {
                    Assert.Equal(expectedCommand, command.GetValue(""));
                }

                // The third call runs on a registration that already matches; "Kept" has now
                // survived two calls.
                Call("EnsureProtocolRegistered");
                using (var protocol = Registry.CurrentUser.OpenSubKey(protocolPath))
                {
                    Assert.Equal("yes", protocol.GetValue("Kept"));
                    Assert.Equal("پروتکل norrizo", protocol.GetValue(""));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(protocolPath, false);
            }
        }

        [Fact]
        public void ApplyUpdateStartsHelperWithAbsoluteJobPath()
        {
            // The helper executable is copied beside the launcher folder because
            // LaunchUpdateHelper looks for it under the folder it is given.
            Write(Base("jobs", "job.txt"), "job");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELROVIO.UpdateHelper.exe"), Base("PELROVIO.UpdateHelper.exe"));
            var workingDirectory = Environment.CurrentDirectory;
            // The job is passed as the relative "job.txt". Making jobs the current directory
            // checks that it is resolved to launcher/jobs/job.txt before the helper starts.
            Environment.CurrentDirectory = Base("jobs");
            try
            {
                Call("LaunchUpdateHelper", Base(), "job.txt");
            }
            finally
            {
                // The directory is restored before waiting, because the current directory is
                // process-wide and other code must not inherit jobs.
                Environment.CurrentDirectory = workingDirectory;
            }

            var record = Base("update-jobs.txt");
            // The helper runs as a separate process, so its record is polled up to 100 times at 50
            // ms, about 5 seconds.
            for (var wait = 0; wait < 100 && !File.Exists(record); wait++)
            {
                Thread.Sleep(50);
            }

            // The record holds the absolute job path followed by a newline; a relative path here
            // would mean it was not resolved.
            Assert.Equal(Base("jobs", "job.txt") + "\n", File.ReadAllText(record));
        }

        [Fact]
        public void RefusesMissingHelperOrJob()
        {
            Write(Base("job.txt"), "job");
            // With the job present but no helper copied, the call must fail before starting
            // anything.
            Assert.Throws<FileNotFoundException>(() => Call("LaunchUpdateHelper", Base(), Base("job.txt")));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELROVIO.UpdateHelper.exe"), Base("PELROVIO.UpdateHelper.exe"));
            // With the helper present, a missing job file is refused the same way.
            Assert.Throws<FileNotFoundException>(() => Call("LaunchUpdateHelper", Base(), Base("missing.txt")));
        }

        [Theory]
        [InlineData("fp://install", "لینک نامعتبر است")]
        [InlineData("fp://play/test-game", "عملیات ناشناخته: play")]
        [InlineData("fp://install/%20", "شناسه بازی نامعتبر است")]
        [InlineData("fp://install/%2E%2E", "شناسه بازی نامعتبر است")]
        [InlineData("fp://install/a%2Fb", "شناسه بازی نامعتبر است")]
        [InlineData("fp://install/a%5Cb", "شناسه بازی نامعتبر است")]
        public void RefusesBadLinks(string link, string message)
        {
            // The percent escapes decode to a space, "..", "/" and "\", so each slug is empty or
            // would leave the Games folder. Only the start of the message is compared.
            Assert.StartsWith(message, Assert.ThrowsAny<Exception>(() => Call("ProcessProtocolRequest", link, Base())).Message);
            // No Games folder may exist, so links are rejected before anything is created on disk.
            Assert.False(Directory.Exists(Base("Games")));
        }

        [Theory]
        [InlineData("<Catalog><Game slug='other' /></Catalog>", "بازی در کاتالوگ پیدا نشد")]
        [InlineData("<Games><Game slug='test-game' /></Games>", "کاتالوگ بازی ساختار معتبری ندارد")]
        [InlineData("<Catalog version='2'><Game slug='test-game' /></Catalog>", "نسخه کاتالوگ بازی پشتیبانی نمی‌شود: 2")]
        public void RefusesCatalogWithoutTheGame(string catalog, string message)
        {
            // The three catalogs lack the slug, have the wrong root element, or carry version 2.
            Write(Served("catalog.xml"), catalog);
            Assert.StartsWith(message, Assert.ThrowsAny<Exception>(() => Call("ProcessProtocolRequest", "fp://install/test-game", Base())).Message);
        }

        [Theory]
        [InlineData("<Title>Test/Game</Title><TargetFolder> </TargetFolder>", "Test_Game")]
        [InlineData("", "test-game")]
        [InlineData("<Title>Test Game</Title><TargetFolder>..</TargetFolder>", null)]
        public void NamesGameFolderAfterTargetFolderTitleOrSlug(string entry, string folder)
        {
            // This catalog has no version attribute and is still accepted, so a missing version is
            // not refused.
            Write(Served("catalog.xml"), "<Catalog><Game slug='test-game'>" + entry + "</Game></Catalog>");
            if (folder == null)
            {
                // Here the whole message is compared, not just its start: a TargetFolder of ".."
                // must be rejected.
                Assert.Equal("نام پوشه بازی در کاتالوگ نامعتبر است.", Assert.ThrowsAny<Exception>(() => Call("ProcessProtocolRequest", "fp://install/test-game", Base())).Message);
                return;
            }

            // A blank TargetFolder falls back to the Title with "/" replaced by "_", giving
            // Test_Game; with neither element the slug test-game names the folder.
            Call("ProcessProtocolRequest", "fp://install/test-game", Base());
            Assert.True(File.Exists(Base("Games", folder, "playnite_files", "metadata.xml")));
        }

        [Fact]
        public void FindsAssetsUnderTheirNextExtensionOrFailsWithNone()
        {
            // The icon is served only as icon.png, so the lookup must try other extensions after
            // .ico.
            File.Move(Served("metadata", "test-game", "icon.ico"), Served("metadata", "test-game", "icon.png"));
            File.Delete(Served("metadata", "test-game", "background.jpg"));

            // The background has no file under any extension, so the install ends with
            // FileNotFoundException naming that asset.
            var error = Assert.Throws<FileNotFoundException>(() => Call("ProcessProtocolRequest", "fp://install/test-game", Base()));

            Assert.Equal("فایل background برای بازی پیدا نشد.", error.Message);
            var files = Directory.GetFiles(Base("Games", "TestGame", "playnite_files")).Select(Path.GetFileName).OrderBy(name => name);
            // The assets found before the failure stay on disk and nothing else is written; the
            // names are sorted so the comparison does not depend on directory order.
            Assert.Equal(new[] { "cover.jpg", "icon.png", "metadata.xml" }, files);
        }

        private static object Call(string method, params object[] arguments)
        {
            try
            {
                // Program's methods are non-public statics, so they are found by name on the
                // loaded assembly. A wrong name gives a null method and a NullReferenceException
                // here.
                return Assembly.Load("MyCustomLauncher").GetType("MyCustomLauncher.Program")
                    .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, arguments);
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps the method's own exception; rethrowing the inner one through
                // ExceptionDispatchInfo keeps its stack, so Assert.Throws sees the real exception
                // type and message.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                // Throw() never returns, but C# still needs a throw or return after it.
                throw;
            }
        }

        private string Base(params string[] parts)
        {
            // Launcher output goes under root/launcher and served files under root/served, so what
            // the server offers never mixes with what the launcher writes.
            return Path.Combine(new[] { root, "launcher" }.Concat(parts).ToArray());
        }

        private string Served(params string[] parts)
        {
            return Path.Combine(new[] { root, "served" }.Concat(parts).ToArray());
        }

        private static void Write(string path, string content)
        {
            // Parent folders are created first, so callers can write nested paths such as
            // metadata/test-game/icon.ico in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
    }
}
