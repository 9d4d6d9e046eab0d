/*
 * Tests RenreNix's catalog-driven install. InstallBench adds one game to a PlayniteHostApi
 * database and serves the catalog and game archive from a local FileServer found through
 * FP_CATALOG_URL. Publish writes an archive and a matching catalog entry (size, SHA-256,
 * executable path), optionally edited to break one field. The tests install through
 * SymeRelInstallController and check the extracted files, the installed marker and console output.
 * They also cover pause, resume and cancel; manifest lookup and validation; discarding bad
 * downloads; resumed downloads; and archive extraction rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using Playnite.SDK;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;
using RenreNix;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// A Playnite folder with one catalog game in the host stand-in's database, and the file server
    /// serving the catalog and its archive, the catalog reached through FP_CATALOG_URL.
    /// </summary>
    internal sealed class InstallBench : IDisposable
    {
        private readonly FileServer.FileServer server;

        public InstallBench()
        {
            // Sandbox comes from its property initializer, which runs before this body.
            Api = new PlayniteHostApi(Sandbox.PathOf("Playnite"));
            // The game folder exists before the install, with only its metadata.
            Sandbox.Write("Games/TestGame/playnite_files/metadata.xml", "<GameMetadata />");
            Game = new Game { GameId = "test-game", Name = "Test Game", InstallDirectory = "{PlayniteDir}/../Games/TestGame" };
            // The game's Name "Test Game" is what the catalog lookup uses, not its GameId.
            Api.Database.Games.Add(Game);
            var port = Helpers.FreePort();
            Directory.CreateDirectory(Sandbox.PathOf("served"));
            server = new FileServer.FileServer(Sandbox.PathOf("served"), port);
            Url = "http://127.0.0.1:" + port + "/";
            // The variable is process-wide, so the plugin code reads this catalog; Dispose clears
            // it again.
            Environment.SetEnvironmentVariable("FP_CATALOG_URL", Url + "catalog.xml");
        }

        public Sandbox Sandbox { get; } = new Sandbox();
        public ConsoleCapture Console { get; } = new ConsoleCapture();
        public PlayniteHostApi Api { get; }
        public Game Game { get; }
        public string Url { get; }
        public string GameFolder => Sandbox.PathOf("Games", "TestGame");
        public string ArchivePath => Path.Combine(GameFolder, "playnite_files", "temp", "test-game.zip");

        public void Serve(string name, byte[] content)
        {
            File.WriteAllBytes(Sandbox.PathOf("served", name), content);
        }

        /// <summary>
        /// Serves the archive as game.zip and a catalog entry that matches it; edit changes the entry.
        /// </summary>
        public void Publish(byte[] archive, Action<XElement> edit = null)
        {
            Serve("game.zip", archive);
            // The id, slug, title, URL, size in bytes, hash and executable path form a manifest
            // that passes every check; each bad-manifest case changes one element.
            var game = new XElement("Game",
                new XAttribute("id", "1"),
                new XAttribute("slug", "test-game"),
                new XElement("Title", "Test Game"),
                new XElement("ArchiveUrl", Url + "game.zip"),
                new XElement("InstallSize", archive.Length),
                new XElement("ArchiveSha256", Convert.ToHexString(SHA256.HashData(archive))),
                new XElement("ExecutablePath", "game.exe"));
            // The edit runs on the element before the catalog is written, so the served catalog
            // already carries the change.
            edit?.Invoke(game);
            Serve("catalog.xml", System.Text.Encoding.UTF8.GetBytes(new XElement("Catalog", new XAttribute("version", "1"), game).ToString()));
        }

        /// <summary>
        /// The controller that RenreNix.GetInstallActions yields; the plugin class itself does not load
        /// on .NET 10 (its settings view names WPF's UserControl).
        /// </summary>
        public SymeRelInstallController Controller()
        {
            return new SymeRelInstallController(Game, Api);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FP_CATALOG_URL", null);
            server.Dispose();
            Console.Dispose();
            Sandbox.Dispose();
        }
    }

    public class RenreNixTests
    {
        private static readonly byte[] GameArchive = Helpers.Zip(("game.exe", "game"), ("data/level.dat", "level"));

        [Fact]
        public void InstallsCatalogGameFromZip()
        {
            using (var bench = new InstallBench())
            {
                bench.Publish(GameArchive);

                // Install runs synchronously here and returns once the work and its error logging
                // are done.
                bench.Controller().Install(new InstallActionArgs());

                Assert.Equal("game", File.ReadAllText(Path.Combine(bench.GameFolder, "game.exe")));
                Assert.Equal("level", File.ReadAllText(Path.Combine(bench.GameFolder, "data", "level.dat")));
                Assert.True(File.Exists(Path.Combine(bench.GameFolder, "playnite_files", "metadata.xml")));
                // The marker under playnite_files holds the slug of the installed game.
                Assert.Equal("test-game", File.ReadAllText(Path.Combine(bench.GameFolder, "playnite_files", ".4p-installed")));
                // The last step runs on WPF's dispatcher, which this machine cannot load.
                Assert.Contains("Could not load type 'System.Windows.Threading.Dispatcher'", bench.Console.Text);
            }
        }

        [Fact]
        public async Task PausesResumesAndCancelsRunningInstall()
        {
            using (var bench = new InstallBench())
            {
                bench.Publish(GameArchive);
                var controller = bench.Controller();
                var cancelled = false;
                controller.InstallationCancelled += (sender, args) => cancelled = true;
                // The install is paused as it starts downloading.
                bench.Console.OnLine = line =>
                {
                    if (line.Contains("Starting archive installation"))
                    {
                        // Pausing from the log callback stops the install just as its download
                        // begins.
                        controller.Pause();
                    }
                };

                var install = Task.Run(() => controller.Install(new InstallActionArgs()));
                // Whichever task finishes first is returned, so a result other than install shows
                // it is still blocked after a second.
                Assert.NotSame(install, await Task.WhenAny(install, Task.Delay(1000)));
                // Cancel has to end a paused install; the 10-second wait fails the test if it
                // hangs.
                controller.Cancel();
                await install.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(cancelled);
                Assert.False(File.Exists(Path.Combine(bench.GameFolder, "game.exe")));

                // The log handler is still set, so this second install pauses at the same point.
                install = Task.Run(() => controller.Install(new InstallActionArgs()));
                Assert.NotSame(install, await Task.WhenAny(install, Task.Delay(1000)));
                // While paused nothing may be extracted yet.
                Assert.False(File.Exists(Path.Combine(bench.GameFolder, "game.exe")));
                // Resuming lets the same install finish the download and extract.
                controller.Resume();
                await install.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(File.Exists(Path.Combine(bench.GameFolder, "game.exe")));
            }
        }

        [Fact]
        public void FindsCatalogGamesBySlug()
        {
            using (var bench = new InstallBench())
            {
                var catalog = bench.Url + "catalog.xml";
                bench.Serve("catalog.xml", System.Text.Encoding.UTF8.GetBytes(
                    "<Catalog><Game slug='Half-Life-Alyx'><Title>Alyx</Title><InstallSize>12 GB</InstallSize></Game></Catalog>"));
                // The name "Half-Life: Alyx" finds slug Half-Life-Alyx, so names and slugs are
                // matched after their punctuation and spacing are folded.
                var manifest = CatalogHelper.GetManifest(catalog, "Half-Life: Alyx");
                Assert.Equal("Alyx", manifest.Title);
                // "12 GB" is not a number of bytes, so InstallSize reads as 0 rather than failing
                // the lookup.
                Assert.Equal(0, manifest.InstallSize);
                Assert.Equal("Alyx", CatalogHelper.GetManifest(catalog, "Half-Life  -  Alyx").Title);
                // A name with no entry throws FileNotFoundException, while a wrong root element or
                // an unsupported version throws InvalidDataException.
                Assert.Throws<FileNotFoundException>(() => CatalogHelper.GetManifest(catalog, "Portal"));

                bench.Serve("catalog.xml", System.Text.Encoding.UTF8.GetBytes("<Games><Game slug='portal' /></Games>"));
                Assert.Throws<InvalidDataException>(() => CatalogHelper.GetManifest(catalog, "portal"));
                bench.Serve("catalog.xml", System.Text.Encoding.UTF8.GetBytes("<Catalog version='2'><Game slug='portal' /></Catalog>"));
                Assert.Throws<InvalidDataException>(() => CatalogHelper.GetManifest(catalog, "portal"));
            }
        }

        [Theory]
        [InlineData("InstallSize", "0", "مقدار InstallSize")]
        [InlineData("ArchiveSha256", "abc", "مقدار ArchiveSha256")]
        [InlineData("ArchiveUrl", "ftp://127.0.0.1/game.zip", "ArchiveUrl")]
        [InlineData("ExecutablePath", "/games/game.exe", "مسیرهای مانیفست باید نسبی باشند")]
        public void RefusesBadManifest(string element, string value, string message)
        {
            using (var bench = new InstallBench())
            {
                // Each case breaks one element: a zero size, a too-short hash, a non-HTTP URL, or
                // an absolute executable path.
                bench.Publish(GameArchive, game => game.Element(element).Value = value);

                Assert.True(InstallEndsCancelled(bench));
                // Failures are logged under a fixed heading followed by a newline and then the
                // specific message.
                Assert.Contains("[خطای نصب] خطا در نصب بازی:\n" + message, bench.Console.Text);
                Assert.False(File.Exists(Path.Combine(bench.GameFolder, "game.exe")));
            }
        }

        [Fact]
        public void RefusesGameWithoutInstallFolderOrCatalogEntry()
        {
            using (var bench = new InstallBench())
            {
                bench.Publish(GameArchive);
                // The entry is valid, so only the missing install folder can fail.
                bench.Game.InstallDirectory = string.Empty;
                Assert.True(InstallEndsCancelled(bench));
                Assert.Contains("InstallDirectory برای بازی مشخص نشده است", bench.Console.Text);

                bench.Game.Name = "Other Game";
                // InstallDirectory is still empty, yet the message is now the lookup failure, so
                // the catalog lookup runs before the folder check.
                Assert.True(InstallEndsCancelled(bench));
                Assert.Contains("مانیفست بازی پیدا نشد", bench.Console.Text);
            }
        }

        /// <summary>
        /// Installs and tells whether the install ended as cancelled, as a failed one must.
        /// </summary>
        private static bool InstallEndsCancelled(InstallBench bench)
        {
            var controller = bench.Controller();
            var cancelled = false;
            controller.InstallationCancelled += (sender, args) => cancelled = true;
            // The event handler is attached before Install, so a cancel raised during the call is
            // seen.
            controller.Install(new InstallActionArgs());
            return cancelled;
        }

        [Fact]
        public void DeletesArchiveThatFailsSizeOrHashSoTheNextAttemptDownloadsAnew()
        {
            using (var bench = new InstallBench())
            {
                // A declared size of 1 byte cannot match the download.
                bench.Publish(GameArchive, game => game.Element("InstallSize").Value = "1");
                bench.Controller().Install(new InstallActionArgs());
                Assert.Contains("حجم فایل دانلودشده با مانیفست مطابقت ندارد", bench.Console.Text);
                // The mismatched archive is deleted, so the next attempt does not resume from it.
                Assert.False(File.Exists(bench.ArchivePath));

                // A damaged archive of the same size: only its hash tells it apart.
                var damaged = Helpers.Zip(("game.exe", "GAME"), ("data/level.dat", "LEVEL"));
                // The catalog keeps the good archive's size and hash, while the damaged bytes are
                // served in its place.
                bench.Publish(GameArchive);
                bench.Serve("game.zip", damaged);
                bench.Controller().Install(new InstallActionArgs());
                Assert.Contains("SHA256 مطابقت ندارد", bench.Console.Text);
                Assert.False(File.Exists(bench.ArchivePath));

                bench.Serve("game.zip", GameArchive);
                // With the good archive served again and the bad one deleted, the third attempt
                // downloads fresh and succeeds.
                bench.Controller().Install(new InstallActionArgs());
                Assert.Equal("game", File.ReadAllText(Path.Combine(bench.GameFolder, "game.exe")));
            }
        }

        [Theory]
        [InlineData("Game/bin/game.exe")]
        [InlineData("bin/game.exe")]
        public void FindsExecutableWithOrWithoutItsFirstFolder(string executablePath)
        {
            using (var bench = new InstallBench())
            {
                // The archive has two top-level entries, so nothing is flattened and the
                // executable sits at bin/game.exe.
                bench.Publish(Helpers.Zip(("bin/game.exe", "game"), ("readme.txt", "read me")),
                    game => game.Element("ExecutablePath").Value = executablePath);

                bench.Controller().Install(new InstallActionArgs());

                // The marker is written only once the executable is found, whether or not the path
                // begins with the extra Game folder.
                Assert.True(File.Exists(Path.Combine(bench.GameFolder, "playnite_files", ".4p-installed")));
            }
        }

        [Theory]
        [InlineData(5 * 1024 * 1024, true)]
        [InlineData(5 * 1024 * 1024, false)]
        [InlineData(1000, true)]
        [InlineData(1000, false)]
        public void DownloadResumesFromDiskOrRestartsWhenServerFileChanged(int size, bool sameFile)
        {
            using (var bench = new InstallBench())
            {
                var content = new byte[size];
                // Seeding with the size makes the content repeatable for each case.
                new Random(size).NextBytes(content);
                bench.Serve("file.bin", content);
                var url = bench.Url + "file.bin";
                var destination = bench.Sandbox.PathOf("file.bin");
                // What an interrupted download left: its state and its first bytes, marked here as 'X'.
                // Files of 4 MiB and more come in four ranged parts, smaller ones in one stream.
                var partial = Enumerable.Repeat((byte)'X', 100).ToArray();
                // The state file holds the URL and the expected size. Writing size + 1 makes the
                // server's file look changed, which must force a full download.
                File.WriteAllLines(destination + ".download", new[] { url, (sameFile ? size : size + 1).ToString() });
                Directory.CreateDirectory(destination + ".parts");
                // For the 5 MiB case the 100 bytes go into the first part; for 1000 bytes they go
                // at the start of the destination itself.
                File.WriteAllBytes(size >= 4 * 1024 * 1024 ? Path.Combine(destination + ".parts", "0.part") : destination, partial);

                DownloadHelper.DownloadFileWithResume(url, destination, null);

                // A copy, so overwriting its start below leaves content unchanged.
                var expected = content.ToArray();
                if (sameFile)
                {
                    // When the state matches, the 100 bytes on disk are kept and only the rest is
                    // fetched. For 1000 bytes the result is 100 'X' bytes followed by bytes 100 to
                    // 999 from the server.
                    Array.Copy(partial, expected, partial.Length);
                }

                Assert.Equal(expected, File.ReadAllBytes(destination));
            }
        }

        [Fact]
        public void OpensPasswordProtectedArchiveOnlyWithItsPassword()
        {
            using (var sandbox = new Sandbox())
            {
                var archive = Path.Combine(AppContext.BaseDirectory, "Data", "protected.zip");
                // Only the right password makes the archive valid; a wrong one or none fails.
                Assert.True(ArchiveHelper.IsValidArchive(archive, "secret"));
                Assert.False(ArchiveHelper.IsValidArchive(archive, "wrong"));
                Assert.False(ArchiveHelper.IsValidArchive(archive));

                ArchiveHelper.ExtractArchive(archive, sandbox.PathOf("right"), "secret");
                Assert.Equal("secret game\n", File.ReadAllText(sandbox.PathOf("right", "game.exe")));
                // A wrong password makes extraction throw, and no file is left behind.
                Assert.ThrowsAny<Exception>(() => ArchiveHelper.ExtractArchive(archive, sandbox.PathOf("wrong"), "wrong"));
                Assert.False(File.Exists(sandbox.PathOf("wrong", "game.exe")));
            }
        }

        [Fact]
        public void FlattensOneTopLevelFolderAndRefusesEntriesOutsideTheFolder()
        {
            using (var sandbox = new Sandbox())
            {
                File.WriteAllBytes(sandbox.PathOf("wrapped.zip"), Helpers.Zip(("Game/game.exe", "game"), ("Game/data/level.dat", "level")));
                // The single top-level Game folder is dropped, so its contents land directly in
                // out.
                ArchiveHelper.ExtractArchive(sandbox.PathOf("wrapped.zip"), sandbox.PathOf("out"));
                Assert.Equal("game", File.ReadAllText(sandbox.PathOf("out", "game.exe")));
                Assert.Equal("level", File.ReadAllText(sandbox.PathOf("out", "data", "level.dat")));

                File.WriteAllBytes(sandbox.PathOf("escaping.zip"), Helpers.Zip(("game.exe", "game"), ("../escaped.txt", "out")));
                // The "../" entry would land outside the target folder, so the whole archive is
                // refused.
                Assert.Throws<InvalidDataException>(() => ArchiveHelper.ExtractArchive(sandbox.PathOf("escaping.zip"), sandbox.PathOf("out2")));
                // game.exe comes before the bad entry in the archive yet is not written, so every
                // entry is checked before any is extracted.
                Assert.False(File.Exists(sandbox.PathOf("out2", "game.exe")));
            }
        }
    }
}
