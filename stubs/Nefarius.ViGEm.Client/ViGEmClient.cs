// Stand-in for Nefarius.ViGEm.Client on this machine, written from ControllerAutoConfig's calls. The
// virtual Xbox 360 pad keeps its buttons, thumb axes and triggers, and writes its current report to
// vigem-pad.txt in the working directory whenever a value changes and when it connects or
// disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client
{
    /// <summary>
    /// Opens no bus: the library's client connects to the ViGEm bus driver when constructed and
    /// throws if the driver is missing, while construction here always succeeds.
    /// </summary>
    public class ViGEmClient : IDisposable
    {
        public IXbox360Controller CreateXbox360Controller()
        {
            return new Xbox360Controller();
        }

        public void Dispose()
        {
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IXbox360Controller
    {
        void Connect();
        void Disconnect();
        void SetButtonState(Xbox360Button button, bool pressed);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
    }

    internal class Xbox360Controller : IXbox360Controller
    {
        private const string ReportFile = "vigem-pad.txt";
        private readonly HashSet<Xbox360Button> pressedButtons = new HashSet<Xbox360Button>();
        private readonly Dictionary<Xbox360Axis, short> axes = new Dictionary<Xbox360Axis, short>();
        private readonly Dictionary<Xbox360Slider, byte> sliders = new Dictionary<Xbox360Slider, byte>();
        private bool connected;

        public void Connect()
        {
            connected = true;
            WriteReport();
        }

        public void Disconnect()
        {
            connected = false;
            WriteReport();
        }

        public void SetButtonState(Xbox360Button button, bool pressed)
        {
            // A report is written only when the state actually changes; the library's controller
            // submits a report on every call while auto-submit is on.
            if (pressed ? pressedButtons.Add(button) : pressedButtons.Remove(button))
            {
                WriteReport();
            }
        }

        public void SetAxisValue(Xbox360Axis axis, short value)
        {
            if (Set(axes, axis, value))
            {
                WriteReport();
            }
        }

        public void SetSliderValue(Xbox360Slider slider, byte value)
        {
            if (Set(sliders, slider, value))
            {
                WriteReport();
            }
        }

        private static bool Set<TKey, TValue>(Dictionary<TKey, TValue> values, TKey key, TValue value)
        {
            TValue current;
            if (values.TryGetValue(key, out current) && Equals(current, value))
            {
                return false;
            }

            values[key] = value;
            return true;
        }

        /// <summary>
        /// The report replaces the file whole, so a reader never sees half of it.
        /// </summary>
        private void WriteReport()
        {
            var report = new StringBuilder();
            report.AppendLine("Connected: " + connected);
            report.AppendLine("Buttons: " + string.Join(" ", pressedButtons.OrderBy(button => button)));
            foreach (Xbox360Axis axis in Enum.GetValues(typeof(Xbox360Axis)))
            {
                report.AppendLine(axis + ": " + Get(axes, axis));
            }

            foreach (Xbox360Slider slider in Enum.GetValues(typeof(Xbox360Slider)))
            {
                report.AppendLine(slider + ": " + Get(sliders, slider));
            }

            var temporaryFile = ReportFile + ".tmp";
            File.WriteAllText(temporaryFile, report.ToString());
            if (File.Exists(ReportFile))
            {
                File.Replace(temporaryFile, ReportFile, null);
            }
            else
            {
                File.Move(temporaryFile, ReportFile);
            }
        }

        private static TValue Get<TKey, TValue>(Dictionary<TKey, TValue> values, TKey key)
        {
            TValue value;
            values.TryGetValue(key, out value);
            return value;
        }
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    /// <summary>
    /// These are enums here; the library declares them as classes with static members, so
    /// enum-based code such as WriteReport's loops holds only for this stub.
    /// </summary>
    public enum Xbox360Button
    {
        Up,
        Down,
        Left,
        Right,
        Start,
        Back,
        LeftThumb,
        RightThumb,
        LeftShoulder,
        RightShoulder,
        Guide,
        A,
        B,
        X,
        Y
    }

    public enum Xbox360Axis
    {
        LeftThumbX,
        LeftThumbY,
        RightThumbX,
        RightThumbY
    }

    public enum Xbox360Slider
    {
        LeftTrigger,
        RightTrigger
    }
}
