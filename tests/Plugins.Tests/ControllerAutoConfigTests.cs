/*
 * Tests the ControllerAutoConfig plugin through file-based devices. ControllerBench makes the
 * sandbox the working directory and copies in a hidhidecli.exe script. It describes attached
 * controllers as lines in directinput-devices.txt, then starts the plugin. The plugin mirrors the
 * controller to a virtual pad whose state is read back from vigem-pad.txt, and hides the physical
 * device through the script, whose state file is read back too. Tests change the attached devices
 * with Attach, wait for expected report lines, and check that stopping the host clears the hiding.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Playnite.SDK;
using Playnite.SDK.Events;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// The plugin started in a working directory of its own, where the stand-ins keep their files:
    /// the attached controllers, the virtual pad's report and HidHide's script with its state.
    /// </summary>
    internal sealed class ControllerBench : IDisposable
    {
        /// <summary>
        /// Where backslash is not a path separator, this whole path is one relative name, so it is
        /// created inside the sandbox working directory.
        /// </summary>
        private const string HidHideFolder = @"C:\Program Files\Nefarius Software Solutions\HidHide\x64";
        private readonly string workingDirectory = Environment.CurrentDirectory;
        private readonly ControllerAutoConfig.ControllerAutoConfig plugin;

        public ControllerBench(string device, int hideSeconds = 0)
        {
            // Property initializers run before the constructor body, so Sandbox already exists
            // here; the working directory is restored in Dispose.
            Environment.CurrentDirectory = Sandbox.Root;
            Directory.CreateDirectory(HidHideFolder);
            var cli = Path.Combine(HidHideFolder, "hidhidecli.exe");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "hidhidecli.exe"), cli);
            if (hideSeconds > 0)
            {
                // A slow HidHide: a hide takes effect only after that many seconds.
                var script = File.ReadAllLines(cli).ToList();
                // The line goes in after the script's first line, so a call whose first argument
                // is --dev-hide sleeps before the rest of the script runs.
                script.Insert(1, "[ \"$1\" = --dev-hide ] && sleep " + hideSeconds);
                File.WriteAllLines(cli, script);
            }
            // The devices file must exist before the plugin starts, so its first read already sees
            // the controller.
            Attach(device);
            plugin = new ControllerAutoConfig.ControllerAutoConfig(new PlayniteHostApi(Sandbox.PathOf("Playnite")));
            // Starting the application is what starts the plugin's mirroring; Stop ends it through
            // OnApplicationStopped.
            plugin.OnApplicationStarted(new OnApplicationStartedEventArgs());
        }

        public Sandbox Sandbox { get; } = new Sandbox();
        public ConsoleCapture Console { get; } = new ConsoleCapture();
        /// <summary>
        /// Both files are read fresh on each access, and a missing file reads as empty, so an empty
        /// HidHide means no state file or no hidden device.
        /// </summary>
        public string Pad => Read("vigem-pad.txt");
        public string HidHide => Read(Path.Combine(HidHideFolder, "hidhide-state.txt"));

        /// <summary>
        /// One line a device: product name, instance name, guid, interface path, six axes, point of
        /// view and the pressed buttons.
        /// </summary>
        public static string Device(string product, string path, int x = Rest, int y = Rest, int z = Rest, int rotationX = Rest, int rotationY = Rest, int rotationZ = Rest, int pointOfView = -1, string buttons = "")
        {
            // Hashing the product name gives 16 bytes, so the same product always gets the same
            // guid and a replugged device looks the same.
            var guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(product)));
            // Axes default to Rest, the centre of the 0 to 65535 range, point of view -1 means
            // released, and buttons is a space-separated list of indices.
            return string.Join("|", product, product, guid, path, x, y, z, rotationX, rotationY, rotationZ, pointOfView, buttons);
        }

        public const int Rest = 32767;
        public const int Max = 65535;

        /// <summary>
        /// Replaces the attached devices at once, as a plug or an unplug does.
        /// </summary>
        public void Attach(params string[] devices)
        {
            // Writing to a temporary file and renaming it over the old list means the plugin never
            // reads a half-written file.
            File.WriteAllLines("directinput-devices.txt.tmp", devices);
            File.Move("directinput-devices.txt.tmp", "directinput-devices.txt", true);
        }

        public void WaitForPad(params string[] lines)
        {
            // Each expected line must equal a whole line of the report, so "Buttons: " matches
            // only an empty button list and not "Buttons: X".
            Helpers.WaitFor(() => lines.All(Pad.Split('\n').Contains), () => Pad);
        }

        public void Stop()
        {
            plugin.OnApplicationStopped(new OnApplicationStoppedEventArgs());
        }

        public void Dispose()
        {
            // Stop may already have been called by the test; the plugin is stopped before the
            // working directory changes back.
            Stop();
            Environment.CurrentDirectory = workingDirectory;
            Console.Dispose();
            Sandbox.Dispose();
        }

        private static string Read(string path)
        {
            // Missing files read as empty instead of throwing, because the plugin may not have
            // written them yet.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }

    public class ControllerAutoConfigTests
    {
        private const string PlayStation = "Wireless Controller";
        private const string PlayStationPath = @"\\?\HID#VID_054C&PID_05C4#7&1a2b3c&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        private const string Generic = "USB Gamepad";
        private const string GenericPath = @"\\?\HID#VID_0079&PID_0006#7&2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        private const string TwinWireless = "Twin USB Joystick";
        private const string TwinWirelessPath = @"\\?\HID#VID_2563&PID_0555#7&3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        [Fact]
        public void MirrorsAttachedControllerHiddenUntilTheHostStops()
        {
            // Full right on X and Z, rotation X at Max, rotation Y at 49152, and buttons 1 and 4
            // pressed.
            using (var bench = new ControllerBench(ControllerBench.Device(PlayStation, PlayStationPath,
                x: ControllerBench.Max, z: ControllerBench.Max, rotationX: ControllerBench.Max, rotationY: 49152, buttons: "1 4")))
            {
                // X at Max gives a full-right left stick, while the Rest Y value reads as 0.
                bench.WaitForPad("Connected: True", "Buttons: LeftShoulder A", "LeftThumbX: 32767", "LeftThumbY: 0",
                    "RightThumbX: 32767", "RightThumbY: 0", "LeftTrigger: 255", "RightTrigger: 127");
                Assert.Contains("cloak on", bench.HidHide);
                // The hidden instance is the interface path with the \\?\ prefix and the class
                // guid dropped, "#" turned into "\", and the letters upper-cased.
                Assert.Contains(@"hide HID\VID_054C&PID_05C4\7&1A2B3C&0&0000", bench.HidHide);

                bench.Stop();

                Assert.Contains("Connected: False", bench.Pad);
                // After the host stops, the pad reports disconnected and the HidHide state is
                // empty, so the device is unhidden and cloaking is off.
                Assert.Equal(string.Empty, bench.HidHide);
            }
        }

        [Fact]
        public void LeavesNothingHiddenWhenTheHideTimesOut()
        {
            using (var bench = new ControllerBench(ControllerBench.Device(PlayStation, PlayStationPath), hideSeconds: 4))
            {
                // The hide sleeps 4 seconds, and the plugin gives up first and logs that HidHide
                // rejected the controller.
                Helpers.WaitFor(() => bench.Console.Text.Contains("HidHide rejected the physical controller."), () => bench.Console.Text);
                bench.Stop();

                // By now the slow hide would have taken effect.
                Thread.Sleep(2000);
                // An empty state after the slow hide has finished shows the plugin undid the late
                // hide instead of leaving the device hidden.
                Assert.Equal(string.Empty, bench.HidHide);
            }
        }

        [Theory]
        [InlineData(PlayStation, PlayStationPath, "Buttons: X", "LeftTrigger: 255", "RightThumbX: 32767", "RightThumbY: 0")]
        [InlineData(TwinWireless, TwinWirelessPath, "Buttons: Y", "LeftTrigger: 0", "RightThumbX: 32767", "RightThumbY: 0")]
        [InlineData(Generic, GenericPath, "Buttons: Y", "LeftTrigger: 0", "RightThumbX: 0", "RightThumbY: -32767")]
        public void MapsFaceButtonsTriggersAndRightStickByLayout(string product, string path, params string[] report)
        {
            // The raw input is the same in every case; only product and path change, so the three
            // different reports show the layout is picked from the device's identity.
            using (var bench = new ControllerBench(ControllerBench.Device(product, path, z: ControllerBench.Max, rotationX: ControllerBench.Max, buttons: "0")))
            {
                bench.WaitForPad(report);
            }
        }

        [Fact]
        public void ShapesSticksWithDeadZoneAndDiscCurve()
        {
            // X at Max and Y at 0 is a corner. On the disc each axis becomes about 32767 divided
            // by the square root of 2, which is 23170.
            using (var bench = new ControllerBench(ControllerBench.Device(Generic, GenericPath, x: ControllerBench.Max, y: 0)))
            {
                // A corner lands on the disc, not beyond it.
                bench.WaitForPad("LeftThumbX: 23170", "LeftThumbY: 23170");
                // Inside the dead zone nothing moves.
                bench.Attach(ControllerBench.Device(Generic, GenericPath, x: 36044));
                // Each Attach replaces the device line, so the plugin sees the new axis value on
                // its next read.
                bench.WaitForPad("LeftThumbX: 0", "LeftThumbY: 0");
                // Halfway through the live range gives a quarter of the throw.
                bench.Attach(ControllerBench.Device(Generic, GenericPath, x: 48332));
                // 8192 is a quarter of 32767 rounded, the full throw a stick reaches at Max.
                bench.WaitForPad("LeftThumbX: 8192", "LeftThumbY: 0");
                bench.Attach(ControllerBench.Device(Generic, GenericPath, x: ControllerBench.Max));
                bench.WaitForPad("LeftThumbX: 32767", "LeftThumbY: 0");
            }
        }

        [Fact]
        public void SetsBothDirectionsOnPointOfViewDiagonals()
        {
            using (var bench = new ControllerBench(ControllerBench.Device(Generic, GenericPath, pointOfView: 4500)))
            {
                bench.WaitForPad("Buttons: Up Right");
                // Each tuple gives a point-of-view angle and the expected buttons. Diagonals set
                // two directions, and -1 releases both.
                foreach (var step in new[] { (13500, "Buttons: Down Right"), (22500, "Buttons: Down Left"), (31500, "Buttons: Up Left"), (-1, "Buttons: ") })
                {
                    bench.Attach(ControllerBench.Device(Generic, GenericPath, pointOfView: step.Item1));
                    bench.WaitForPad(step.Item2);
                }
            }
        }

        [Fact]
        public void LatchesGuideForBackAndStartTogether()
        {
            using (var bench = new ControllerBench(ControllerBench.Device(Generic, GenericPath, buttons: "8")))
            {
                // Button 8 alone is Back.
                bench.WaitForPad("Buttons: Back");
                bench.Attach(ControllerBench.Device(Generic, GenericPath, buttons: "8 9"));
                // With buttons 8 and 9 held together the pad shows Guide alone, not Back and
                // Start.
                bench.WaitForPad("Buttons: Guide");
                bench.Attach(ControllerBench.Device(Generic, GenericPath));
                // Releasing everything clears the latch, so the button list goes empty.
                bench.WaitForPad("Buttons: ");
            }
        }

        [Fact]
        public void MirrorsTheControllerThatReplacesAnUnpluggedOne()
        {
            using (var bench = new ControllerBench(ControllerBench.Device(Generic, GenericPath, buttons: "0")))
            {
                bench.WaitForPad("Connected: True", "Buttons: Y");

                // The whole device list is replaced, so the generic pad is gone and a different
                // controller takes its place.
                bench.Attach(ControllerBench.Device(PlayStation, PlayStationPath, buttons: "0"));

                bench.WaitForPad("Connected: True", "Buttons: X");
                // The new controller is hidden under its own instance path, and the log names it
                // by product.
                Assert.Contains(@"hide HID\VID_054C&PID_05C4\7&1A2B3C&0&0000", bench.HidHide);
                Assert.Contains("Controller connected: " + PlayStation + "|", bench.Console.Text);
            }
        }
    }
}
