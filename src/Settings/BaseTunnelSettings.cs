/*
 * Common settings of a tunnel: connection values fixed at construction, a URL and token that
 * UpdateTokenData can replace, and a ReuseTunnel switch that only ProcessExtraParams sets.
 * Subclasses supply Contains, which decides whether a network address and port belong to this
 * tunnel. ToString builds its text once and caches it.
 */
using System;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public abstract class BaseTunnelSettings
    {
        private readonly Guid _id;
        private bool _reuseTunnel;
        private string _str;
        public Guid TunnelId;
        public string InternalHash;

        protected BaseTunnelSettings(string url, string token, int pingInterval, int uploadIdleTimeout, bool sendContentType, string userAgentString, bool enableNetworkFilter)
        {
            // Id is a fresh GUID for each instance and is separate from the public TunnelId field,
            // which nothing here assigns.
            _id = Guid.NewGuid();
            PingInterval = pingInterval;
            UploadIdleTimeout = uploadIdleTimeout;
            SendContentType = sendContentType;
            UserAgentString = userAgentString;
            Token = token;
            Url = url;
            EnableNetworkFilter = enableNetworkFilter;
        }

        public Guid Id
        {
            get { return _id; }
        }

        public bool ReuseTunnel
        {
            get { return _reuseTunnel; }
        }

        public int PingInterval { get; private set; }
        public int UploadIdleTimeout { get; private set; }
        public bool SendContentType { get; private set; }
        public string UserAgentString { get; private set; }
        public string Url { get; private set; }
        public string Token { get; private set; }
        public bool EnableNetworkFilter { get; private set; }

        public abstract bool Contains(uint netAddress, ushort netPort);

        public void ProcessExtraParams(Dictionary<string, object> extraParams)
        {
            if (extraParams == null || extraParams.Count == 0)
                return;

            // Only a boxed bool true turns reuse on. A missing key, false, or a value of another
            // type leaves it unchanged, and nothing turns it back off.
            if (extraParams.ContainsKey("ReuseTunnel"))
            {
                var reuseTunnel = extraParams["ReuseTunnel"];
                if (reuseTunnel is bool && (bool)reuseTunnel)
                    _reuseTunnel = true;
            }
        }

        public void UpdateTokenData(string newUrl, string newToken)
        {
            // Null or empty arguments keep the current values, so either one can be refreshed on
            // its own.
            if (!string.IsNullOrEmpty(newUrl))
                Url = newUrl;
            if (!string.IsNullOrEmpty(newToken))
                Token = newToken;
        }

        public override string ToString()
        {
            // The text is built on the first call only, so values changed later by UpdateTokenData
            // or InternalHash do not appear in it.
            if (_str == null)
            {
                _str = string.Format("BTS {{URL:\"{0}\", Token:\"{1}\", EnableNetworkFilter:{2}, UserAgentString:\"{3}\", SendContentType:{4}, UploadIdleTimeout:{5}, PingInterval:{6}, IntHash :\"{7}\"}}",
                    Url, Token, EnableNetworkFilter, UserAgentString, SendContentType, UploadIdleTimeout, PingInterval, InternalHash);
            }
            return _str;
        }
    }
}
