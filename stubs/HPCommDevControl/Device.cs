// Stand-in for the device-control library's device: one line of the device file that
// HPCOMMDEV_DEVICES names, Class|DeviceID|DisplayName|State|Inf.
namespace HPCommDevControl
{
    public class Device
    {
        public string DeviceID { get; private set; }
        public string DisplayName { get; private set; }
        internal string Class;
        internal string State;
        internal string Inf;

        public bool IsVisible()
        {
            return State != "absent" && State != "removed";
        }

        public bool IsRunning()
        {
            return State == "running";
        }

        public bool IsDisabled()
        {
            return State == "disabled";
        }

        internal bool IsSame(Device dev)
        {
            return Class == dev.Class && DeviceID == dev.DeviceID;
        }

        // Lines that are not five fields, such as comments, are no device.
        internal static Device Parse(string Line)
        {
            string[] Fields = Line.Split('|');
            if (Fields.Length != 5)
                return null;

            return new Device
            {
                Class = Fields[0].Trim(),
                DeviceID = Fields[1].Trim(),
                DisplayName = Fields[2].Trim(),
                State = Fields[3].Trim(),
                Inf = Fields[4].Trim()
            };
        }

        public override string ToString()
        {
            return string.Join("|", Class, DeviceID, DisplayName, State, Inf);
        }
    }
}
