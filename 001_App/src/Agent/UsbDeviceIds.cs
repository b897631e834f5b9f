// ReSharper disable UnusedType.Global

namespace Agent
{
    /// <summary>
    /// The values use the Windows hardware-id form VID_xxxx&amp;PID_xxxx, with vendor and product
    /// ids in hex. All four share vendor 0B00 and differ only in product.
    /// </summary>
    internal static class UsbDeviceIds
    {
        // ReSharper disable once IdentifierTypo
        public const string Vid0B00Pid0062 = "VID_0B00&PID_0062";
        public const string Vid0B00Pid0056 = "VID_0B00&PID_0056";
        public const string Vid0B00Pid0081 = "VID_0B00&PID_0081";
        public const string Vid0B00Pid0084 = "VID_0B00&PID_0084";
        public const string CncbDeviceId = "CNCB0";
    }
}
