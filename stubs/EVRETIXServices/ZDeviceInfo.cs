// Stand-in for the EVRETIXServices client library (outside code that can't be had here):
// only the members that the managers call. See README.md.
namespace EVRETIXServices
{
    public class ZDeviceInfo
    {
        public string DeviceId { get; set; }
        public string ZapVersion { get; set; }
        public string FileSystemVersion { get; set; }
        public string KernelVersion { get; set; }
    }

    /// <summary>
    /// The device's access to the service; this stand-in knows only the device it speaks for.
    /// </summary>
    public class ZAccess
    {
        public ZAccess(ZDeviceInfo deviceInfo)
        {
            DeviceId = deviceInfo.DeviceId;
        }

        internal string DeviceId { get; private set; }
    }
}
