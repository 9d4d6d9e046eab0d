/*
 * Rebrands the Playnite host when it starts and keeps that branding in place afterwards.
 * OnApplicationStarted runs four steps in order: overwrite string resources, set the main window
 * title and re-apply it on later events, register a Loaded handler for every Window, and queue a
 * 300 ms timer once the dispatcher is idle. The Loaded handler and the timer both send windows
 * whose type name contains MainMenuWindow or HelpMenuWindow to ProcessFullscreenWindow. That
 * method adds one tagged website button to the main menu and collapses buttons whose visible text
 * contains a blocked keyword. The main menu also gets three extra items that share one section.
 */
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelvaNo
{
    public class WelvaNoPlugin : GenericPlugin
    {
        /// <summary>
        /// Text written to the main window title on every call to SetSydaviaTitle.
        /// </summary>
        private const string SydaviaTitle = "SG Launcher";
        /// <summary>
        /// AddWebsiteButton uses this tag to find the injected button again.
        /// ProcessFullscreenWindow uses it to skip that button, so the button's own text is never
        /// tested against BlockedKeywords.
        /// </summary>
        private const string WebsiteButtonTag = "SydaviaWebsiteButton";

        private static readonly ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// Fixed value returned by Id, which the host uses to identify this plugin.
        /// </summary>
        private static readonly Guid PluginId = new Guid("e8b5c921-4f12-4d2a-9e11-7a4b9c2d8e10");

        /// <summary>
        /// Lowercase substrings tested with Contains, so partial matches count too: "Support us"
        /// lowers to "support us" and is hidden, and "Downloads" matches "download".
        /// </summary>
        private static readonly string[] BlockedKeywords = new string[] {
            "help", "کمک", "راهنما", "ko-fi", "patreon", "support", "discord",
            "donate", "user manual", "sdk", "translate", "reddit", "forum",
            "playnite.link", "issues", "license", "download", "contribute",
            "localization", "update check", "check for updates"
        };
        
        private readonly IPlayniteAPI playniteApi;
        /// <summary>
        /// Created by StartFullscreenTimer; at most one timer is kept in this field, and an older
        /// one is stopped before it is replaced.
        /// </summary>
        private DispatcherTimer fullscreenTimer;
        /// <summary>
        /// Makes HookAllWindows register the class handler once; class handlers cannot be
        /// unregistered, so a second registration would run Window_Loaded twice for each window.
        /// </summary>
        private bool windowLoadedHandlerRegistered;

        public override Guid Id => PluginId;

        public WelvaNoPlugin(IPlayniteAPI api) : base(api)
        {
            playniteApi = api;
        }

        public override void OnApplicationStarted(OnApplicationStartedEventArgs args)
        {
            // All four steps share one try, so an exception from HookMainWindowTitle or
            // HookAllWindows skips the later steps, including the timer; ApplyWelvaNo catches its
            // own errors.
            try
            {
                ApplyWelvaNo();
                HookMainWindowTitle();
                HookAllWindows();
                ScheduleFullscreenBranding();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while starting WelvaNo plugin.");
            }
        }

        private void ApplyWelvaNo()
        {
            try
            {
                Application app = Application.Current;
                if (app == null) return;

                Dictionary<string, string> replacements = new Dictionary<string, string>()
                {
                    { "LOCPlaynite", "دریچه (SG)" },
                    { "LOCPlayniteWebsite", "https://games.example" },
                    { "LOCAboutPlaynite", "درباره دریچه" },
                    { "LOCPlayniteSettings", "تنظیمات دریچه" },
                    { "LOCExitPlaynite", "خروج از دریچه" },
                    { "LOCMenuRestartPlaynite", "راه‌اندازی مجدد دریچه" },
                    { "LOCPlayniteDiagnostics", "ابزار خطایابی SG" },
                    { "LOCUpdateCheckTitle", "بررسی به‌روزرسانی دریچه" },
                    { "LOCWelcomeToPlaynite", "به لانچر دریچه خوش آمدید" },
                    { "LOCPlayniteFullscreen", "حالت تمام‌صفحه دریچه" }
                };

                foreach (KeyValuePair<string, string> entry in replacements)
                {
                    // ResourceDictionary.Add throws on an existing key, so keys already present
                    // are overwritten through the indexer instead.
                    if (app.Resources.Contains(entry.Key))
                        app.Resources[entry.Key] = entry.Value;
                    else
                        app.Resources.Add(entry.Key, entry.Value);
                }

                logger.Info("Sydavia resource replacements applied.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to replace Sydavia resources.");
            }
        }

        private void HookMainWindowTitle()
        {
            Application app = Application.Current;
            if (app == null) return;

            // Window properties must be set on the UI thread; off that thread, Invoke blocks until
            // SetSydaviaTitle has finished there.
            if (app.Dispatcher.CheckAccess())
                SetSydaviaTitle();
            else
                app.Dispatcher.Invoke(new Action(SetSydaviaTitle));
        }

        /// <summary>
        /// Does not check Application.Current itself; HookMainWindowTitle checks it, and the event
        /// handlers only run once a main window exists.
        /// </summary>
        private void SetSydaviaTitle()
        {
            Window mainWindow = Application.Current.MainWindow;
            if (mainWindow == null) return;

            mainWindow.Title = SydaviaTitle;

            // Handlers are removed before being added. SetSydaviaTitle is re-entered from these
            // same events, and without this each call would attach another handler.
            mainWindow.StateChanged -= MainWindow_StateChanged;
            mainWindow.StateChanged += MainWindow_StateChanged;

            mainWindow.ContentRendered -= MainWindow_ContentRendered;
            mainWindow.ContentRendered += MainWindow_ContentRendered;
        }

        /// <summary>
        /// Re-applies the title after a minimize, maximize or restore, overwriting any title the
        /// host sets at that point.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            SetSydaviaTitle();
        }

        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            SetSydaviaTitle();
        }

        private void ScheduleFullscreenBranding()
        {
            Application app = Application.Current;
            if (app == null) return;

            // ApplicationIdle delays starting the timer until the dispatcher has finished its
            // higher-priority startup work.
            app.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    StartFullscreenTimer();
                }));
        }

        private void StartFullscreenTimer()
        {
            // Stops any earlier timer so only one keeps ticking.
            if (fullscreenTimer != null)
            {
                fullscreenTimer.Stop();
                fullscreenTimer = null;
            }

            fullscreenTimer = new DispatcherTimer();
            // At 300 ms an open menu window is rescanned about three times a second, which catches
            // buttons created after its Loaded event.
            fullscreenTimer.Interval = TimeSpan.FromMilliseconds(300);
            fullscreenTimer.Tick += (s, e) =>
            {
                try
                {
                    ProcessFullscreenWindows();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Fullscreen branding timer failed.");
                    // After the first exception the timer stays stopped, because only
                    // ScheduleFullscreenBranding starts it and that runs once at startup; later
                    // windows are then handled only by Window_Loaded.
                    fullscreenTimer.Stop();
                }
            };
            fullscreenTimer.Start();
        }

        private void ProcessFullscreenWindows()
        {
            Application app = Application.Current;
            if (app == null) return;

            // SnapshotWindows to avoid modifying collection while enumerating
            Window[] windows = app.Windows.Cast<Window>().ToArray();
            foreach (Window window in windows)
            {
                string typeName = window.GetType().FullName ?? "";
                // Matches a substring of the full type name, so any window type whose name
                // contains either text is processed.
                if (typeName.Contains("MainMenuWindow") || typeName.Contains("HelpMenuWindow"))
                {
                    ProcessFullscreenWindow(window);
                }
            }
        }

        private void HookAllWindows()
        {
            if (windowLoadedHandlerRegistered) return;

            // Registering on Window covers every Window and derived type loaded from now on; the
            // final true makes the handler run even when another handler has already marked Loaded
            // as handled.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(Window_Loaded),
                true);

            windowLoadedHandlerRegistered = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = sender as Window;
            if (window == null) return;

            string typeName = window.GetType().FullName ?? "";
            if (typeName.Contains("MainMenuWindow") || typeName.Contains("HelpMenuWindow"))
            {
                // ContextIdle waits until the dispatcher has cleared work at higher priorities,
                // such as layout and rendering, before the visual tree is searched.
                window.Dispatcher.BeginInvoke(
                    DispatcherPriority.ContextIdle,
                    new Action(() => ProcessFullscreenWindow(window)));
            }
        }

        /// <summary>
        /// Runs repeatedly on the same window from the timer, so every step must tolerate repeats:
        /// the website button is found by tag rather than added again, and the collapse log only
        /// fires while the button is still visible.
        /// </summary>
        private void ProcessFullscreenWindow(Window window)
        {
            if (window == null) return;

            string windowTypeName = window.GetType().FullName ?? "";
            if (windowTypeName.Contains("MainMenuWindow"))
            {
                AddWebsiteButton(window);
            }

            // Taken after AddWebsiteButton, so the new button is in the list and is then skipped
            // by its tag.
            Button[] buttons = FindVisualChildren<Button>(window).ToArray();
            foreach (Button button in buttons)
            {
                if (string.Equals(button.Tag as string, WebsiteButtonTag, StringComparison.Ordinal))
                    continue;

                // Joins the Content string with the text of every TextBlock inside the button; a
                // Content of "Help" plus an inner TextBlock "Help" gives "Help Help".
                string resolvedText = GetButtonText(button);
                if (IsBlockedText(resolvedText))
                {
                    if (button.Visibility != Visibility.Collapsed)
                    {
                        logger.Info($"Collapsed blocked fullscreen button '{resolvedText}' in {window.GetType().FullName}.");
                    }

                    // Besides hiding it, the button is disabled and made non-focusable so keyboard
                    // or controller navigation cannot reach it.
                    button.IsEnabled = false;
                    button.Focusable = false;
                    button.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void AddWebsiteButton(Window window)
        {
            try
            {
                // Looking the button up by tag keeps one button per window across repeated passes;
                // an existing one is made visible and enabled again in case something hid it.
                Button existingBtn = FindVisualChildren<Button>(window).FirstOrDefault(b => 
                    string.Equals(b.Tag as string, WebsiteButtonTag, StringComparison.Ordinal));
                
                if (existingBtn != null)
                {
                    existingBtn.Visibility = Visibility.Visible;
                    existingBtn.IsEnabled = true;
                    return;
                }

                // Discover base menu panels
                Panel targetPanel = null;
                Button tplBtn = null;
                int maxButtons = 0;

                // Picks the panel with the most direct Button children, with its first button as
                // the template. Because the test is strictly greater, ties keep the panel found
                // first. With panels holding 2 and 6 buttons, the 6-button panel wins.
                foreach (Panel panel in FindVisualChildren<Panel>(window).ToArray())
                {
                    List<Button> buttons = panel.Children.OfType<Button>().ToList();
                    if (buttons.Count > maxButtons)
                    {
                        maxButtons = buttons.Count;
                        targetPanel = panel;
                        tplBtn = buttons.FirstOrDefault();
                    }
                }

                // If no panel has a direct Button child, maxButtons stays 0 and nothing is added;
                // the next timer tick tries again.
                if (targetPanel == null || tplBtn == null) return;

                // Uses the template's runtime type so type-specific styling applies. A type
                // without a public parameterless constructor throws, and the catch below logs it.
                Button websiteBtn = Activator.CreateInstance(tplBtn.GetType()) as Button;
                if (websiteBtn == null) return;

                websiteBtn.Tag = WebsiteButtonTag;
                websiteBtn.Content = "بازی‌های بیشتر...";
                websiteBtn.Visibility = Visibility.Visible;
                websiteBtn.IsEnabled = true;
                websiteBtn.Focusable = true;

                // The template's Style is copied only when one is set; otherwise the new button
                // keeps its default style.
                if (tplBtn.Style != null)
                    websiteBtn.Style = tplBtn.Style;

                websiteBtn.Margin = tplBtn.Margin;
                websiteBtn.Padding = tplBtn.Padding;
                websiteBtn.HorizontalAlignment = tplBtn.HorizontalAlignment;
                websiteBtn.VerticalAlignment = tplBtn.VerticalAlignment;
                websiteBtn.HorizontalContentAlignment = tplBtn.HorizontalContentAlignment;
                websiteBtn.VerticalContentAlignment = tplBtn.VerticalContentAlignment;

                // A Height of NaN means Auto, so only an explicit positive height is copied;
                // otherwise the button sizes to its content.
                if (!double.IsNaN(tplBtn.Height) && tplBtn.Height > 0)
                    websiteBtn.Height = tplBtn.Height;
                if (tplBtn.MinHeight > 0)
                    websiteBtn.MinHeight = tplBtn.MinHeight;

                // NO icon, NO image, plain text.
                websiteBtn.Click += (s, e) =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://games.example",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Failed to open games.example from fullscreen menu.");
                    }
                };

                // Added last, so it follows all the existing buttons in the panel's order.
                targetPanel.Children.Add(websiteBtn);
                logger.Info("Sydavia text-only button added to fullscreen menu successfully.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to add text-only Sydavia button to fullscreen menu.");
            }
        }

        /// <summary>
        /// Returns an empty string for a null or textless button, and IsBlockedText treats that as
        /// not blocked.
        /// </summary>
        private string GetButtonText(Button button)
        {
            if (button == null) return "";
            List<string> tokens = new List<string>();

            string contentStr = button.Content as string;
            if (!string.IsNullOrWhiteSpace(contentStr))
                tokens.Add(contentStr);

            foreach (TextBlock tb in FindVisualChildren<TextBlock>(button))
            {
                if (!string.IsNullOrWhiteSpace(tb.Text))
                    tokens.Add(tb.Text);
            }

            return string.Join(" ", tokens.ToArray());
        }

        private bool IsBlockedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Trimmed and lowercased with the invariant culture, so the case of the UI text does
            // not affect matching.
            string lowerText = text.Trim().ToLowerInvariant();

            return BlockedKeywords.Any(keyword => lowerText.Contains(keyword));
        }

        /// <summary>
        /// Lazy depth-first walk in which each child is yielded before its own descendants; a null
        /// root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject dependencyObject)
            where T : DependencyObject
        {
            if (dependencyObject != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
                for (int i = 0; i < childrenCount; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(dependencyObject, i);
                    if (child is T t)
                        yield return t;

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on each call; the three items share one MenuSection string, so they
        /// appear together.
        /// </summary>
        public override IEnumerable<MainMenuItem> GetMainMenuItems(GetMainMenuItemsArgs args)
        {
            List<MainMenuItem> menuItems = new List<MainMenuItem>();

            menuItems.Add(new MainMenuItem
            {
                Description = "درباره دریچه (SG)",
                MenuSection = "@دریچه",
                Action = _ =>
                {
                    playniteApi.Dialogs.ShowMessage(
                        "لانچر اختصاصی دریچه (games.example)\nنسخه ۱.۰\nطراحی‌شده برای تجربه بازی‌های چندنفره و محلی.\nتمام حقوق متعلق به games.example",
                        "درباره دریچه");
                }
            });

            menuItems.Add(new MainMenuItem
            {
                Description = "وب‌سایت games.example",
                MenuSection = "@دریچه",
                Action = _ =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://games.example",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Failed to open games.example.");
                        // Unlike the fullscreen button, a failed launch here is also shown to the
                        // user in an error dialog.
                        playniteApi.Dialogs.ShowErrorMessage(
                            $"خطا در باز کردن وب‌سایت: {ex.Message}", "خطا");
                    }
                }
            });

            menuItems.Add(new MainMenuItem
            {
                Description = "پشتیبانی دریچه",
                MenuSection = "@دریچه",
                Action = _ =>
                {
                    playniteApi.Dialogs.ShowMessage(
                        "برای دریافت پشتیبانی، به وب‌سایت games.example مراجعه کنید.",
                        "پشتیبانی دریچه");
                }
            });

            return menuItems;
        }
    }
}
