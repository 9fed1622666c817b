using System;
using System.Net;

namespace GalroRa.WinMLib.SoftwareUpdater
{
    /// <summary>
    /// A WebClient whose requests give up after the given time.
    /// </summary>
    public class WebClientTO : WebClient
    {
        private readonly int _TimeoutMs;

        public WebClientTO(int timeoutMs)
        {
            _TimeoutMs = timeoutMs;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = _TimeoutMs;
            return request;
        }
    }
}
