/*
 * A WebClient that carries cookies across requests. Every HttpWebRequest it creates is given the
 * shared CookieContainer, and the cookies from each HTTP response are added back to it. Passing
 * one container to several instances makes them share a session.
 */
using System;
using System.Net;

namespace Lorsalia.Utilities.Generic
{
    public class WebClientEx : WebClient
    {
        public CookieContainer CookieContainer { get; set; }

        public WebClientEx(CookieContainer cookieContainer = null)
            : base()
        {
            CookieContainer = cookieContainer ?? new CookieContainer();
        }

        /// <summary>
        /// Non-HTTP requests, such as file URIs, get no container and pass through untouched.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httprequest = request as HttpWebRequest;
            if (httprequest != null)
            {
                httprequest.CookieContainer = CookieContainer;
            }
            return request;
        }

        /// <summary>
        /// Both the async and the sync response paths are overridden, so cookies are collected
        /// whichever way WebClient fetches the response.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse response = base.GetWebResponse(request, result);
            ReadCookies(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            ReadCookies(response);
            return response;
        }

        private void ReadCookies(WebResponse webResponse)
        {
            var httpResponse = webResponse as HttpWebResponse;
            if (httpResponse != null)
            {
                CookieContainer.Add(httpResponse.Cookies);
            }
        }
    }
}
