using System;
using System.Net;
using System.Text;

namespace Brimeto.AuthAPI
{
    /// <summary> A WebClient for the Brimeto licensing service: each request carries the session when signed in. </summary>
    public class WebClient : System.Net.WebClient
    {
        public WebClient()
        {
            Encoding = Encoding.UTF8;
            string session = UserStatus.Status.Session;
            if (!string.IsNullOrEmpty(session))
                Headers[HttpRequestHeader.Authorization] = "Token " + session;
        }

        /// <summary> host[:port] of the service address </summary>
        public static string LicensingHost => new Uri(UserStatus.LicensingURL).Authority;
    }
}
