/*
 * Tests two Playnite plugins against PlayniteHostApi in a Sandbox. CustomGamesLibrary imports each
 * Games/<folder> that has playnite_files/metadata.xml, turning that file into GameMetadata with
 * properties, actions, install state and images. It also copies the Scripts section onto games as
 * they enter the database. DraveNex's first-start offer is checked by whether OnApplicationStarted
 * returns or fails loading WPF.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;
using Xunit;

namespace Plugins.Tests
{
    public class CustomGamesLibraryTests
    {
        private static GameMetadata[] Import(Sandbox sandbox)
        {
            // The host is rooted at the sandbox's Playnite folder; games live in the sibling Games
            // folder, reached as {PlayniteDir}/../Games.
            var plugin = new CustomGamesLibrary.CustomGamesLibraryPlugin(new PlayniteHostApi(sandbox.PathOf("Playnite")));
            return plugin.GetGames(new LibraryGetGamesArgs()).ToArray();
        }

        private static string Action(string path, string type = "File", string isPlayAction = null)
        {
            // IsPlayAction is left out entirely when null, so tests can tell a missing element
            // from "true".
            return "<Action Type='" + type + "'><Path>" + path + "</Path>" + (isPlayAction == null ? "" : "<IsPlayAction>" + isPlayAction + "</IsPlayAction>") + "</Action>";
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<MetadataProperty> properties)
        {
            // The cast throws if the plugin yields any other property type, so these checks also
            // pin the property kind.
            return properties.Cast<MetadataNameProperty>().Select(property => property.Name).ToArray();
        }

        [Fact]
        public void ImportsGameWithItsMetadataAndMedia()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Write("Games/Alyx/playnite_files/metadata.xml",
                    "<GameMetadata><Name>Half-Life: Alyx</Name><Slug>half-life-alyx</Slug><Description>VR</Description>"
                    + "<Platform> PC (Windows) </Platform><ReleaseDate>2020-03-23</ReleaseDate><CriticScore>93</CriticScore><CommunityScore>90</CommunityScore>"
                    + "<Genres>Action, Shooter</Genres><Developers>Valve</Developers><Publishers>Valve</Publishers><AgeRatings>PEGI 16</AgeRatings><Features>VR, , Single Player</Features>"
                    + "<Actions><Action Type='File'><Name>Play</Name><Path>\"{InstallDir}/bin/alyx.exe\"</Path><Arguments>-vr</Arguments><WorkingDir>bin</WorkingDir><IsPlayAction>true</IsPlayAction></Action></Actions></GameMetadata>");
                sandbox.Write("Games/Alyx/bin/alyx.exe", "game");
                var icon = sandbox.Write("Games/Alyx/playnite_files/ICON.PNG", "icon");
                var cover = sandbox.Write("Games/Alyx/playnite_files/Cover.jpg", "cover");
                var background = sandbox.Write("Games/Alyx/playnite_files/background.jpeg", "background");
                sandbox.Write("Games/Alyx/playnite_files/notes.txt", "not an image");

                // The import yields exactly one game for the one folder.
                var game = Assert.Single(Import(sandbox));

                // The Slug becomes GameId.
                Assert.Equal("half-life-alyx", game.GameId);
                Assert.Equal("Half-Life: Alyx", game.Name);
                Assert.Equal("VR", game.Description);
                // The install folder is stored relative to {PlayniteDir}.
                Assert.Equal("{PlayniteDir}\\..\\Games\\Alyx", game.InstallDirectory);
                // Installed because the play action's quoted {InstallDir}/bin/alyx.exe exists.
                Assert.True(game.IsInstalled);
                // The platform is trimmed of its surrounding spaces.
                Assert.Equal(new[] { "PC (Windows)" }, Names(game.Platforms));
                Assert.Equal(new ReleaseDate(new DateTime(2020, 3, 23)), game.ReleaseDate);
                Assert.Equal(93, game.CriticScore);
                Assert.Equal(90, game.CommunityScore);
                Assert.Equal(new[] { "Action", "Shooter" }, Names(game.Genres));
                Assert.Equal(new[] { "Valve" }, Names(game.Developers));
                Assert.Equal(new[] { "Valve" }, Names(game.Publishers));
                Assert.Equal(new[] { "PEGI 16" }, Names(game.AgeRatings));
                // List values are split on commas and trimmed, and the empty entry between "VR,"
                // and ", Single Player" is dropped.
                Assert.Equal(new[] { "VR", "Single Player" }, Names(game.Features));
                var action = Assert.Single(game.GameActions);
                Assert.Equal(("Play", "\"{InstallDir}/bin/alyx.exe\"", "-vr", "bin", true), (action.Name, action.Path, action.Arguments, action.WorkingDir, action.IsPlayAction));
                // Images are matched by base name without regard to case, and .jpeg counts as well
                // as .jpg; notes.txt is ignored because it is not an image.
                Assert.Equal(icon, game.Icon.Path);
                Assert.Equal(cover, game.CoverImage.Path);
                Assert.Equal(background, game.BackgroundImage.Path);
            }
        }

        [Fact]
        public void ChecksInstallStateOnThePlayActionAndGivesActionsOnlyToInstalledGames()
        {
            using (var sandbox = new Sandbox())
            {
                // The action marked IsPlayAction is checked, even after other File actions.
                sandbox.Write("Games/Marked/playnite_files/metadata.xml", "<GameMetadata><Actions>"
                    + Action("https://games.example", "URL") + Action("a.exe") + Action("b.exe", isPlayAction: "true") + "</Actions></GameMetadata>");
                sandbox.Write("Games/Marked/b.exe", "game");
                // Without one, the first File action is checked.
                sandbox.Write("Games/Unmarked/playnite_files/metadata.xml", "<GameMetadata><Actions>"
                    + Action("https://games.example", "URL", "true") + Action("a.exe") + Action("b.exe") + "</Actions></GameMetadata>");
                sandbox.Write("Games/Unmarked/a.exe", "game");
                sandbox.Write("Games/Missing/playnite_files/metadata.xml", "<GameMetadata><Actions>" + Action("{PlayniteDir}/../Games/Missing/game.exe") + "</Actions></GameMetadata>");

                // With no Slug the folder name becomes GameId, which is what the dictionary keys
                // on.
                var games = Import(sandbox).ToDictionary(game => game.GameId);

                Assert.True(games["Marked"].IsInstalled);
                // All three actions are kept, URL included, once the game counts as installed.
                Assert.Equal(3, games["Marked"].GameActions.Count);
                Assert.True(games["Unmarked"].IsInstalled);
                Assert.False(games["Missing"].IsInstalled);
                // A game whose file is missing gets null actions, not an empty list.
                Assert.Null(games["Missing"].GameActions);
            }
        }

        [Fact]
        public void NamesGamesByFolderAndPassesOverBrokenFolders()
        {
            using (var sandbox = new Sandbox())
            {
                // A bare year becomes a year-only ReleaseDate, and without a Name the folder name
                // is used for both id and name.
                sandbox.Write("Games/Quake/playnite_files/metadata.xml", "<GameMetadata><ReleaseDate>1996</ReleaseDate></GameMetadata>");
                // Broken XML is skipped without failing the whole import, and Empty has no
                // metadata.xml at all.
                sandbox.Write("Games/Broken/playnite_files/metadata.xml", "<GameMetadata><Name>");
                sandbox.Write("Games/Empty/readme.txt", "no metadata");

                var game = Assert.Single(Import(sandbox));

                Assert.Equal(("Quake", "Quake"), (game.GameId, game.Name));
                Assert.Equal(new ReleaseDate(1996), game.ReleaseDate);
                // With no actions there is nothing to check, so the game counts as not installed.
                Assert.False(game.IsInstalled);
            }
        }

        [Fact]
        public void AppliesScriptsToGamesAsTheyAreAdded()
        {
            using (var sandbox = new Sandbox())
            using (var console = new ConsoleCapture())
            {
                var api = new PlayniteHostApi(sandbox.PathOf("Playnite"));
                // The plugin is built only for what its constructor sets up. The scripts below are
                // applied as games are added to this api's database.
                new CustomGamesLibrary.CustomGamesLibraryPlugin(api);
                sandbox.Write("Games/Scripted/playnite_files/metadata.xml",
                    "<GameMetadata><Scripts><PreScript> Start-Process pre </PreScript><GameStartedScript>started</GameStartedScript><PostScript>  </PostScript></Scripts></GameMetadata>");
                sandbox.Write("Games/Plain/playnite_files/metadata.xml", "<GameMetadata />");
                var scripted = new Game { Name = "Scripted", InstallDirectory = "{PlayniteDir}/../Games/Scripted", PostScript = "own" };

                api.Database.Games.Add(scripted);
                api.Database.Games.Add(new Game { Name = "Plain", InstallDirectory = "{PlayniteDir}/../Games/Plain" });

                // The pre script arrives trimmed; the blank post script does not overwrite the
                // game's own "own".
                Assert.Equal(("Start-Process pre", "started", "own"), (scripted.PreScript, scripted.GameStartedScript, scripted.PostScript));
                // Plain has no scripts, so exactly one game is updated.
                Assert.Single(Regex.Matches(console.Text, "Database: updated"));
                Assert.Contains("Database: updated Scripted", console.Text);
            }
        }
    }

    public class DraveNexTests
    {
        [Fact]
        public void OffersPacksOnlyAtFirstStartWithAnEmptyLibrary()
        {
            using (var sandbox = new Sandbox())
            {
                var api = new PlayniteHostApi(sandbox.PathOf("Playnite"));
                var plugin = new DraveNex.DraveNexPlugin(api);
                // This start sees a library with a game, so it returns without reaching the offer.
                api.Database.Games.Add(new Game { Name = "Quake" });
                plugin.OnApplicationStarted(new OnApplicationStartedEventArgs());

                // A new host on the same folder gets an empty database, so this start reaches the
                // offer.
                api = new PlayniteHostApi(sandbox.PathOf("Playnite"));
                plugin = new DraveNex.DraveNexPlugin(api);
                // The offer is WPF from its first step, which this machine cannot load.
                Assert.Contains("PresentationFramework", Assert.Throws<FileNotFoundException>(() => plugin.OnApplicationStarted(new OnApplicationStartedEventArgs())).Message);

                // The marker in the plugin's ExtensionsData folder records a finished intro, so
                // this start must return without trying the offer.
                sandbox.Write("Playnite/ExtensionsData/" + plugin.Id + "/.intro_completed", "Pack: starter");
                plugin.OnApplicationStarted(new OnApplicationStartedEventArgs());
            }
        }
    }
}
