/*
 * Runs a background worker inside the Playnite launcher that finds one attached DirectInput game
 * controller, hides it with the HidHide command-line tool, and mirrors its input onto a virtual
 * Xbox 360 pad created through ViGEm. The plugin class only starts the supervisor when the
 * launcher starts and stops it when the launcher stops. The supervisor's worker owns all device
 * state. It rescans devices every 3 seconds and polls the connected controller every few
 * milliseconds. On cancellation or failure it disconnects, unhides what it hid and releases its
 * clients. A MappingProfile chosen from the device's names and path turns each DirectInput state
 * into Xbox 360 buttons, triggers and sticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Plugins;
using SharpDX.DirectInput;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace ControllerAutoConfig
{
    /// <summary>
    /// Playnite plugin with no settings whose only work is to start and stop one
    /// ControllerSupervisor along with the launcher.
    /// </summary>
    public sealed class ControllerAutoConfig : GenericPlugin
    {
        private readonly ControllerSupervisor supervisor;

        public ControllerAutoConfig(IPlayniteAPI api) : base(api)
        {
            Properties = new GenericPluginProperties { HasSettings = false };
            supervisor = new ControllerSupervisor();
        }

        /// <summary>
        /// Playnite tells plugins apart by this value, so it is kept constant.
        /// </summary>
        public override Guid Id => Guid.Parse("6b2f8a1c-4d3e-4f5a-9b2c-7e8d1f0a9b3c");

        public override void OnApplicationStarted(OnApplicationStartedEventArgs args)
        {
            supervisor.Start();
        }

        public override void OnApplicationStopped(OnApplicationStoppedEventArgs args)
        {
            supervisor.Stop();
        }
    }

    /// <summary>
    /// Owns the DirectInput and ViGEm clients, the single active physical-to-virtual pairing and
    /// the set of device paths it has hidden. Every member except Start and Stop runs on the worker
    /// thread that Start creates.
    /// </summary>
    internal sealed class ControllerSupervisor
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// Instance paths this class has asked HidHide to hide, compared case-insensitively.
        /// Entries stay after a controller disconnects, so a reconnect skips hiding again, and
        /// Shutdown unhides them.
        /// </summary>
        private readonly HashSet<string> hiddenDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folder where RunCli looks for hidhidecli.exe. If the file is absent, every RunCli call
        /// returns false, which makes TryConnect give up on any device with a readable instance
        /// path.
        /// </summary>
        private readonly string hidHideFolder = @"C:\Program Files\Nefarius Software Solutions\HidHide\x64";
        private CancellationTokenSource lifetime;
        private Task worker;
        private DirectInput directInput;
        private ViGEmClient vigem;
        private Joystick physicalController;
        private IXbox360Controller virtualController;
        private MappingProfile mapping;
        /// <summary>
        /// Key from DeviceKey for the connected device; Reconcile compares it with each scan to
        /// notice removal.
        /// </summary>
        private string activeDeviceKey;
        /// <summary>
        /// True only when --cloak-on succeeded, so Shutdown sends --cloak-off only in that case.
        /// </summary>
        private bool cloakingEnabled;

        /// <summary>
        /// A second call while a worker exists does nothing. The token source is created before the
        /// task so Run can read it as soon as it starts. LongRunning asks for a dedicated thread
        /// because Run loops until cancellation.
        /// </summary>
        internal void Start()
        {
            if (worker != null) return;
            lifetime = new CancellationTokenSource();
            worker = Task.Factory.StartNew(
                Run,
                lifetime.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        internal void Stop()
        {
            // Does nothing if Start has not run.
            if (worker == null) return;
            lifetime.Cancel();
            // The wait is capped at 3 seconds so launcher shutdown cannot hang. After a timeout
            // the worker may still be running its own cleanup, with its token, so the source is
            // disposed only once the worker has ended.
            var stopped = false;
            try { stopped = worker.Wait(3000); }
            catch (Exception exception) { Logger.Warn(exception, "Controller supervisor did not stop cleanly."); }
            worker = null;
            if (stopped) lifetime.Dispose();
            lifetime = null;
        }

        private void Run()
        {
            // The token is read once here so the loop keeps working after Stop clears the lifetime
            // field.
            var token = lifetime.Token;
            try
            {
                Initialize();
                // MinValue makes the first pass reconcile at once; later passes do so every 3
                // seconds.
                var nextReconcile = DateTime.MinValue;
                while (!token.IsCancellationRequested)
                {
                    if (DateTime.UtcNow >= nextReconcile)
                    {
                        nextReconcile = DateTime.UtcNow.AddSeconds(3);
                        Reconcile();
                    }
                    // While a pair is connected the loop polls about every 4 ms; otherwise it
                    // idles for 100 ms. Waiting on the token's handle returns early once Stop
                    // cancels, so neither wait delays shutdown.
                    if (physicalController != null && virtualController != null)
                    {
                        Poll();
                        token.WaitHandle.WaitOne(4);
                    }
                    else
                    {
                        token.WaitHandle.WaitOne(100);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure, including one from Initialize, ends the worker, and it does not
                // restart until Stop and then Start run again.
                Logger.Error(exception, "Controller supervisor failed.");
            }
            finally
            {
                // Runs on cancellation and on failure alike, so recorded devices are unhidden
                // either way.
                Shutdown();
            }
        }

        private void Initialize()
        {
            // If either client constructor throws, the exception reaches Run, which logs it and
            // calls Shutdown.
            directInput = new DirectInput();
            vigem = new ViGEmClient();
            RegisterPlayniteApps();
            cloakingEnabled = RunCli("--cloak-on");
            Logger.Info("ControllerAutoConfig Free started.");
        }

        private void Reconcile()
        {
            // At most one candidate is kept: the first attached game controller whose product name
            // is non-empty and does not contain Xbox in any case.
            var candidates = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly)
                .Where(device => !string.IsNullOrEmpty(device.ProductName) &&
                    device.ProductName.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) < 0)
                .Take(1)
                .ToList();

            if (physicalController != null)
            {
                bool stillAttached = candidates.Any(device => string.Equals(
                    DeviceKey(device), activeDeviceKey, StringComparison.OrdinalIgnoreCase));
                // The active controller is dropped when its key is not the candidate's. Because
                // physicalController is then null, the new candidate is connected in the same
                // pass.
                if (!stillAttached) DisconnectController();
            }

            if (physicalController == null && candidates.Count > 0)
            {
                TryConnect(candidates[0]);
            }
        }

        /// <summary>
        /// Builds the pair in locals and moves it into the fields only after every step has
        /// succeeded. The locals are then cleared, so the catch block releases only what was not
        /// handed over. On failure it disconnects the pad, disposes the joystick and unhides the
        /// path if it is in the recorded set.
        /// </summary>
        private void TryConnect(DeviceInstance info)
        {
            Joystick connectedSource = null;
            IXbox360Controller connectedOutput = null;
            string activeInstancePath = null;
            try
            {
                connectedSource = new Joystick(directInput, info.InstanceGuid);
                // An empty path, from a missing or short interface path, skips hiding entirely.
                activeInstancePath = InstancePath(connectedSource);

                if (!string.IsNullOrEmpty(activeInstancePath) && !hiddenDevices.Contains(activeInstancePath))
                {
                    // Only paths this class asked to hide are recorded, before the command runs so
                    // that one which failed part way is undone too; Shutdown and the failure path
                    // unhide only those.
                    hiddenDevices.Add(activeInstancePath);
                    if (!RunCli("--dev-hide \"" + activeInstancePath + "\""))
                    {
                        throw new InvalidOperationException("HidHide rejected the physical controller.");
                    }
                }

                connectedSource.Properties.BufferSize = 64;
                // Exclusive background access is tied to the launcher's main window, which lets
                // the device be read while the launcher is not in front.
                connectedSource.SetCooperativeLevel(
                    Process.GetCurrentProcess().MainWindowHandle,
                    CooperativeLevel.Background | CooperativeLevel.Exclusive);
                // One retry after 50 ms; a second failure goes to the catch block.
                try { connectedSource.Acquire(); }
                catch { Thread.Sleep(50); connectedSource.Acquire(); }

                connectedOutput = vigem.CreateXbox360Controller();
                connectedOutput.Connect();

                physicalController = connectedSource;
                virtualController = connectedOutput;
                // A new profile per connection also resets the guide latch and its timestamps.
                mapping = MappingProfile.For(info, activeInstancePath);
                activeDeviceKey = DeviceKey(info);
                connectedSource = null;
                connectedOutput = null;
                Logger.Info("Controller connected: " + activeDeviceKey + " (" + mapping.Kind + ")");
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Controller setup failed: " + DeviceKey(info));
                DisconnectVirtual(connectedOutput);
                Dispose(connectedSource);
                if (!string.IsNullOrEmpty(activeInstancePath) && hiddenDevices.Remove(activeInstancePath))
                    RunCli("--dev-unhide \"" + activeInstancePath + "\"");
            }
        }

        private void Poll()
        {
            // A SharpDX error keeps the pair and only tries to reacquire, and Reconcile removes
            // the pair if the device is gone. Any other error tears the pair down, and the next
            // Reconcile may connect again.
            try
            {
                physicalController.Poll();
                mapping.Apply(physicalController.GetCurrentState(), virtualController);
            }
            catch (SharpDX.SharpDXException)
            {
                try { physicalController.Acquire(); } catch { }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Controller input mapping failed.");
                DisconnectController();
            }
        }

        /// <summary>
        /// Releases the virtual pad and the joystick and clears all per-device fields. Hidden paths
        /// stay recorded, so the device remains hidden until Shutdown.
        /// </summary>
        private void DisconnectController()
        {
            DisconnectVirtual(virtualController);
            if (physicalController != null)
            {
                try { physicalController.Unacquire(); } catch { }
                Dispose(physicalController);
            }
            virtualController = null;
            physicalController = null;
            mapping = null;
            activeDeviceKey = null;
        }

        private void Shutdown()
        {
            DisconnectController();
            // Iterates a copy because entries are removed inside the loop; a path whose unhide
            // fails stays in the set.
            foreach (var hiddenDevice in hiddenDevices.ToList())
            {
                if (RunCli("--dev-unhide \"" + hiddenDevice + "\"")) hiddenDevices.Remove(hiddenDevice);
            }
            if (cloakingEnabled) RunCli("--cloak-off");
            Dispose(vigem);
            Dispose(directInput);
            vigem = null;
            directInput = null;
            Logger.Info("ControllerAutoConfig Free stopped.");
        }

        private static string DeviceKey(DeviceInstance device)
        {
            // Product name Pad with instance name Pad 1 gives "Pad|<guid>|Pad 1". Null names
            // become empty, so building the key never throws.
            return (device.ProductName ?? string.Empty) + "|" +
                device.InstanceGuid.ToString("D") + "|" + (device.InstanceName ?? string.Empty);
        }

        private static string InstancePath(Joystick joystick)
        {
            // Keeps the first three '#'-separated parts, joined by backslashes and uppercased:
            // "\\?\hid#vid_aaaa&pid_bbbb#1&2&3#{class}" becomes "HID\VID_AAAA&PID_BBBB\1&2&3".
            // Fewer than three parts gives an empty string.
            var path = joystick.Properties.InterfacePath;
            if (string.IsNullOrEmpty(path)) return string.Empty;
            if (path.StartsWith(@"\\?\")) path = path.Substring(4);
            var parts = path.Split('#');
            return parts.Length >= 3 ? string.Join("\\", new[] { parts[0], parts[1], parts[2] }).ToUpperInvariant()
                                     : string.Empty;
        }

        private void RegisterPlayniteApps()
        {
            // HidHide lets programs on its application list still see hidden devices. Registering
            // both launcher executables from the running process's folder lets the launcher keep
            // reading the controller it hides. Missing files are skipped and results are ignored.
            var playnitePath = Process.GetCurrentProcess().MainModule.FileName;
            var playniteFolder = Path.GetDirectoryName(playnitePath);
            var desktop = Path.Combine(playniteFolder, "Playnite.DesktopApp.exe");
            var fullscreen = Path.Combine(playniteFolder, "Playnite.FullscreenApp.exe");
            if (File.Exists(desktop)) RunCli("--app-reg \"" + desktop + "\"");
            if (File.Exists(fullscreen)) RunCli("--app-reg \"" + fullscreen + "\"");
        }

        private bool RunCli(string arguments)
        {
            // Callers quote any path inside the arguments themselves.
            var cli = Path.Combine(hidHideFolder, "hidhidecli.exe");
            // Returns false without logging when the tool is not installed.
            if (!File.Exists(cli)) return false;
            try
            {
                var startInfo = new ProcessStartInfo(cli, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(startInfo))
                {
                    // Success means the process started, exited within 3 seconds and returned 0; a
                    // missing CLI or a timeout counts as failure, and a process that timed out is
                    // killed so that it cannot finish later.
                    if (process != null && !process.WaitForExit(3000))
                    {
                        process.Kill();
                        return false;
                    }
                    return process != null && process.ExitCode == 0;
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "HidHide command failed: " + arguments);
                return false;
            }
        }

        private static void DisconnectVirtual(IXbox360Controller controller)
        {
            if (controller == null) return;
            // Errors are swallowed so the teardown steps after this call still run.
            try { controller.Disconnect(); } catch { }
        }

        private static void Dispose(IDisposable disposable)
        {
            if (disposable == null) return;
            try { disposable.Dispose(); } catch { }
        }
    }

    internal enum ProfileKind { GenericWired, PlayStation, TwinWireless }

    /// <summary>
    /// Per-connection translation from a DirectInput state to the Xbox 360 pad. Kind picks the
    /// face-button order, the trigger source and the right-stick axes, and the instance keeps
    /// guide-combo timing between polls.
    /// </summary>
    internal sealed class MappingProfile
    {
        private const int GuideComboWindowMs = 200;
        private readonly ProfileKind kind;
        private bool guideLatched;
        private DateTime lastBack = DateTime.MinValue;
        private DateTime lastStart = DateTime.MinValue;

        private MappingProfile(ProfileKind kind) { this.kind = kind; }

        internal ProfileKind Kind => kind;

        internal static MappingProfile For(DeviceInstance info, string path)
        {
            // Builds an uppercased identity from product name, instance name and path and matches
            // substrings in it. PlayStation markers are checked first, so a device matching both
            // lists gets PlayStation; anything else is GenericWired.
            var identity = ((info.ProductName ?? string.Empty) + "|" +
                (info.InstanceName ?? string.Empty) + "|" + (path ?? string.Empty)).ToUpperInvariant();
            bool playStationFamily = identity.IndexOf("DUALSHOCK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("DUALSENSE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("WIRELESS CONTROLLER", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("VID_054C", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("VID_0E8F", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("VID_11C0", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("VID_1F4F", StringComparison.OrdinalIgnoreCase) >= 0;
            if (playStationFamily) return new MappingProfile(ProfileKind.PlayStation);
            if (identity.IndexOf("VID_2563&PID_0555", StringComparison.OrdinalIgnoreCase) >= 0)
                return new MappingProfile(ProfileKind.TwinWireless);
            return new MappingProfile(ProfileKind.GenericWired);
        }

        internal void Apply(JoystickState state, IXbox360Controller output)
        {
            // A null button array is treated as empty, so every button reads as released. Buttons
            // 4 and 5 drive the shoulders, 8 and 9 Back and Start, and 10 and 11 the stick clicks.
            var buttons = state.Buttons ?? new bool[0];
            ApplyFaceButtons(buttons, output);
            output.SetButtonState(Xbox360Button.LeftShoulder, Button(buttons, 4));
            output.SetButtonState(Xbox360Button.RightShoulder, Button(buttons, 5));
            SetGuideButtons(buttons, output);
            output.SetButtonState(Xbox360Button.LeftThumb, Button(buttons, 10));
            output.SetButtonState(Xbox360Button.RightThumb, Button(buttons, 11));

            // PlayStation triggers are analog, from RotationX and RotationY. The other kinds read
            // buttons 6 and 7 and send either fully pressed or released.
            if (kind == ProfileKind.PlayStation)
            {
                output.SetSliderValue(Xbox360Slider.LeftTrigger, Trigger(state.RotationX));
                output.SetSliderValue(Xbox360Slider.RightTrigger, Trigger(state.RotationY));
            }
            else
            {
                output.SetSliderValue(Xbox360Slider.LeftTrigger, Button(buttons, 6) ? (byte)255 : (byte)0);
                output.SetSliderValue(Xbox360Slider.RightTrigger, Button(buttons, 7) ? (byte)255 : (byte)0);
            }

            short leftX, leftY;
            Normalize(state.X, state.Y, out leftX, out leftY);
            short rightX, rightY;
            // GenericWired takes right-stick X from RotationZ and Y from Z; the other kinds swap
            // them.
            if (kind == ProfileKind.GenericWired)
            {
                Normalize(state.RotationZ, state.Z, out rightX, out rightY);
            }
            else
            {
                Normalize(state.Z, state.RotationZ, out rightX, out rightY);
            }
            output.SetAxisValue(Xbox360Axis.LeftThumbX, leftX);
            output.SetAxisValue(Xbox360Axis.LeftThumbY, leftY);
            output.SetAxisValue(Xbox360Axis.RightThumbX, rightX);
            output.SetAxisValue(Xbox360Axis.RightThumbY, rightY);

            // POV is in hundredths of a degree and is -1 when centred or absent. The ranges
            // overlap at the boundaries, so 4500 sets Up and Right, 0 sets only Up and 9000 only
            // Right.
            var pov = state.PointOfViewControllers != null && state.PointOfViewControllers.Length > 0
                ? state.PointOfViewControllers[0]
                : -1;
            output.SetButtonState(Xbox360Button.Up, pov >= 0 && (pov <= 4500 || pov >= 31500));
            output.SetButtonState(Xbox360Button.Right, pov >= 4500 && pov <= 13500);
            output.SetButtonState(Xbox360Button.Down, pov >= 13500 && pov <= 22500);
            output.SetButtonState(Xbox360Button.Left, pov >= 22500 && pov <= 31500);
        }

        private void ApplyFaceButtons(bool[] buttons, IXbox360Controller output)
        {
            // PlayStation reads buttons 0 to 3 as X, A, B, Y; the other kinds read them as Y, B,
            // A, X.
            if (kind == ProfileKind.PlayStation)
            {
                output.SetButtonState(Xbox360Button.Y, Button(buttons, 3));
                output.SetButtonState(Xbox360Button.B, Button(buttons, 2));
                output.SetButtonState(Xbox360Button.A, Button(buttons, 1));
                output.SetButtonState(Xbox360Button.X, Button(buttons, 0));
            }
            else
            {
                output.SetButtonState(Xbox360Button.Y, Button(buttons, 0));
                output.SetButtonState(Xbox360Button.B, Button(buttons, 1));
                output.SetButtonState(Xbox360Button.A, Button(buttons, 2));
                output.SetButtonState(Xbox360Button.X, Button(buttons, 3));
            }
        }

        /// <summary>
        /// Guide fires when Back and Start were each seen within 200 ms of now, so pressing them
        /// together, or one shortly after the other, latches it. The latch clears only on a poll
        /// with both released after the window has passed, so Guide stays on for up to 200 ms after
        /// release. While latched, Back and Start are held off. The initial MinValue timestamps
        /// keep the window closed until a press.
        /// </summary>
        private void SetGuideButtons(bool[] buttons, IXbox360Controller output)
        {
            var back = Button(buttons, 8);
            var start = Button(buttons, 9);
            var now = DateTime.UtcNow;
            if (back) lastBack = now;
            if (start) lastStart = now;

            if ((now - lastBack).TotalMilliseconds < GuideComboWindowMs &&
                (now - lastStart).TotalMilliseconds < GuideComboWindowMs)
            {
                guideLatched = true;
            }
            else if (!back && !start)
            {
                guideLatched = false;
            }

            output.SetButtonState(Xbox360Button.Guide, guideLatched);
            output.SetButtonState(Xbox360Button.Back, back && !guideLatched);
            output.SetButtonState(Xbox360Button.Start, start && !guideLatched);
        }

        private static bool Button(bool[] buttons, int index)
        {
            // Out-of-range indices read as released, so devices with few buttons never throw here.
            return index >= 0 && index < buttons.Length && buttons[index];
        }

        private static byte Trigger(int raw)
        {
            // Only the upper half of the raw range counts. A raw value of 32768 or below gives 0,
            // 65535 gives 255, and 49152 gives 16384*255/32767 = 127.
            var offset = Math.Max(0, raw - 32768);
            return (byte)Math.Min(255, offset * 255 / 32767);
        }

        private static void Normalize(int rawX, int rawY, out short x, out short y)
        {
            // Clamps each raw value to 0..65535, maps it to -1..1, and then maps the square input
            // onto a circle.
            var nx = Math.Max(0, Math.Min(65535, rawX)) / 65535f * 2f - 1f;
            var ny = Math.Max(0, Math.Min(65535, rawY)) / 65535f * 2f - 1f;
            var circularX = nx * (float)Math.Sqrt(1f - 0.5f * ny * ny);
            var circularY = ny * (float)Math.Sqrt(1f - 0.5f * nx * nx);
            // Components under 0.05 shrink quadratically so small cross-axis noise fades; for
            // example, 0.02 becomes 0.008.
            if (Math.Abs(circularX) < 0.05f) circularX *= Math.Abs(circularX) / 0.05f;
            if (Math.Abs(circularY) < 0.05f) circularY *= Math.Abs(circularY) / 0.05f;
            var magnitude = (float)Math.Sqrt(circularX * circularX + circularY * circularY);
            float scale = 0f;
            // Radial dead zone and curve: a magnitude of 0.15 or less gives 0, 0.8 or more gives
            // full scale, and 0.475 gives t = 0.5 and a scale of 0.25.
            if (magnitude > 0.15f)
            {
                var t = Math.Max(0f, Math.Min(1f, (magnitude - 0.15f) / 0.65f));
                scale = t * t;
            }
            // Direction is kept and length is replaced by scale. For example, raw (65535, 65535)
            // gives 0.707 per axis and magnitude 1, so the outputs are 23170 and -23170.
            var mappedX = magnitude > 0f ? circularX / magnitude * scale : 0f;
            var mappedY = magnitude > 0f ? circularY / magnitude * scale : 0f;
            x = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue,
                (int)Math.Round(mappedX * short.MaxValue)));
            // Y is negated, so a raw Y above the midpoint gives a negative output.
            y = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue,
                (int)Math.Round(-mappedY * short.MaxValue)));
        }
    }
}
