// Stand-in for SharpDX.DirectInput on this machine, written from ControllerAutoConfig's calls. The
// attached game controllers and their current state are read from directinput-devices.txt in the
// working directory, one line a device, its fields separated by '|':
//   product name|instance name|instance guid|interface path|X|Y|Z|RotationX|RotationY|RotationZ|point of view|pressed buttons
// The axes run from 0 to 65535, the point of view is in hundredths of a degree (-1 when centred) and
// the pressed buttons are their numbers separated by spaces. Editing the file plugs a controller in,
// moves it or unplugs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceClass
    {
        GameControl
    }

    [Flags]
    public enum DeviceEnumerationFlags
    {
        AttachedOnly = 1
    }

    [Flags]
    public enum CooperativeLevel
    {
        Exclusive = 1,
        Background = 2
    }

    public class DeviceInstance
    {
        public string ProductName { get; set; }
        public string InstanceName { get; set; }
        public Guid InstanceGuid { get; set; }
        internal string InterfacePath { get; set; }
        internal JoystickState State { get; set; }
    }

    public class DirectInput : IDisposable
    {
        private const string DeviceFile = "directinput-devices.txt";

        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags)
        {
            if (!File.Exists(DeviceFile))
            {
                return new List<DeviceInstance>();
            }

            return File.ReadAllLines(DeviceFile)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(ParseDevice)
                .ToList();
        }

        public void Dispose()
        {
        }

        private static DeviceInstance ParseDevice(string line)
        {
            var fields = line.Split('|');
            return new DeviceInstance
            {
                ProductName = fields[0],
                InstanceName = fields[1],
                InstanceGuid = Guid.Parse(fields[2]),
                InterfacePath = fields[3],
                State = new JoystickState
                {
                    X = int.Parse(fields[4]),
                    Y = int.Parse(fields[5]),
                    Z = int.Parse(fields[6]),
                    RotationX = int.Parse(fields[7]),
                    RotationY = int.Parse(fields[8]),
                    RotationZ = int.Parse(fields[9]),
                    PointOfViewControllers = new[] { int.Parse(fields[10]) },
                    Buttons = ParseButtons(fields[11])
                }
            };
        }

        private static bool[] ParseButtons(string pressed)
        {
            var buttons = new bool[128];
            foreach (var number in pressed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                buttons[int.Parse(number)] = true;
            }

            return buttons;
        }
    }

    /// <summary>
    /// One attached device, opened by its instance guid. Acquire and Poll throw SharpDXException once
    /// the device has left the file.
    /// </summary>
    public class Joystick : IDisposable
    {
        private readonly DirectInput directInput;
        private readonly Guid instanceGuid;
        private bool acquired;
        private JoystickState state = new JoystickState();

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            this.directInput = directInput;
            this.instanceGuid = instanceGuid;
            Properties = new JoystickProperties { InterfacePath = FindDevice().InterfacePath };
        }

        public JoystickProperties Properties { get; }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level)
        {
        }

        public void Acquire()
        {
            FindDevice();
            acquired = true;
        }

        public void Unacquire()
        {
            acquired = false;
        }

        public void Poll()
        {
            var device = FindDevice();
            if (!acquired)
            {
                throw Failure("The device is not acquired.");
            }

            state = device.State;
        }

        public JoystickState GetCurrentState()
        {
            return state;
        }

        public void Dispose()
        {
        }

        private DeviceInstance FindDevice()
        {
            var device = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly)
                .FirstOrDefault(candidate => candidate.InstanceGuid == instanceGuid);
            if (device == null)
            {
                throw Failure("The device is not attached.");
            }

            return device;
        }

        private static SharpDXException Failure(string description)
        {
            // The descriptor carries its own text: SharpDX's other constructors ask Windows for it.
            return new SharpDXException(new ResultDescriptor(new Result(unchecked((int)0x80004005)), "SharpDX.DirectInput", "E_FAIL", "Failure", description));
        }
    }

    public class JoystickProperties
    {
        public int BufferSize { get; set; }
        public string InterfacePath { get; internal set; }
    }

    public class JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
        public int[] PointOfViewControllers { get; set; }
        public bool[] Buttons { get; set; }
    }
}
