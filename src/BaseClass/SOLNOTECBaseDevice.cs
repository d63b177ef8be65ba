/*
 * Base of a device that a driver adds: who it is and whether it can be reached.
 */
namespace SOLNOTEC.BaseClass
{
    using System;

    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;

        public string ID { get; protected set; } = string.Empty;
        public string Name { get; protected set; } = string.Empty;
        public string Model { get; protected set; } = string.Empty;
        public string Manufacturer { get; protected set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isAvailable { get; protected set; }
    }
}
