// Stand-in for the EVRETIXServices client library (outside code that can't be had here):
// only the members that the managers call. See README.md.
using System;
using System.Collections.Generic;

namespace EVRETIXServices
{
    /// <summary>
    /// The User-Agent header sent with every request: its parts, separated by spaces.
    /// </summary>
    public class ZUserAgent
    {
        private readonly List<ZUserAgentString> _parts = new List<ZUserAgentString>();

        public void Add(ZUserAgentString userAgentString)
        {
            _parts.Add(userAgentString);
        }

        public override string ToString()
        {
            return string.Join(" ", _parts);
        }
    }

    /// <summary>
    /// One part of the user agent, as "product/version (comment)".
    /// </summary>
    public abstract class ZUserAgentString
    {
        private readonly string _text;

        protected ZUserAgentString(string product, Version version, string comment)
        {
            _text = string.Format("{0}/{1} ({2})", product, version, comment);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public class ZDeviceOSUserAgentString : ZUserAgentString
    {
        public ZDeviceOSUserAgentString(string deviceId, Version kernelVersion)
            : base("DeviceOS", kernelVersion, deviceId)
        {
        }
    }

    public class ZDeviceZAPUserAgentString : ZUserAgentString
    {
        public ZDeviceZAPUserAgentString(Version zapVersion)
            : base("ZAP", zapVersion, "device")
        {
        }
    }

    public class ZAppUserAgentString : ZUserAgentString
    {
        public ZAppUserAgentString(string appType, Version appVersion, string brand)
            : base(appType, appVersion, brand)
        {
        }
    }
}
