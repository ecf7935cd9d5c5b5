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
        private readonly List<object> _parts = new List<object>();

        public void Add(object userAgentString)
        {
            _parts.Add(userAgentString);
        }

        public override string ToString()
        {
            return string.Join(" ", _parts);
        }
    }

    public class ZDeviceOSUserAgentString
    {
        private readonly string _text;

        public ZDeviceOSUserAgentString(string deviceId, Version kernelVersion)
        {
            _text = string.Format("DeviceOS/{0} ({1})", kernelVersion, deviceId);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public class ZDeviceZAPUserAgentString
    {
        private readonly string _text;

        public ZDeviceZAPUserAgentString(Version zapVersion)
        {
            _text = "ZAP/" + zapVersion;
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public class ZAppUserAgentString
    {
        private readonly string _text;

        public ZAppUserAgentString(string appType, Version appVersion, string brand)
        {
            _text = string.Format("{0}/{1} ({2})", appType, appVersion, brand);
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
