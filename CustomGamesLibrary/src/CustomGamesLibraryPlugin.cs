/*
 * Imports games from folders in a Games directory next to the Playnite application folder, each
 * described by a playnite_files/metadata.xml file, and later copies script settings from that same
 * file onto games as they enter the database. GetGames scans every subfolder and reads the XML
 * into GameMetadata. It marks a game installed by checking whether the chosen play action's file
 * exists, and picks up icon, cover and background images from playnite_files. The install
 * directory is stored as a Playnite variable path, which the collection-changed handler expands
 * back to the folder to find metadata.xml again. The handler is wired in the constructor, so it
 * runs for each game added while the plugin is loaded, not just games this library returned.
 */
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;

namespace CustomGamesLibrary
{
    public class CustomGamesLibraryPlugin : LibraryPlugin
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        public override Guid Id { get; } = Guid.Parse("12345678-1234-1234-1234-1234567890ab");

        public override string Name => "درون‌ریزی بازی‌های جدید";

        public CustomGamesLibraryPlugin(IPlayniteAPI api) : base(api)
        {
            // Subscribing here lets scripts be attached after Playnite adds imported games to the
            // database; the event also fires for removals and for games from other sources, and
            // the handler reads only AddedItems.
            PlayniteApi.Database.Games.ItemCollectionChanged += Games_ItemAdded;
        }

        /// <summary>
        /// Returns null rather than an empty set when nothing is left, so the caller's property
        /// stays unset: "Action, RPG,,  " gives Action and RPG, while " , " gives null.
        /// </summary>
        private HashSet<MetadataProperty> ParseCommaSeparatedList(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            var items = input.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new HashSet<MetadataProperty>();
            foreach (var item in items)
            {
                var trimmed = item.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    result.Add(new MetadataNameProperty(trimmed));
                }
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Turns an action path from metadata.xml into an absolute path so its existence can be
        /// checked. With folder C:\Games\Foo, the quoted value "{InstallDir}\bin\game.exe" becomes
        /// C:\Games\Foo\bin\game.exe, and plain bin\game.exe gives the same result through the
        /// relative-path branch.
        /// </summary>
        private string ResolveActionPath(string actionPath, string gameFolder)
        {
            if (string.IsNullOrEmpty(actionPath))
            {
                return null;
            }

            var processed = actionPath.Trim().Trim('"');

            // Handle Playnite variables
            processed = processed.Replace("{InstallDir}", gameFolder);
            processed = processed.Replace("{PlayniteDir}", PlayniteApi.Paths.ApplicationPath);

            if (!Path.IsPathRooted(processed))
            {
                processed = Path.Combine(gameFolder, processed);
            }

            // GetFullPath also collapses .. segments; it throws on malformed paths, which the try
            // block in GetGames turns into a logged, skipped game.
            return Path.GetFullPath(processed);
        }

        /// <summary>
        /// Builds one GameMetadata per subfolder that has a loadable playnite_files/metadata.xml
        /// with a GameMetadata root; folders without one are skipped silently.
        /// </summary>
        public override IEnumerable<GameMetadata> GetGames(LibraryGetGamesArgs args)
        {
            var games = new List<GameMetadata>();
            var appPath = PlayniteApi.Paths.ApplicationPath;
            // The Games directory is a sibling of the application folder: with ApplicationPath
            // D:\Apps\Playnite this resolves to D:\Apps\Games.
            var gamesDir = Path.GetFullPath(Path.Combine(appPath, "..", "Games"));

            if (!Directory.Exists(gamesDir))
            {
                logger.Warn($"Games directory not found at: {gamesDir}");
                return games;
            }

            foreach (var gameFolder in Directory.GetDirectories(gamesDir))
            {
                var folderName = Path.GetFileName(gameFolder);
                var exportDir = Path.Combine(gameFolder, "playnite_files");
                var metaPath = Path.Combine(exportDir, "metadata.xml");

                if (!File.Exists(metaPath))
                {
                    continue;
                }

                // An exception while reading one folder is logged and that folder is left out, so
                // one broken XML file doesn't stop the rest of the scan.
                try
                {
                    var xDoc = XDocument.Load(metaPath);
                    var root = xDoc.Element("GameMetadata");
                    if (root == null) continue;

                    var nameElement = root.Element("Name");
                    // The folder name stands in when the XML has no Name element.
                    var gameName = nameElement != null ? nameElement.Value : folderName;

                    var descriptionElement = root.Element("Description");
                    var actionsElement = root.Element("Actions");

                    var actions = new List<GameAction>();
                    if (actionsElement != null)
                    {
                        foreach (var actionElement in actionsElement.Elements("Action"))
                        {
                            var typeAttr = actionElement.Attribute("Type");
                            var actionType = GameActionType.File;
                            if (typeAttr != null)
                            {
                                // Type must match a GameActionType member name with exact case,
                                // since this TryParse overload doesn't ignore case.
                                Enum.TryParse(typeAttr.Value, out actionType);
                            }

                            var isPlayActionElement = actionElement.Element("IsPlayAction");
                            var isPlayAction = false;
                            if (isPlayActionElement != null)
                            {
                                // IsPlayAction stays false unless the element holds "true" in any
                                // letter case.
                                bool.TryParse(isPlayActionElement.Value, out isPlayAction);
                            }

                            var actionNameElement = actionElement.Element("Name");
                            var pathElement = actionElement.Element("Path");
                            var argumentsElement = actionElement.Element("Arguments");
                            var workingDirElement = actionElement.Element("WorkingDir");

                            // A missing Name defaults to Play; Path, Arguments and WorkingDir are
                            // kept as written, with variables unresolved, since only the installed
                            // check below resolves a path.
                            actions.Add(new GameAction
                            {
                                Type = actionType,
                                Name = actionNameElement != null ? actionNameElement.Value : "Play",
                                Path = pathElement != null ? pathElement.Value : null,
                                Arguments = argumentsElement != null ? argumentsElement.Value : null,
                                WorkingDir = workingDirElement != null ? workingDirElement.Value : null,
                                IsPlayAction = isPlayAction
                            });
                        }
                    }

                    // The launch file is the first File action flagged as the play action, or
                    // failing that the first File action of any kind; other action types never
                    // decide installed state.
                    var playAction = actions.FirstOrDefault(a => a.Type == GameActionType.File && a.IsPlayAction);
                    if (playAction == null)
                    {
                        playAction = actions.FirstOrDefault(a => a.Type == GameActionType.File);
                    }

                    // No File action, or one without a path, leaves the game not installed.
                    var isInstalled = false;
                    if (playAction != null && !string.IsNullOrEmpty(playAction.Path))
                    {
                        var resolvedPath = ResolveActionPath(playAction.Path, gameFolder);
                        isInstalled = !string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath);
                    }

                    var slugElement = root.Element("Slug");
                    // Slug becomes the library's game ID, falling back to the folder name, so
                    // renaming the folder changes the ID of a game that has no Slug.
                    var gameId = slugElement != null ? slugElement.Value : folderName;

                    // InstallDirectory uses the {PlayniteDir} variable rather than the absolute
                    // gamesDir, pointing at the same folder; Games_ItemAdded expands it back to
                    // locate metadata.xml.
                    var metadata = new GameMetadata
                    {
                        GameId = gameId,
                        Name = gameName,
                        Description = descriptionElement != null ? descriptionElement.Value : null,
                        InstallDirectory = "{PlayniteDir}\\..\\Games\\" + folderName,
                        IsInstalled = isInstalled
                    };

                    var platformElement = root.Element("Platform");
                    // A value that is only whitespace passes this check but is dropped after
                    // trimming below.
                    if (platformElement != null && !string.IsNullOrEmpty(platformElement.Value))
                    {
                        var platformName = platformElement.Value.Trim();
                        if (!string.IsNullOrEmpty(platformName))
                        {
                            metadata.Platforms = new HashSet<MetadataProperty> { new MetadataNameProperty(platformName) };
                        }
                    }

                    var releaseDateElement = root.Element("ReleaseDate");
                    if (releaseDateElement != null && !string.IsNullOrEmpty(releaseDateElement.Value))
                    {
                        // A full date is tried first using current-culture parsing; failing that,
                        // a value that parses as an integer is stored as a year-only release date.
                        if (DateTime.TryParse(releaseDateElement.Value, out DateTime rd))
                        {
                            metadata.ReleaseDate = new ReleaseDate(rd);
                        }
                        else if (int.TryParse(releaseDateElement.Value.Trim(), out int year))
                        {
                            metadata.ReleaseDate = new ReleaseDate(year);
                        }
                    }

                    var criticScoreElement = root.Element("CriticScore");
                    if (criticScoreElement != null)
                    {
                        // Scores that aren't whole numbers, such as 85.5, are ignored and leave
                        // the score unset.
                        if (int.TryParse(criticScoreElement.Value, out int cs))
                        {
                            metadata.CriticScore = cs;
                        }
                    }

                    var communityScoreElement = root.Element("CommunityScore");
                    if (communityScoreElement != null)
                    {
                        if (int.TryParse(communityScoreElement.Value, out int cs))
                        {
                            metadata.CommunityScore = cs;
                        }
                    }

                    // A present but empty list element yields null from ParseCommaSeparatedList,
                    // leaving that property unset.
                    if (root.Element("Genres") is XElement genreEl) metadata.Genres = ParseCommaSeparatedList(genreEl.Value);
                    if (root.Element("Developers") is XElement devEl) metadata.Developers = ParseCommaSeparatedList(devEl.Value);
                    if (root.Element("Publishers") is XElement pubEl) metadata.Publishers = ParseCommaSeparatedList(pubEl.Value);
                    if (root.Element("AgeRatings") is XElement ratEl) metadata.AgeRatings = ParseCommaSeparatedList(ratEl.Value);
                    if (root.Element("Features") is XElement featEl) metadata.Features = ParseCommaSeparatedList(featEl.Value);

                    // Actions are attached only to installed games, so a game whose launch file is
                    // missing is imported without any actions.
                    if (isInstalled && actions.Count > 0)
                    {
                        metadata.GameActions = actions;
                    }

                    if (Directory.Exists(exportDir))
                    {
                        var imageExtensions = new[] { ".png", ".jpg", ".jpeg", ".ico", ".gif" };
                        var mediaFiles = Directory.GetFiles(exportDir);
                        foreach (var file in mediaFiles)
                        {
                            // Lowercasing makes the match case-insensitive, so Cover.PNG counts as
                            // a cover image.
                            var ext = Path.GetExtension(file).ToLower();
                            var isImage = false;
                            foreach (var validExt in imageExtensions)
                            {
                                if (validExt == ext)
                                {
                                    isImage = true;
                                }
                            }

                            if (isImage)
                            {
                                var fileNameNoExt = Path.GetFileNameWithoutExtension(file).ToLower();
                                // If several image files share a base name, such as cover.png and
                                // cover.jpg, the one enumerated last wins, and Directory.GetFiles
                                // gives no order guarantee.
                                if (fileNameNoExt == "icon")
                                {
                                    metadata.Icon = new MetadataFile(file);
                                }
                                else if (fileNameNoExt == "cover")
                                {
                                    metadata.CoverImage = new MetadataFile(file);
                                }
                                else if (fileNameNoExt == "background")
                                {
                                    metadata.BackgroundImage = new MetadataFile(file);
                                }
                            }
                        }
                    }

                    games.Add(metadata);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Error parsing metadata for game in {folderName}");
                }
            }

            return games;
        }

        /// <summary>
        /// Copies PreScript, GameStartedScript and PostScript text from a new game's metadata.xml
        /// into the game and saves it. It acts on any added game whose expanded install directory
        /// contains playnite_files/metadata.xml, and moves on quietly at each missing piece.
        /// </summary>
        private void Games_ItemAdded(object sender, ItemCollectionChangedEventArgs<Game> e)
        {
            foreach (var addedGame in e.AddedItems)
            {
                try
                {
                    if (string.IsNullOrEmpty(addedGame.InstallDirectory))
                    {
                        continue;
                    }

                    // Expands variables such as {PlayniteDir} in the stored path, turning the
                    // value written by GetGames back into the real folder.
                    var resolvedFolder = PlayniteApi.ExpandGameVariables(addedGame, addedGame.InstallDirectory);
                    var metaPath = Path.Combine(resolvedFolder, "playnite_files", "metadata.xml");

                    if (!File.Exists(metaPath))
                    {
                        continue;
                    }

                    var xDoc = XDocument.Load(metaPath);
                    var root = xDoc.Element("GameMetadata");
                    if (root == null)
                    {
                        continue;
                    }

                    var scriptsElement = root.Element("Scripts");
                    if (scriptsElement == null)
                    {
                        continue;
                    }

                    var hasUpdate = false;

                    var preScriptElement = scriptsElement.Element("PreScript");
                    // Whitespace-only elements are ignored, so they never clear an existing
                    // script; values are trimmed before storing.
                    if (preScriptElement != null && !string.IsNullOrWhiteSpace(preScriptElement.Value))
                    {
                        addedGame.PreScript = preScriptElement.Value.Trim();
                        hasUpdate = true;
                    }

                    var gameStartedScriptElement = scriptsElement.Element("GameStartedScript");
                    if (gameStartedScriptElement != null && !string.IsNullOrWhiteSpace(gameStartedScriptElement.Value))
                    {
                        addedGame.GameStartedScript = gameStartedScriptElement.Value.Trim();
                        hasUpdate = true;
                    }

                    var postScriptElement = scriptsElement.Element("PostScript");
                    if (postScriptElement != null && !string.IsNullOrWhiteSpace(postScriptElement.Value))
                    {
                        addedGame.PostScript = postScriptElement.Value.Trim();
                        hasUpdate = true;
                    }

                    // Update runs only when at least one script was set, avoiding a database write
                    // for games whose Scripts element holds nothing usable.
                    if (hasUpdate)
                    {
                        PlayniteApi.Database.Games.Update(addedGame);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one game is logged and the loop continues with the remaining
                    // added games.
                    logger.Error(ex, $"Failed to apply scripts for game: {addedGame.Name}");
                }
            }
        }
    }
}
