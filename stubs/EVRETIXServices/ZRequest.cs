// Stand-in for the EVRETIXServices client library (outside code that can't be had here):
// only the members that the managers call, doing real HTTP. See README.md.
using System;
using System.IO;
using System.Net;

namespace EVRETIXServices
{
    /// <summary>
    /// A GET of one URI that sends the user agent's text.
    /// </summary>
    public class ZRequest
    {
        private readonly ZUserAgent _userAgent;

        public ZRequest(ZUserAgent userAgent, ZDeviceInfo deviceInfo, string uri)
        {
            _userAgent = userAgent;
            URI = uri;
        }

        public string URI { get; private set; }

        /// <summary>
        /// Throws WebException when the service cannot be reached or answers with an error status.
        /// </summary>
        public ZResponse GetResponse()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URI);
            request.UserAgent = _userAgent.ToString();
            return new ZResponse((HttpWebResponse)request.GetResponse());
        }
    }

    /// <summary>
    /// Asks the recovery service for the images of one device. The service's address is the
    /// environment variable EVRETIX_SERVICES_URL, by default the stand-in service on this machine.
    /// </summary>
    public class ZRequestRecovery : ZRequest
    {
        private const string DefaultServiceUrl = "http://127.0.0.1:8642/";

        public ZRequestRecovery(ZUserAgent userAgent, ZDeviceInfo deviceInfo, ZAccess access)
            : base(userAgent, deviceInfo, ServiceUrl + "recovery?deviceId=" + Uri.EscapeDataString(access.DeviceId))
        {
        }

        private static string ServiceUrl
        {
            get { return Environment.GetEnvironmentVariable("EVRETIX_SERVICES_URL") ?? DefaultServiceUrl; }
        }
    }

    public class ZResponse
    {
        private readonly HttpWebResponse _response;

        internal ZResponse(HttpWebResponse response)
        {
            _response = response;
        }

        public int GetContentLength()
        {
            return (int)_response.ContentLength;
        }

        public Stream GetResponseStream()
        {
            return _response.GetResponseStream();
        }

        /// <summary>
        /// Reads the whole body as ZCL text.
        /// </summary>
        public ZCL ZCL
        {
            get
            {
                using (StreamReader reader = new StreamReader(GetResponseStream()))
                {
                    return new ZCL(reader.ReadToEnd());
                }
            }
        }
    }
}
