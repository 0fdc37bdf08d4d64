using System;
using System.Net;

namespace Velnefen.Search
{
    /// <summary>
    /// Generic customized WebClient for Stand-alone search engine.
    /// </summary>
    public class HtmlWebClient : WebClient
    {
        // This is the resource we get to.
        private Uri _responseUri;
        
        /// <summary>
        /// Holds the address of the last response, which after redirects can differ from the
        /// requested one; null until a response arrives.
        /// </summary>
        public Uri ResponseUri
        {
            get { return _responseUri; }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest wr = base.GetWebRequest(address);
            // WebRequest.Timeout is in milliseconds: 10 * 60 * 1000 = 600000 ms.
            wr.Timeout = 10 * 60 * 1000; // timeout of 10 minutes
            return wr;
        }
        
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            // Captured after base call so a failed request leaves the previous value in place.
            _responseUri = response.ResponseUri;
            return response;
        }

    }
}
