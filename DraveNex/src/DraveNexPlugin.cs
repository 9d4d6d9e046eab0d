/*
 * Offers a one-time intro window at startup where the user picks a game pack, read from a
 * packs.json file beside the plugin assembly. The plugin then opens an install link for each game
 * in that pack and shuts the application down. OnApplicationStarted decides whether the intro
 * appears, and a main menu item shows it on demand; both paths go through ShowIntroAndProcess,
 * which loads packs with LoadPacks, shows IntroWindow, writes a marker file once a pack is chosen
 * and passes the pack to ProcessPackInstallation. The marker file in the plugin's user data folder
 * is the only state kept between runs: it stops the startup intro but not the menu item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Plugins;

namespace DraveNex
{
    public class DraveNexPlugin : GenericPlugin
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        private readonly Guid _pluginId;
        public override Guid Id => _pluginId;

        public DraveNexPlugin(IPlayniteAPI api) : base(api)
        {
            // Id returns this same fixed value on every call, so the plugin keeps one identity
            // across runs.
            _pluginId = Guid.Parse("e84f51e0-3942-4b21-b3b4-4b5c778401aa");
            Properties = new GenericPluginProperties
            {
                HasSettings = false
            };
        }

        /// <summary>
        /// The user data folder is created here first, so later writes to the marker path do not
        /// fail on a missing directory.
        /// </summary>
        private string GetMarkerFilePath()
        {
            string userDataDir = GetPluginUserDataPath();
            if (!Directory.Exists(userDataDir))
            {
                Directory.CreateDirectory(userDataDir);
            }
            return Path.Combine(userDataDir, ".intro_completed");
        }

        /// <summary>
        /// The checks run from cheapest to most involved, and any of them ends startup handling
        /// without showing the intro: marker present, library already holding games, or a non-empty
        /// Games folder.
        /// </summary>
        public override void OnApplicationStarted(OnApplicationStartedEventArgs args)
        {
            string markerPath = GetMarkerFilePath();

            if (File.Exists(markerPath))
            {
                return;
            }

            // Check if Playnite already has games (e.g. previous first-run)
            if (PlayniteApi.Database.Games != null && PlayniteApi.Database.Games.Count > 0)
            {
                return; // No show if games exist
            }

            // Check if "Games" folder exists and has stuff in it (e.g. user extracted package first)
            try
            {
                // The Games folder is looked up next to the running executable, not next to this
                // plugin's DLL.
                string execPath = Process.GetCurrentProcess().MainModule.FileName;
                string playniteDir = Path.GetDirectoryName(execPath);
                string gamesDir = Path.Combine(playniteDir, "Games");
                if (Directory.Exists(gamesDir) && Directory.EnumerateFileSystemEntries(gamesDir).Any())
                {
                    return; // No show if user already copied Games folder
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and execution falls through to showing the intro.
                Logger.Error(ex, "Error checking Games directory.");
            }

            // Show intro on UI Thread
            ShowIntroAndProcess();
        }

        /// <summary>
        /// Adds a single menu entry that shows the intro whether or not the marker file exists.
        /// </summary>
        public override IEnumerable<MainMenuItem> GetMainMenuItems(GetMainMenuItemsArgs args)
        {
            var menuItems = new List<MainMenuItem>();
            menuItems.Add(new MainMenuItem
            {
                Description = "دریافت پکیج\u200Cهای پیشنهادی بازی (Intro)",
                MenuSection = "@obviFen",
                Action = param => ShowIntroAndProcess()
            });
            return menuItems;
        }

        private void ShowIntroAndProcess()
        {
            // Queued on the WPF dispatcher, so the window is built on the UI thread and the caller
            // returns at once instead of waiting for the dialog.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var packs = LoadPacks();
                    // If packs.json is missing or unreadable, nothing is shown and no marker is
                    // written, so the check repeats on the next start.
                    if (packs == null || packs.Count == 0)
                    {
                        return;
                    }

                    var introWin = new IntroWindow(packs);
                    // WPF refuses an Owner that has never been shown, so the main window is
                    // attached only when it is visible.
                    if (System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible)
                    {
                        introWin.Owner = System.Windows.Application.Current.MainWindow;
                    }

                    var dialogResult = introWin.ShowDialog();
                    // ShowDialog returns a nullable bool. Closing or cancelling the dialog writes
                    // no marker, so the intro returns on the next start.
                    if (dialogResult == true && introWin.SelectedPack != null)
                    {
                        // Save marker file so it won’t show again
                        try
                        {
                            // The marker is written before installation starts. Only the file's
                            // existence is ever checked; its text is informational.
                            File.WriteAllText(GetMarkerFilePath(), $"Pack: {introWin.SelectedPack.Id} | Date: {DateTime.Now}");
                        }
                        catch (Exception exMarker)
                        {
                            Logger.Error(exMarker, "Failed to write intro marker file.");
                        }

                        ProcessPackInstallation(introWin.SelectedPack);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error displaying intro window.");
                }
            }));
        }

        /// <summary>
        /// Runs inside a global progress dialog. The loop fills the bar up to 85, and fixed steps
        /// then move it to 95 and 100.
        /// </summary>
        private void ProcessPackInstallation(GamePack pack)
        {
            var progressOptions = new GlobalProgressOptions($"افزودن بازی\u200Cهای {pack.Title}", false);
            progressOptions.IsIndeterminate = false;

            PlayniteApi.Dialogs.ActivateGlobalProgress((progressArgs) =>
            {
                progressArgs.CurrentProgressValue = 0;
                progressArgs.Text = "در حال افزودن بازی\u200Cها به کتابخانه...";

                int targetCount = pack.Games != null ? pack.Games.Count : 0;
                // This divisor is never zero. With no games the loop does not run, so the fallback
                // of 1 is never used for a step.
                double count = targetCount > 0 ? targetCount : 1;

                var failedGames = new List<string>();

                for (int i = 0; i < targetCount; i++)
                {
                    // Cancellation is checked only between games, and any links already opened
                    // stay opened.
                    if (progressArgs.CancelToken.IsCancellationRequested)
                        break;

                    var game = pack.Games[i];
                    string slug = game.Slug;
                    string gameName = game.DisplayName;

                    progressArgs.Text = $"در حال ثبت بازی ({i + 1}/{targetCount}): {gameName}";

                    try
                    {
                        // Open the install deep link for this game
                        Process.Start(new ProcessStartInfo($"fp://install/{slug}") { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Failed to start fp://install/{slug}");
                        failedGames.Add(gameName);
                    }

                    // Update progress bar
                    progressArgs.CurrentProgressValue = ((i + 1) / count) * 85;
                    System.Threading.Thread.Sleep(1000); // Allow time for OS and Playnite to process link
                }

                progressArgs.Text = "در حال نهایی\u200Cسازی و ذخیره...";
                progressArgs.CurrentProgressValue = 95;
                // After the loop comes a fixed 2-second pause before the bar reaches 100.
                System.Threading.Thread.Sleep(2000);
                progressArgs.CurrentProgressValue = 100;

                // The progress callback is not tied to the UI thread, so the message box and
                // Shutdown are sent back to the dispatcher.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Only failures to launch the link are counted, so a game counts as added
                        // if its link was opened, whatever the handler does afterwards.
                        int successCount = targetCount - failedGames.Count;
                        string message = $"پکیج «{pack.Title}» با موفقیت به دریچه اضافه شد ({successCount} بازی).\nلطفاً برنامه را دوباره اجرا کنید.";
                        if (failedGames.Count > 0)
                        {
                            message += $"\n\nتوجه: {failedGames.Count} بازی ثبت نشدند:\n" + string.Join(", ", failedGames);
                        }

                        PlayniteApi.Dialogs.ShowMessage(message, "عملیات موفقیت\u200Cآمیز", MessageBoxButton.OK, MessageBoxImage.Information);

                        // Exit Playnite
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error shutting down Playnite after pack installation.");
                        // Shutdown is attempted even if building or showing the message threw.
                        System.Windows.Application.Current.Shutdown();
                    }
                }));
            }, progressOptions);
        }

        /// <summary>
        /// Never returns null. A missing file, an invalid structure or any parse error gives an
        /// empty list, which callers treat as nothing to show.
        /// </summary>
        private List<GamePack> LoadPacks()
        {
            // packs.json is expected in the folder of the plugin assembly, not the application
            // folder.
            string dllDir = Path.GetDirectoryName(typeof(DraveNexPlugin).Assembly.Location);
            string packsJsonPath = Path.Combine(dllDir, "packs.json");

            if (!File.Exists(packsJsonPath))
            {
                Logger.Warn($"packs.json not found at: {packsJsonPath}");
                return new List<GamePack>();
            }

            try
            {
                string json = File.ReadAllText(packsJsonPath);
                var serializer = new JavaScriptSerializer();
                var dict = serializer.Deserialize<Dictionary<string, object>>(json);

                if (dict == null || !dict.ContainsKey("packs"))
                {
                    return new List<GamePack>();
                }

                var packsData = dict["packs"] as System.Collections.ArrayList;
                if (packsData == null) return new List<GamePack>();

                var packs = new List<GamePack>();
                // The cast throws on any entry that is not a JSON object. The outer catch then
                // discards every pack and returns an empty list.
                foreach (Dictionary<string, object> pd in packsData)
                {
                    var pack = new GamePack
                    {
                        Id = pd.ContainsKey("id") ? Convert.ToString(pd["id"]) : "",
                        Title = pd.ContainsKey("title") ? Convert.ToString(pd["title"]) : "",
                        Description = pd.ContainsKey("description") ? Convert.ToString(pd["description"]) : "",
                        Games = new List<GameItem>()
                    };

                    // Support both new structure (games) and old (slugs) for backward compat
                    if (pd.ContainsKey("games") && pd["games"] is System.Collections.ArrayList gamesList)
                    {
                        // The "games" key is used ahead of "slugs". Object entries give a slug and
                        // a name, bare string entries act as both, and other entry types are
                        // skipped.
                        foreach (var g in gamesList)
                        {
                            if (g is Dictionary<string, object> gd)
                            {
                                pack.Games.Add(new GameItem
                                {
                                    Slug = gd.ContainsKey("slug") ? Convert.ToString(gd["slug"]) : "",
                                    Name = gd.ContainsKey("name") ? Convert.ToString(gd["name"]) : ""
                                });
                            }
                            else if (g is string str)
                            {
                                pack.Games.Add(new GameItem { Slug = str, Name = str });
                            }
                        }
                    }
                    else if (pd.ContainsKey("slugs") && pd["slugs"] is System.Collections.ArrayList slugsList)
                    {
                        // In the slugs form, each entry is converted to a string and serves as
                        // both slug and name.
                        foreach (var s in slugsList)
                        {
                            string str = Convert.ToString(s);
                            pack.Games.Add(new GameItem { Slug = str, Name = str });
                        }
                    }

                    packs.Add(pack);
                }

                return packs;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reading packs.json");
                return new List<GamePack>();
            }
        }
    }

    public class GameItem
    {
        public string Slug { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Falls back to the slug when the name is null or empty. For example, Name "" with Slug
        /// "abc" gives "abc".
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Slug;
    }

    public class GamePack
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Packs built by LoadPacks always get a non-null list here, though it may be empty.
        /// </summary>
        public List<GameItem> Games { get; set; }
    }
}
