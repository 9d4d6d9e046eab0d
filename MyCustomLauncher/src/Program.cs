using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MyCustomLauncher
{
    // نکته هوشمند: IntPtr.Zero برای معماری‌های قدیمی .NET
    static class Program
    {
        /// <summary>
        /// Default metadata and catalog servers; each can be replaced at run time by an environment
        /// variable read where it is used.
        /// </summary>
        private const string MetadataBaseUrl = "https://downloads.example/metadata/";
        private const string CatalogUrl = "https://downloads.example/games/catalog.xml";
        /// <summary>
        /// URL scheme used both when registering the handler and when recognising links; a link
        /// must start with this followed by ://.
        /// </summary>
        private const string ProtocolName = "fp";

        /// <summary>
        /// wParam values for WM_SETICON: 0 selects the small icon and 1 the big one.
        /// </summary>
        static readonly IntPtr ICON_SMALL = IntPtr.Zero;
        static readonly IntPtr ICON_BIG = new IntPtr(1);
        const uint IMAGE_ICON = 1;
        /// <summary>
        /// LoadImage flags: load from a file path rather than a module resource, and use the system
        /// default size when width and height are 0.
        /// </summary>
        const uint LR_LOADFROMFILE = 0x00000010;
        const uint LR_DEFAULTSIZE = 0x00000040;
        const uint WM_SETICON = 0x0080;

        /// <summary>
        /// Win32 calls used only by ApplyPlayniteBranding, to load an .ico file and set it on the
        /// frontend's window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The splash is a WPF window, which needs a single-threaded apartment on the thread that
        /// creates it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Forces TLS 1.2 for the WebClient downloads; if setting it fails, the runtime
                // default is kept.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // GetCommandLineArgs puts the executable path at index 0, so the first real argument
            // is args[1].
            string[] args = Environment.GetCommandLineArgs();

            try
            {
                // ========================================================
                // مسیر ویژه ثبت پروتکل (اجرا می‌شود و خاموش می‌گردد)
                // ========================================================
                if (args.Length > 1 && string.Equals(args[1], "--register-protocol", StringComparison.OrdinalIgnoreCase))
                {
                    EnsureProtocolRegistered();
                    return;
                }

                // Needs a job file path in args[2]; --apply-update with nothing after it fails
                // this check and falls through to a normal launch.
                if (args.Length > 2 && string.Equals(args[1], "--apply-update", StringComparison.OrdinalIgnoreCase))
                {
                    LaunchUpdateHelper(baseDir, args[2]);
                    return;
                }

                // ========================================================
                // آماده‌سازی قبل از اجرای پلی‌نایت
                // ========================================================
                if (args.Length > 1 && args[1].StartsWith(ProtocolName + "://", StringComparison.OrdinalIgnoreCase))
                {
                    // عملیات فردی برای نصب محتوا از مرکز دانلود
                    ProcessProtocolRequest(args[1], baseDir);
                }

                string playniteDir = Path.Combine(baseDir, "Playnite");
                string exePath = Path.Combine(playniteDir, "Playnite.FullscreenApp.exe");

                if (!File.Exists(exePath))
                {
                    ShowError("فایل اجرایی Playnite پیدا نشد:\n\n" + exePath);
                    return;
                }

                // When either the fullscreen or the desktop variant is already running, nothing is
                // started, but a protocol request above has still been processed.
                if (!IsPlayniteAlreadyRunning())
                {
                    LaunchPlayniteWithSplash(exePath, playniteDir);
                }
            }
            catch (Exception ex)
            {
                ShowError("عملیات لانچر با خطا مواجه شد:\n\n" + ex.Message);
            }
        }

        private static void ProcessProtocolRequest(string protocolUri, string baseDir)
        {
            // Main accepts the scheme in any letter case, so it is cut off by its length.
            string path = protocolUri.Substring((ProtocolName + "://").Length);
            path = path.Trim('/');
            // Segments after the slug are ignored; only the first two are read.
            string[] parts = path.Split('/');

            if (parts.Length < 2) throw new Exception("لینک نامعتبر است. ساختار صحیح:\nfp://install/slug");

            string action = parts[0].ToLower();
            string gameSlug = parts[1];

            if (action != "install") throw new Exception("عملیات ناشناخته: " + action);

            // The slug is checked before it is used in the catalog lookup or in any download URL.
            gameSlug = NormalizeSlug(gameSlug);
            XElement game = FindCatalogGame(gameSlug);
            string title = GetCatalogValue(game, "Title", gameSlug);
            // TargetFolder falls back to Title, which falls back to the slug; invalid characters
            // become underscores, but blank, . and .. still pass and are rejected below, since
            // Path.Combine would then point at Games itself or its parent.
            string targetFolder = SanitizeFolderName(GetCatalogValue(game, "TargetFolder", title));
            if (string.IsNullOrWhiteSpace(targetFolder) || targetFolder == "." || targetFolder == "..")
            {
                throw new Exception("نام پوشه بازی در کاتالوگ نامعتبر است.");
            }

            string installPath = Path.Combine(baseDir, "Games", targetFolder);
            string playniteFilesDir = Path.Combine(installPath, "playnite_files");

            // Also creates Games and the install folder when they are missing; files already
            // present are overwritten by the downloads.
            Directory.CreateDirectory(playniteFilesDir);

            // FP_METADATA_URL, when set, points the metadata at another server.
            string gameBaseUrl = (Environment.GetEnvironmentVariable("FP_METADATA_URL") ?? MetadataBaseUrl).TrimEnd('/') + "/" + gameSlug + "/";

            // metadata.xml is required, so a failure here skips the images, while each image below
            // tries its extensions in turn.
            DownloadFile(gameBaseUrl + "metadata.xml", Path.Combine(playniteFilesDir, "metadata.xml"));
            DownloadAsset(gameBaseUrl, "icon", new[] { ".ico", ".png", ".jpg", ".jpeg" }, playniteFilesDir);
            DownloadAsset(gameBaseUrl, "cover", new[] { ".jpg", ".png", ".jpeg" }, playniteFilesDir);
            DownloadAsset(gameBaseUrl, "background", new[] { ".jpg", ".png", ".jpeg" }, playniteFilesDir);
        }

        /// <summary>
        /// Downloads and parses the whole catalog on every call. The root must be named Catalog in
        /// any letter case, with version absent or exactly 1; the first Game element, matched by
        /// name without a namespace, whose slug attribute equals the slug ignoring case is
        /// returned.
        /// </summary>
        private static XElement FindCatalogGame(string slug)
        {
            XDocument doc;
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", "obviFenLauncher/1.0");
                // FP_CATALOG_URL, when set, points the catalog at another server.
                doc = XDocument.Parse(client.DownloadString(Environment.GetEnvironmentVariable("FP_CATALOG_URL") ?? CatalogUrl));
            }

            XElement root = doc.Root;
            if (root == null || !string.Equals(root.Name.LocalName, "Catalog", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("کاتالوگ بازی ساختار معتبری ندارد.");
            }

            string version = (string)root.Attribute("version");
            if (!string.IsNullOrEmpty(version) && version != "1")
            {
                throw new Exception("نسخه کاتالوگ بازی پشتیبانی نمی‌شود: " + version);
            }

            foreach (XElement game in root.Elements("Game"))
            {
                XAttribute slugAttribute = game.Attribute("slug");
                if (slugAttribute != null && string.Equals(slugAttribute.Value, slug, StringComparison.OrdinalIgnoreCase))
                {
                    return game;
                }
            }

            // Not found is reported as FileNotFoundException carrying the slug, which Main shows
            // like any other error.
            throw new FileNotFoundException("بازی در کاتالوگ پیدا نشد.", slug);
        }

        /// <summary>
        /// Returns the trimmed text of a child element, or the fallback when the element is
        /// missing, empty or only whitespace.
        /// </summary>
        private static string GetCatalogValue(XElement game, string elementName, string fallback)
        {
            XElement element = game.Element(elementName);
            return element == null || string.IsNullOrWhiteSpace(element.Value) ? fallback : element.Value.Trim();
        }

        private static void EnsureProtocolRegistered()
        {
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            string protocolPath = @"Software\Classes\" + ProtocolName;
            // Both parts are quoted so that spaces in the install path or in the link keep each
            // one a single argument.
            string expectedCommand = "\"" + exePath + "\" \"%1\"";
            string expectedFriendlyName = "پروتکل norrizo";
            bool alreadyRegistered = false;

            using (RegistryKey existingProtocol = Registry.CurrentUser.OpenSubKey(protocolPath, false))
            {
                if (existingProtocol != null)
                {
                    using (RegistryKey existingCommand = existingProtocol.OpenSubKey(@"shell\open\command", false))
                    {
                        // The two default values are compared exactly, while for URL Protocol only
                        // its presence is checked, not its value.
                        alreadyRegistered =
                            string.Equals(existingProtocol.GetValue("") as string, expectedFriendlyName, StringComparison.Ordinal)
                            && existingProtocol.GetValue("URL Protocol") != null
                            && existingCommand != null
                            && string.Equals(existingCommand.GetValue("") as string, expectedCommand, StringComparison.Ordinal);
                    }
                }
            }

            if (alreadyRegistered) return;

            // CreateSubKey opens the key when it already exists, so stale values are overwritten
            // in place.
            using (RegistryKey protocolKey = Registry.CurrentUser.CreateSubKey(protocolPath))
            {
                protocolKey.SetValue("", expectedFriendlyName, RegistryValueKind.String);
                protocolKey.SetValue("URL Protocol", "", RegistryValueKind.String);

                using (RegistryKey commandKey = protocolKey.CreateSubKey(@"shell\open\command"))
                {
                    commandKey.SetValue("", expectedCommand, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Each download uses its own WebClient with the same User-Agent header as the catalog
        /// request.
        /// </summary>
        private static void DownloadFile(string url, string path)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("User-Agent", "obviFenLauncher/1.0");
                client.DownloadFile(url, path);
            }
        }

        /// <summary>
        /// Tries the asset name with each extension in order and keeps the first that downloads,
        /// e.g. icon.ico, then icon.png, icon.jpg and icon.jpeg. A 404 moves on to the next
        /// extension, while any other web error ends the whole install; both cases first delete any
        /// file left at the destination. Running out of extensions throws FileNotFoundException.
        /// </summary>
        private static void DownloadAsset(string baseUrl, string assetName, string[] extensions, string destinationDirectory)
        {
            foreach (string extension in extensions)
            {
                string url = baseUrl + assetName + extension;
                string destination = Path.Combine(destinationDirectory, assetName + extension);

                try
                {
                    DownloadFile(url, destination);
                    return;
                }
                catch (WebException ex)
                {
                    // Response is null for failures without an HTTP reply, such as name lookup or
                    // connection errors, so those take the rethrow path.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (File.Exists(destination))
                        {
                            File.Delete(destination);
                        }

                        continue;
                    }

                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }

                    throw;
                }
            }

            throw new FileNotFoundException("فایل " + assetName + " برای بازی پیدا نشد.", baseUrl + assetName);
        }

        /// <summary>
        /// Unescapes percent-encoding before validating, so an encoded %2F or %5C is checked as the
        /// separator it decodes to; the decoded slug is what is returned and used afterwards.
        /// </summary>
        private static string NormalizeSlug(string slug)
        {
            slug = Uri.UnescapeDataString((slug ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(slug)
                || slug == "."
                || slug == ".."
                || slug.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || slug.IndexOf('/') >= 0
                || slug.IndexOf('\\') >= 0)
            {
                throw new Exception("شناسه بازی نامعتبر است.");
            }

            return slug;
        }

        /// <summary>
        /// The splash is optional: if it cannot be shown, the process still starts and the method
        /// returns without waiting. Otherwise it polls every 50 ms for up to 30 seconds until the
        /// process exits or shows a main window, changes the splash text after 4 and after 10
        /// seconds, then fades it out.
        /// </summary>
        private static void LaunchPlayniteWithSplash(string exe, string dir)
        {
            SplashScreenController splash = null;

            try
            {
                splash = SplashScreenController.Show(dir);
            }
            catch
            {
            }

            ProcessStartInfo psi = new ProcessStartInfo(exe, "--startfullscreen --hidesplashscreen");
            psi.WorkingDirectory = dir;
            // UseShellExecute must be false for the EnvironmentVariables below to reach the child
            // process.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["SDL_JOYSTICK_DISABLE_DIRECTINPUT"] = "1";
            psi.EnvironmentVariables["SDL_DIRECTINPUT_ENABLED"] = "0";

            Process p = Process.Start(psi);

            if (p == null)
            {
                if (splash != null)
                    splash.SetStatus("خطا", "اجرای دریچه با مشکل مواجه شد");

                return;
            }

            if (splash == null)
                return;

            splash.SetStatus("در حال اجرای دریچه", "بازی‌ها و افزونه‌های شما در حال بارگذاری هستند");
            Stopwatch wait = Stopwatch.StartNew();
            bool windowReady = false;

            while (wait.Elapsed < TimeSpan.FromSeconds(30))
            {
                // A process that exits early ends the wait with windowReady still false.
                if (p.HasExited)
                    break;

                // Refresh is needed because Process caches MainWindowHandle after the first read.
                p.Refresh();

                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    ApplyPlayniteBranding(p.MainWindowHandle, dir);
                    windowReady = true;
                    break;
                }

                // The later threshold is tested first, so after 10 seconds the later message wins
                // and the text does not switch back.
                if (wait.Elapsed.TotalSeconds > 10)
                    splash.SetStatus("تقریباً آماده است", "رابط تمام‌صفحه در حال آماده‌سازی نهایی است");
                else if (wait.Elapsed.TotalSeconds > 4)
                    splash.SetStatus("در حال آماده‌سازی کتابخانه", "پوسته و اطلاعات بازی‌ها در حال اعمال هستند");

                // This loop blocks the thread that owns the splash, so pumping here is what keeps
                // its animations and text updating.
                splash.PumpMessages();
                Thread.Sleep(50);
            }

            splash.SetStatus(
                windowReady ? "آماده است" : "ادامه آماده‌سازی در پس‌زمینه",
                windowReady ? "خوش آمدید" : "راه‌اندازی دریچه کمی بیشتر از معمول طول کشیده است");

            // A found window gets the 500 ms fade; a timeout or early exit fades in 250 ms.
            splash.CloseWithFade(windowReady ? 500 : 250);
        }

        /// <summary>
        /// Prefers Player-Logo.ico beside the frontend, otherwise Launcher\icon.ico under the
        /// launcher folder; if LoadImage returns no handle, the window is left unchanged. The same
        /// handle is sent as both the big and the small icon.
        /// </summary>
        private static void ApplyPlayniteBranding(IntPtr windowHandle, string playniteDir)
        {
            string iconPath = Path.Combine(playniteDir, "Player-Logo.ico");
            if (!File.Exists(iconPath))
                iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher", "icon.ico");

            IntPtr bigIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
            if (bigIcon == IntPtr.Zero) return;

            SendMessage(windowHandle, WM_SETICON, ICON_BIG, bigIcon);
            SendMessage(windowHandle, WM_SETICON, ICON_SMALL, bigIcon);
        }

        /// <summary>
        /// Checks that the helper executable and the job file exist, then starts the helper with
        /// the job's absolute path as its single quoted argument and returns without waiting. A
        /// relative job path is resolved against the current directory, not baseDir.
        /// </summary>
        private static void LaunchUpdateHelper(string baseDir, string jobPath)
        {
            string helperPath = Path.Combine(baseDir, "PELROVIO.UpdateHelper.exe");
            if (!File.Exists(helperPath))
            {
                throw new FileNotFoundException("فایل ابزار به‌روزرسانی پیدا نشد:\n" + helperPath, helperPath);
            }

            string fullJobPath = Path.GetFullPath(jobPath);
            if (!File.Exists(fullJobPath))
            {
                throw new FileNotFoundException("فایل عملیات به‌روزرسانی پیدا نشد:\n" + fullJobPath, fullJobPath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(helperPath, QuoteArgument(fullJobPath));
            startInfo.WorkingDirectory = baseDir;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each inner quote; e.g. C:\a
        /// b\job.json becomes that same text enclosed in quotes, and null becomes an empty quoted
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Looks up processes by name without the .exe suffix, checking both the fullscreen and the
        /// desktop variant.
        /// </summary>
        private static bool IsPlayniteAlreadyRunning()
        {
            return Process.GetProcessesByName("Playnite.FullscreenApp").Length > 0 ||
                   Process.GetProcessesByName("Playnite.DesktopApp").Length > 0;
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, then trims; e.g. a:b
        /// becomes a_b. Dots are valid, so . and .. pass through unchanged and are checked by the
        /// caller.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Uses a Windows Forms message box, which needs no WPF window or dispatcher to exist.
        /// </summary>
        private static void ShowError(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "خطای لانچر", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Wraps a splash Window loaded from theme XAML. Every call must come from the thread that
    /// created it, and because no WPF message loop runs, the caller keeps it responsive through
    /// PumpMessages.
    /// </summary>
    internal sealed class SplashScreenController
    {
        private readonly Window window;
        private readonly TextBlock status;
        private readonly TextBlock detail;

        private SplashScreenController(Window window)
        {
            this.window = window;
            // TxtStatus and TxtDetail must be TextBlocks in the XAML; a missing name leaves the
            // field null, and SetStatus then throws.
            this.status = (TextBlock)window.FindName("TxtStatus");
            this.detail = (TextBlock)window.FindName("TxtDetail");
        }

        /// <summary>
        /// Loads SplashWindow.xaml from the PlusEight fullscreen theme and throws when it is
        /// missing, which the caller treats as no splash.
        /// </summary>
        public static SplashScreenController Show(string playniteDir)
        {
            string themeDir = Path.Combine(playniteDir, "Themes", "Fullscreen", "PlusEight");
            string xamlPath = Path.Combine(themeDir, "SplashWindow.xaml");

            if (!File.Exists(xamlPath))
                throw new FileNotFoundException("فایل SplashWindow.xaml پیدا نشد.", xamlPath);

            Window window;
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // The reader refuses DTDs, resolves no external resources, and drops comments and
            // whitespace before XamlReader sees the markup.
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            readerSettings.IgnoreComments = true;
            readerSettings.IgnoreWhitespace = true;

            using (XmlReader reader = XmlReader.Create(xamlPath, readerSettings))
            {
                window = (Window)System.Windows.Markup.XamlReader.Load(reader);
            }

            // The logo is optional: a missing LogoImage element or a missing 4p-logo.png just
            // leaves the image unset.
            Image logo = (Image)window.FindName("LogoImage");
            SetImageSource(logo, Path.Combine(themeDir, "4p-logo.png"));

            SplashScreenController controller = new SplashScreenController(window);
            window.Show();
            // Storyboards are looked up by resource key and skipped when absent.
            BeginStoryboard(window, "IntroStoryboard");
            BeginStoryboard(window, "AmbientStoryboard");
            // One pump lets the window render before control returns to the caller.
            controller.PumpMessages();
            return controller;
        }

        public void SetStatus(string statusText, string detailText)
        {
            status.Text = statusText;
            detail.Text = detailText;
            PumpMessages();
        }

        public void PumpMessages()
        {
            // Queues an empty delegate at Background priority and waits for it, so pending work of
            // higher priority, such as input, layout and rendering, runs first.
            window.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// Animates opacity down to 0 and closes the window when the animation completes, pumping
        /// every 15 ms meanwhile. The wait is capped at the duration plus one second, e.g. 1500 ms
        /// for a 500 ms fade, after which a window that is still visible is closed directly.
        /// </summary>
        public void CloseWithFade(int durationMilliseconds)
        {
            ManualResetEventSlim closed = new ManualResetEventSlim();
            DoubleAnimation fadeOut = new DoubleAnimation(window.Opacity, 0, TimeSpan.FromMilliseconds(durationMilliseconds));
            fadeOut.Completed += delegate
            {
                window.Close();
                closed.Set();
            };
            window.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            Stopwatch fadeWait = Stopwatch.StartNew();
            while (!closed.IsSet && fadeWait.ElapsedMilliseconds < durationMilliseconds + 1000)
            {
                PumpMessages();
                Thread.Sleep(15);
            }

            if (!closed.IsSet)
            {
                if (window.IsVisible) window.Close();
            }
        }

        private static void BeginStoryboard(Window window, string resourceName)
        {
            Storyboard storyboard = window.Resources[resourceName] as Storyboard;
            // Passing true makes the storyboard controllable later through the window.
            if (storyboard != null) storyboard.Begin(window, true);
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit so it is not kept open afterwards, and Freeze
        /// makes the bitmap read-only.
        /// </summary>
        private static void SetImageSource(Image image, string path)
        {
            if (image == null || !File.Exists(path)) return;

            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }
    }
}
