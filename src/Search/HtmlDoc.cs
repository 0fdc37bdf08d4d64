/*
 * Fetches web resources over HttpWebRequest and turns them into strings, HtmlAgilityPack
 * documents, bitmaps, XmlDocuments or a stream reader, and adds static helpers for query strings,
 * entity decoding, prices and random passwords. GET requests are built by GetNewRequest, which
 * turns off automatic redirects, so each caller follows 301/302 itself, and response bodies go
 * through GetStreamForResponse to undo gzip or deflate. A static counter shared by all instances
 * and threads limits concurrent requests: most fetch methods wait while it is above a limit read
 * from setting.ini, raise it, and lower it in a finally block. Per instance, _cookie is filled by
 * the URL constructors and reused by the POST methods. lastUri tracks the last request address so
 * GetRelative can resolve links against it. Most failures are written to Debug output and come
 * back as an empty string, null or NoContent instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Threading;
using System.Xml;
using System.Web;
using Velnefen.IO;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using System.Diagnostics;
using System.Windows.Forms;
using System.Globalization;
using System.Collections;
using System.Security.Cryptography;


namespace Velnefen.Search
{
    /// <summary>
    /// Instances hold only the cookie container, the Expect100Continue choice and the last request
    /// address; the throttle counter and limit are static and shared across every instance.
    /// </summary>
    public class HtmlDoc
    {
        /// <summary>
        /// 20 * 60 * 1000 = 1,200,000 ms, i.e. 20 minutes; used both as the request timeout in
        /// GetNewRequest and as the read timeout passed to GetStreamForResponse.
        /// </summary>
        public const int timeout = 20 *60*1000;

        /// <summary>
        /// Guards each increment and decrement of request_cnt; the wait loops read the counter
        /// without taking this lock.
        /// </summary>
        private static object lock_request_cnt = new object();

        /// <summary>
        /// Stays null unless a URL constructor ran; Post, Post4Html and Post4Json attach it so they
        /// send the cookies gathered by that first download.
        /// </summary>
        CookieContainer _cookie = null;

        /// <summary>
        /// Sleep step of 30,000 ms (30 seconds) between checks of the throttle counter; the
        /// four-argument GetJavascript polls every 100 ms instead.
        /// </summary>
        private static int _milisec = 30 * 1000;
        /// <summary>
        /// Count of requests in flight across all instances; each throttled method adds one before
        /// its request and removes it in finally, so a thrown exception still releases its slot.
        /// </summary>
        private static int request_cnt = 0;
        /// <summary>
        /// Copied onto each POST request's ServicePoint; false unless the flag constructor set it.
        /// </summary>
        private bool _expect100Continue = false ;      

        /// <summary>
        /// Default ceiling of 64, replaced by the static constructor when the setting parses.
        /// Waiting only starts when the count is strictly greater, so with 64 a caller still
        /// proceeds while 64 are in flight.
        /// </summary>
        private static int request_cnt_max = 64;
         /// <summary>
         /// The relative path is resolved against the process's current working directory, not the
         /// assembly's folder.
         /// </summary>
         private static Ini _setting = new Ini("./setting.ini");

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so concurrent GetInner calls on different
        /// threads do not overwrite each other's result.
        /// </summary>
        [ThreadStatic]
        private static HtmlNode _inner;

        /// <summary>
        /// Runs once before the first use of HtmlDoc; if the HttpRequest/Max value does not parse
        /// as an int, request_cnt_max keeps 64.
        /// </summary>
        static HtmlDoc(){
            int cnt;
            if (Int32.TryParse(_setting["HttpRequest", "Max"], out cnt))
            {
                request_cnt_max = cnt;
            }
        }

        public HtmlDoc(){ 
        }

        /// <summary>
        /// ServicePointManager.Expect100Continue is process-wide, so this also changes the default
        /// for service points created later by any code in the process, not only this instance.
        /// </summary>
        public HtmlDoc(bool expect100ContinueFlag)
            :this()
        {
            // Expect100Contunue設定を行う
            // true:Exepct100ContinueプロパティでHTTP 1.1プロトコルを使用する
            // false:Exepct100ContinueプロパティでHTTP 1.0プロトコルを使用する
            ServicePointManager.Expect100Continue = this._expect100Continue = expect100ContinueFlag;          
        }

        /// <summary>
        /// Downloads the page as UTF-8 and drops the text; what remains is whatever cookies the
        /// exchange stored in cc, which _cookie then shares with the POST methods.
        /// </summary>
        public HtmlDoc(string url, CookieContainer cc){
            DownloadHtml(url, "UTF-8", cc);

            _cookie = cc;
        }

        /// <summary>
        /// Same as the two-argument URL constructor, but sets the Expect100Continue choice before
        /// the first download so that request already uses it.
        /// </summary>
        public HtmlDoc(string url, CookieContainer cc,bool expect100ContinueFlag)
            :this(expect100ContinueFlag)
        {
            DownloadHtml(url, "UTF-8", cc);

            _cookie = cc;
        }

        /// <summary>
        /// Returns the page text decoded with the named encoding, or an empty string when the final
        /// reply is not 200 or a WebException occurs; cc is sent with each hop and receives any
        /// Set-Cookie headers.
        /// </summary>
        public string DownloadHtml(string url, string encode, CookieContainer cc)
        {
            string result = string.Empty;

            // 1.限流服板
            try
            {
                // Throttle: blocks in 30-second steps while more than request_cnt_max requests are
                // in flight anywhere in the process.
                while (request_cnt > request_cnt_max)
                {
                    Thread.Sleep(_milisec);
                }

                // The increment is inside try so the finally decrement always pairs with it.
                lock (lock_request_cnt)
                {
                    request_cnt++;
                }

                // GetNewRequest sets lastUri, so after this call GetRelative resolves against this
                // URL, or against the last redirect target once the loop below runs.
                HttpWebRequest request = GetNewRequest(url);

                request.CookieContainer = cc;

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // The Location header is used as it stands, so a redirect target must be an
                // absolute URL here. Only GetImage resolves it against the current address. The
                // cookies go along to the target, and the target's cookies are kept.
                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    request.CookieContainer = cc;
                    response = (HttpWebResponse)request.GetResponse();
                }

                // With AllowAutoRedirect off, other 3xx codes such as 303 or 307 leave the loop
                // and fail this test, so their bodies are not read and the result stays empty.
                if ((request != null) && (response.StatusCode == HttpStatusCode.OK))
                {
                    // An unknown encoding name makes Encoding.GetEncoding throw ArgumentException,
                    // which the WebException handler does not catch; finally still lowers the
                    // counter.
                    using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding(encode)))
                    {
                        result = sr.ReadToEnd();
                    }
                }

                response.Close();

            }
            catch (WebException e)
            {
                // HttpWebRequest throws WebException for 4xx and 5xx replies, so those statuses
                // end up here and the method returns an empty string.
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a Bitmap for an image URL, or, when the URL serves an HTML page, for the first
        /// img with a src inside that page's body; null when neither yields an image or a
        /// WebException occurs.
        /// </summary>
        public Bitmap GetImage(string url)
        {
            Bitmap bmp = null;

            // The throttle wait and increment sit before try here, so the finally decrement only
            // runs for a counter that was raised.
            while (request_cnt > request_cnt_max)
            {
                System.Threading.Thread.Sleep(_milisec);
            }
            lock (lock_request_cnt)
            {
                request_cnt++;
            }

            try
            {
                // No cookie container is attached in this method, so no cookies are sent on either
                // the page or the image request.
                HttpWebRequest request = GetNewRequest(url);

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // The first reply is not redirect-followed; its own ContentType decides which
                // branch runs.
                if ((response.StatusCode == HttpStatusCode.OK) ||
                            (response.StatusCode == HttpStatusCode.MovedPermanently) ||
                            (response.StatusCode == HttpStatusCode.Found))
                {
                    // The raw response stream is used without GetStreamForResponse; if the bytes
                    // are not something GDI+ can decode, the Bitmap constructor throws
                    // ArgumentException, which reaches the caller.
                    if (response.ContentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            bmp = new Bitmap(stream);
                        }
                    }
                    else if (response.ContentType.StartsWith("text", StringComparison.OrdinalIgnoreCase))
                    {
                        // Writes the wrapper page's URL to the console before parsing it.
                        Console.WriteLine(url);
                        HtmlDocument _htmlDocument = new HtmlDocument();
                        using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding("UTF-8")))
                        {
                            _htmlDocument.LoadHtml(sr.ReadToEnd());
                            // Looks for the first body inside the first html element; ?. below
                            // leaves _image null when the page has no body, so the method returns
                            // null.
                            HtmlNode _bodyDocument = _htmlDocument.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                            HtmlNode _image = _bodyDocument?.SelectSingleNode(".//img[@src]");
                            if (_image != null)
                            {
                                Uri _uri = new Uri(url);
                                // The src is resolved against the page URL: a src of img/x.png on
                                // a page at path /a/page.html becomes /a/img/x.png on the same
                                // host, while an absolute src is used unchanged.
                                string _absoluteUri = new Uri(_uri, _image.Attributes["src"].Value).AbsoluteUri;

                                request = GetNewRequest(_absoluteUri);
                                // Sends the wrapper page as Referer for the image request.
                                request.Referer = url;
                                response = (HttpWebResponse)request.GetResponse();
                                
                                // Each Location is resolved against the first image URL
                                // (_absoluteUri), not against the previous hop, so relative
                                // Locations work here.
                                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                                {
                                    response.Close();
                                    _uri = new Uri(_absoluteUri);
                                    request = GetNewRequest(new Uri(_uri, response.Headers["Location"]).AbsoluteUri);
                                    if (request == null)
                                    {
                                        break;
                                    }

                                    response = (HttpWebResponse)request.GetResponse();
                                }

                                if (request != null)
                                {
                                    // The content type must start with image for a Bitmap to be
                                    // built; any other final reply leaves bmp null.
                                    if (((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.MovedPermanently) || (response.StatusCode == HttpStatusCode.Found)) &&
                                            (response.ContentType.StartsWith("image", StringComparison.OrdinalIgnoreCase) == true))
                                    {
                                        using (Stream stream = response.GetResponseStream())
                                        {
                                            bmp = new Bitmap(stream);
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                    }
                }
                // The last answer is closed, whatever its type.
                response.Close();
            }
            catch (WebException e)
            {
                // Writes the exception text with the URL as the Debug category.
                Debug.WriteLine(e.ToString(), url);
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }
            return bmp;
        }

        /// <summary>
        /// Like the cookie overload, but returns the final HTTP status and passes the page through
        /// the out parameter; html is always assigned, empty on any failure.
        /// </summary>
        public HttpStatusCode DownloadHtml(string url, string encode, out string html, string referer = "")
        {
              // NoContent is what callers see when no response arrives or GetResponse throws, e.g.
              // a 404 raises WebException, so the status is never read and NoContent is returned.
              HttpStatusCode statusCode = HttpStatusCode.NoContent;
              html = string.Empty;

            
              try
            {
                while (request_cnt > request_cnt_max)
                {
                    Thread.Sleep(_milisec);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }
                

                HttpWebRequest request = GetNewRequest(url);
                // An empty referer (the default) is still assigned to the Referer property.
                request.Referer = referer;

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Redirect hops carry no Referer and no cookies; only the first request has the
                // referer set.
                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }

                // Taken after the redirect loop, so it reports the last hop; a final 303 is
                // returned as SeeOther with html left empty.
                statusCode = response.StatusCode;

                if ((request != null) && (response.StatusCode == HttpStatusCode.OK))
                {
                    using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding(encode)))
                    {
                        html = sr.ReadToEnd();
                    }
                }

                response.Close();

            }
            catch (System.Net.Sockets.SocketException e)
            {
                // SocketException is listed for failures raised outside a WebException; both
                // handlers only log.
                Debug.WriteLine(url, e.ToString());
            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Returns an open reader over the body of a final 200 reply, or null otherwise; the caller
        /// owns the reader and must dispose it, which also closes the underlying response stream.
        /// </summary>
        public StreamReader Download(string url, string encode)
        {
            StreamReader result = null;

            // 1.限流服板
            try
            {
                while (request_cnt > request_cnt_max)
                {
                    Thread.Sleep(_milisec);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }

                HttpWebRequest request = GetNewRequest(url);

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }

                if ((request != null) && (response.StatusCode == HttpStatusCode.OK))
                {
                     // The response is left open on this path because the reader still reads from
                     // it; the throttle counter is lowered in finally before the caller reads, so
                     // reading is not counted.
                     result =  new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding(encode));
                    
                }
                else
                {
                    // Non-200 replies are closed here since no reader will own them.
                    response.Close();
                }
            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches a script body decoded with the given encoding; unlike the other fetch methods it
        /// neither waits on nor changes the throttle counter.
        /// </summary>
        public string GetJavascript(string url, string encoding)
        {
            string result = string.Empty;

            try
            {

                HttpWebRequest request = GetNewRequest(url);

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }

                if (request != null)
                {
                    // The content type must start with text/javascript (case-insensitive); a
                    // script served under another type yields an empty string.
                    if (((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.MovedPermanently) || (response.StatusCode == HttpStatusCode.Found)) &&
                            (response.ContentType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase) == true))
                    {
                        using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding(encoding)))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }
                response.Close();

            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }

            return result;
        }


        /// <summary>
        /// Sends a GET with optional Accept, Referer and extra headers, follows no redirects, and
        /// returns the body as UTF-8 text for script or JSON replies, otherwise an empty string.
        /// </summary>
        public string GetJavascript(string url, string accept, string referer, List<string> headers)
        {
            string result = string.Empty;

            // 1.限流服板
            try
            {
                // Polls every 100 ms rather than every 30 seconds, so this method resumes sooner
                // once a slot frees.
                while (request_cnt > request_cnt_max)
                {
                    Thread.Sleep(100);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }

                HttpWebRequest request = GetNewRequest(url);

                // header設定
                if (accept != null)
                {
                    // Replaces the Accept value set by GetNewRequest; a null accept keeps it.
                    request.Accept = accept;
                }
                if (referer != null)
                {
                    request.Referer = referer;
                }
                if ((headers != null) && headers.Count > 0)
                {
                    foreach (string header in headers)
                    {
                        // Each entry is parsed by WebHeaderCollection.Add(string) as a "Name:
                        // value" line; entries for headers such as Accept or Referer throw
                        // ArgumentException, which the WebException handler does not catch.
                        request.Headers.Add(header);
                    }
                }

                // 開啟此連線的回應。
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (request != null)
                {
                    // The conditions group as (status and text/javascript) or application/json, so
                    // a JSON content type is read whatever the status of the reply.
                    if ((((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.MovedPermanently) || (response.StatusCode == HttpStatusCode.Found)) &&
                            (response.ContentType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase) == true)) ||
                            (response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true))
                    {
                        // Always decoded as UTF-8; the method takes no encoding argument.
                        using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding("UTF-8")))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }
                response.Close();

            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches an XML document with the named encoding, retrying while the server answers 503;
        /// returns null when no text/xml reply is obtained or any exception is thrown.
        /// </summary>
        public XmlDocument GetXml(string url, string encoding)
        {
            XmlDocument _xdoc = null;
            HttpWebResponse response = null;

            HttpStatusCode _statusCode = HttpStatusCode.OK;

            // Attempt counter: each 503 sleeps one second and increments it, and the loop stops
            // once it passes 100, so there are at most 100 attempts, each followed by its
            // one-second sleep.
            int cnt = 1;

            // 1.限流服板
            try
            {
                while (request_cnt > request_cnt_max)
                {
                    Thread.Sleep(_milisec);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }
                // Only a 503 keeps the loop going; a success or any other error status breaks out
                // on the first pass.
                do
                {
                    try
                    {
                        _statusCode = HttpStatusCode.OK;

                        // HTTPメソッドをGETにして、リクエスト
                        HttpWebRequest request = GetNewRequest(url);
                        request.Method = "GET";
                        // max-age=0 asks intermediate caches to revalidate instead of serving a
                        // stored copy.
                        request.Headers.Add("Cache-Control", "max-age=0");
                        // 開啟此連線的回應。
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException e)
                    {
                        // Records the error status so the test below can tell 503 from other
                        // failures; response stays null on this path. A failure with no response,
                        // such as a timeout, leaves e.Response null, and the exception from this
                        // line is handled by the outer catch.
                        _statusCode = ((HttpWebResponse)e.Response).StatusCode;
                        e.Response.Close();

                    }
                    if (_statusCode != HttpStatusCode.ServiceUnavailable)
                    {
                        break;
                    }
                    // One-second pause before retrying a 503.
                    Thread.Sleep(1000);
                    if (response != null) response.Close();

                    cnt++;
                    if (cnt > 100)
                    {
                        break;
                    }
                } while (true);

                // The content type must start with text/xml; a reply typed application/xml is not
                // parsed and null is returned.
                if ((response != null) &&
                        ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.MovedPermanently) || (response.StatusCode == HttpStatusCode.Found)) &&
                                (response.ContentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase) == true))
                {

                    using (StreamReader sr = new StreamReader(GetStreamForResponse(response, timeout), Encoding.GetEncoding(encoding)))
                    {
                        string text = sr.ReadToEnd();

                        _xdoc = new XmlDocument();
                        _xdoc.LoadXml(text);
                    }
                }
            }
            catch (WebException e)
            {
                // A NullReferenceException here is not caught by the sibling handler below and
                // reaches the caller, but the finally still lowers the counter.
                Debug.WriteLine("Status Code : {0}", ((HttpWebResponse)e.Response).StatusCode);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return _xdoc;
        }

        /// <summary>
        /// 解压Response
        /// </summary>
        /// <param name="webResponse"></param>
        /// <returns></returns>
        public Stream GetStreamForResponse(HttpWebResponse webResponse, int readTimeOut)
        {
            Stream stream;
            // Picks the stream by the Content-Encoding header, compared in upper case so gzip and
            // GZIP both match; an absent header gives an empty string and falls to default.
            switch (webResponse.ContentEncoding.ToUpperInvariant())
            {
                case "GZIP":
                    stream = new GZipStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;

                case "DEFLATE":
                    stream = new DeflateStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;

                // Only the raw stream gets ReadTimeout; the compression wrappers are returned as
                // built.
                default:
                    stream = webResponse.GetResponseStream();
                    stream.ReadTimeout = readTimeOut;
                    break;

            }
            return stream;

        }

        /// <summary>
        /// 获得一个网页的HtmlDocument对象。
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public HtmlDocument GetAutoEncodingOff(string url, string encoding, string referer = "")
        {
            HtmlDocument htmlDocument = null;

            try
            {
                string _html ;
                
                // The returned status is ignored; on failure _html is empty and an empty document
                // is returned.
                DownloadHtml(url, encoding, out _html, referer);

                htmlDocument = new HtmlDocument();
                // Tabs and CRLF pairs are removed before parsing; a lone LF is kept.
                _html = _html.Replace("\t", "");
                _html = _html.Replace("\r\n", "");
                htmlDocument.LoadHtml(_html);
                
            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));

            }

            return htmlDocument;
        }

        /// <summary>
        /// 获得一个网页的HtmlDocument对象。
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public HtmlDocument Get(ref string url, string encoding)
        {
            HtmlDocument htmlDocument = null;

            try
            {
                string _html;
                // First pass decodes with the caller's encoding so the page's own charset
                // declaration can be read.
                DownloadHtml(url, encoding, out _html, "");

                htmlDocument = new HtmlDocument();

                _html = _html.Replace("\t", "");
                _html = _html.Replace("\r\n", "");

                // 获得该网页的编码格式并以给定的格式重新读取。
                Encoding charSet = htmlDocument.DetectEncodingHtml(_html);
                // Encoding equality compares the encodings, so UTF-8 requested and UTF-8 declared
                // is one fetch; a page declaring Shift_JIS when UTF-8 was asked is fetched a
                // second time.
                if ((charSet != null) && (Encoding.GetEncoding(encoding) != charSet))
                {
                    // charSet.WebName gives the IANA name, which Encoding.GetEncoding accepts for
                    // the second download.
                    DownloadHtml(url, charSet.WebName, out _html, "");

                    htmlDocument = new HtmlDocument();

                    _html = _html.Replace("\t", "");
                    _html = _html.Replace("\r\n", "");
                }

                htmlDocument.LoadHtml(_html);
                
            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", url, e.ToString()));
            }

            return htmlDocument;
        }

        /// <summary>
        /// Resolves url against lastUri and fetches it as UTF-8; lastUri starts null, so this needs
        /// an earlier request on the same instance or the Uri constructor throws.
        /// </summary>
        public HtmlDocument GetRelative(string url)
        {
            // Relative input such as ../b.html is resolved against the last address; an absolute
            // url ignores lastUri.
            Uri _uri = new Uri(lastUri, url);
            url = _uri.AbsoluteUri;
            return this.Get(ref url, "UTF-8");
        }

        /// <summary>
        /// Written by GetNewRequest for every request it creates, including redirect hops, and by
        /// Post and Post4Html in finally; so it holds the most recent address from any thread using
        /// this instance.
        /// </summary>
        Uri lastUri = null;

        /// <summary>
        /// Builds a GET request with fixed browser-like headers, a 20-minute timeout, keep-alive
        /// and automatic redirects off; returns null only when WebRequest.Create throws.
        /// </summary>
        private HttpWebRequest GetNewRequest(string targetUrl){

            HttpWebRequest request = null;

            // Sits outside try, so a relative, malformed or null address (e.g. a missing Location
            // header) throws to the caller instead of yielding null.
            Uri uri = new Uri(targetUrl);

            try{
                // Throws for a scheme with no registered handler; the empty catch turns that into
                // the null return callers test in their redirect loops.
                request = (HttpWebRequest)WebRequest.Create(uri);

                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                request.Headers.Add("Accept-Language", "ja,zh-CN;q=0.8,zh;q=0.6");
                request.Headers.Add("Accept-Charset",  "Shift_JIS,utf-8;q=0.7,*;q=0.3");
                // gzip and deflate replies offered here are decoded by GetStreamForResponse.
                request.Headers.Add("Accept-Encoding", "gzip,deflate,sdch");


                // Timeout in milliseconds.
                request.Timeout = timeout;
                request.KeepAlive = true;
                // With redirects off, 301 and 302 come back as ordinary responses so the callers
                // can follow them and keep cookies and lastUri in step.
                request.AllowAutoRedirect = false;

            }catch{
            }
            finally
            {
                // Set in finally so lastUri follows every request that was created, even if a
                // later property assignment threw.
                if (request != null)
                {
                    lastUri = request.RequestUri;
                }
            }

            return request;
        }

        /// <summary>
        /// Shorthand for Get(ref url, "UTF-8"), including its second download when the page
        /// declares another charset.
        /// </summary>
        public HtmlDocument Get(string url)
        {
            return Get(ref url, "UTF-8");
        }

        /// <summary>
        /// Posts article through Post and parses the reply into a document after removing tabs and
        /// CRLF pairs; null only when a WebException escapes.
        /// </summary>
        public HtmlDocument Get(string post, string referer, string article, string encoding = "UTF-8", bool XMLHttpRequest = true)
        {
            HtmlDocument htmlDocument = null;

            try
            {
                // No reply reads as an empty page, as in Get(url).
                string _html = Post(post, referer, article, encoding, XMLHttpRequest) ?? string.Empty;

                htmlDocument = new HtmlDocument();

                _html = _html.Replace("\t", "");
                _html = _html.Replace("\r\n", "");

                htmlDocument.LoadHtml(_html);
            }
            catch (WebException e)
            {
                Debug.WriteLine(string.Format("[{0}]\n{1}", post, e.ToString()));
            }

            return htmlDocument;
        }

        
        /// <summary>
        /// Posts article as a form and returns the reply text when its content type starts with
        /// application/json, null otherwise; redirects are not followed.
        /// </summary>
        public string Post4Json(string url, string article , string encoding)
        {
            string result = null ;
            
            try
            {
                // Wait, increment and request setup all sit inside try, with the decrement in
                // finally.
                while (request_cnt > request_cnt_max)
                {
                    System.Threading.Thread.Sleep(_milisec);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }

                // Create a new request to the above URL. 
                HttpWebRequest request = GetNewRequest(url);

                // Replaces the HTML-oriented Accept set by GetNewRequest; X-Requested-With marks
                // the call as a script request to servers that check it.
                request.Accept = "application/json, text/javascript, */*";
                request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                // Null when no URL constructor ran, in which case no cookies are sent or stored.
                request.CookieContainer = _cookie;

                // Expect100Continue設定を行う
                request.ServicePoint.Expect100Continue = this._expect100Continue;

                byte[] SendBytes = null;
                using (Stream myStream = new MemoryStream(Encoding.GetEncoding("UTF-8").GetBytes(article)))
                {
                    using (System.IO.BinaryReader r = new System.IO.BinaryReader(myStream, Encoding.GetEncoding(encoding)))
                    {
                        // ReadBytes copies the MemoryStream's bytes unchanged, so the body is the
                        // UTF-8 encoding of article; the reader's encoding applies only to
                        // character reads.
                        SendBytes = r.ReadBytes((int)r.BaseStream.Length);
                    }
                }

                // POST时必须提交的参数值的长度，需要转换字节数组的长度
                request.ContentLength = SendBytes.Length;
                //把POST参数带入请求
                using (Stream stream = request.GetRequestStream())
                    stream.Write(SendBytes, 0, SendBytes.Length);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // This StartsWith overload is case-sensitive and culture-sensitive, so only a
                // lower-case application/json type is read.
                if (response.ContentType.StartsWith("application/json"))
                {
                    Stream _stream = GetStreamForResponse(response, request.Timeout);
                    // Decodes the reply with the encoding argument, which is independent of the
                    // UTF-8 body sent.
                    StreamReader reader = new StreamReader(_stream, Encoding.GetEncoding(encoding));
                    result = reader.ReadToEnd();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(url);
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            return result;
        }


        /// <summary>
        /// Posts article with a browser-like header set and returns the reply parsed as a document;
        /// the document is built from whatever text was read, and nothing is read unless the final
        /// content type starts with text/html.
        /// </summary>
        public HtmlDocument Post4Html( string url,string referer,string article , string encoding = "UTF-8")
        {
            string result = null;
            HttpWebRequest request = null;

            try
            {
                while (request_cnt > request_cnt_max)
                {
                    System.Threading.Thread.Sleep(_milisec);
                }

                lock (lock_request_cnt)
                {
                    request_cnt++;
                }

                // Create a new request to the above URL. 
                request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = true;

                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";

                request.Headers.Add("Origin", "http://" + request.Host);
                request.Headers.Add("Cache-Control", "max-age=0");

                request.Referer = referer;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("Accept-Encoding", "gzip,deflate,sdch");
                request.Headers.Add("Accept-Language", "ja,zh-CN;q=0.8,zh;q=0.6");
                
                request.Method = "POST";

                // Timeout in milliseconds.
                request.Timeout = 10*60*1000;

                // With no container the request goes without cookies; redirect hops below assign
                // _cookie even when it is null.
                if (_cookie != null)
                {
                    request.CookieContainer = _cookie;
                }

                byte[] SendBytes = null;
                // The body is encoded as UTF-8 whatever the encoding parameter says; encoding is
                // used only to decode the reply.
                using (Stream myStream = new MemoryStream(Encoding.GetEncoding("UTF-8").GetBytes(article)))
                {
                    using (System.IO.BinaryReader r = new System.IO.BinaryReader(myStream, Encoding.GetEncoding("UTF-8")))
                    {
                        SendBytes = r.ReadBytes((int)r.BaseStream.Length);
                    }
                }

                // POST时必须提交的参数值的长度，需要转换字节数组的长度
                request.ContentLength = SendBytes.Length;
                //把POST参数带入请求
                using (Stream stream = request.GetRequestStream())
                    stream.Write(SendBytes, 0, SendBytes.Length);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Each hop is a fresh GET from GetNewRequest, so the form data is not sent again
                // after a redirect.
                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    request.CookieContainer = _cookie;
                    response = (HttpWebResponse)request.GetResponse();
                }

                if (response.ContentType.StartsWith("text/html"))
                {
                    Stream _stream = GetStreamForResponse(response, request.Timeout);
                    StreamReader reader = new StreamReader(_stream, Encoding.GetEncoding(encoding));
                    result = reader.ReadToEnd();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                // Records the last request's address, after redirects, so GetRelative can resolve
                // links found in the returned page.
                if (request != null)
                {
                    lastUri = request.RequestUri;
                }
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            // 带表单数据的POST请求已经发送，在这里读出所返回的内容

            HtmlDocument htmlDocument = new HtmlDocument();
            // result is null when the reply was not text/html or an exception was caught, and that
            // null is passed to LoadHtml as is.
            htmlDocument.LoadHtml(result);
            return htmlDocument;
        }


        /// <summary>
        /// HTTP POST方式 URL - 网页URL;
        /// article - POST的数据
        /// </summary>
        public string Post( string url, string referer, string article, string encoding = "UTF-8", bool XMLHttpRequest=true)
        {
            // Returns the reply text when the final content type starts with text/html, otherwise
            // null; article must already be form-encoded, since it is sent as bytes without any
            // escaping.
            string result = null;

            HttpWebRequest request = null;

            // The throttle wait and increment are outside try, so the finally below only releases
            // a slot this call took.
            while (request_cnt > request_cnt_max)
            {
                System.Threading.Thread.Sleep(_milisec);
            }

            lock (lock_request_cnt)
            {
                request_cnt++;
            }
            try
            {
                // Create a new request to the above URL. 
                request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = true;
                request.Accept = "text/html, */*";

                // 設定索引標頭
                if (XMLHttpRequest)
                {
                    request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                }
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31"; 
                request.Referer = referer;
                // This sets the flag on the host's ServicePoint, which other requests to the same
                // host share.
                request.ServicePoint.Expect100Continue = this._expect100Continue;

                // The charset goes into Content-Type, e.g. application/x-www-form-urlencoded;
                // charset=UTF-8 for the default.
                request.ContentType = "application/x-www-form-urlencoded; charset=" + encoding;
                request.Headers.Add("Accept-Encoding", "gzip,deflate,sdch");
                request.Headers.Add("Accept-Charset", "Shift_JIS,utf-8");
                
                request.Method = "POST";

                // Timeout in milliseconds.
                request.Timeout = 10 * 60 * 1000;

                if (_cookie != null)
                {
                    request.CookieContainer = _cookie;
                }

                byte[] SendBytes = null;
                // Here the body bytes follow the encoding argument, e.g. Shift_JIS, matching the
                // charset announced above.
                using (Stream myStream = new MemoryStream(Encoding.GetEncoding(encoding).GetBytes(article)))
                {
                    using (System.IO.BinaryReader r = new System.IO.BinaryReader(myStream, Encoding.GetEncoding(encoding)))
                    {
                        SendBytes = r.ReadBytes((int)r.BaseStream.Length);
                    }
                }

                // POST时必须提交的参数值的长度，需要转换字节数组的长度
                request.ContentLength = SendBytes.Length;
                //把POST参数带入请求
                using (Stream stream = request.GetRequestStream())
                    stream.Write(SendBytes, 0, SendBytes.Length);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                while ((response.StatusCode == HttpStatusCode.Found) || (response.StatusCode == HttpStatusCode.MovedPermanently))
                {
                    response.Close();
                    // Redirect hops are GETs built by GetNewRequest; the form is not re-posted and
                    // the Referer and X-Requested-With headers are not repeated.
                    request = GetNewRequest(response.Headers["Location"]);
                    if (request == null)
                    {
                        break;
                    }
                    request.CookieContainer = _cookie;
                    response = (HttpWebResponse)request.GetResponse();
                }

                // Case-sensitive match; a reply typed Text/HTML or application/json leaves result
                // null.
                if (response.ContentType.StartsWith("text/html"))
                {
                    Stream _stream = GetStreamForResponse(response, request.Timeout);
                    StreamReader reader = new StreamReader(_stream, Encoding.GetEncoding(encoding));
                    result = reader.ReadToEnd();
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                // Updated even when an exception was caught, as long as a request object exists.
                if (request != null)
                {
                    lastUri = request.RequestUri;
                }
                lock (lock_request_cnt)
                {
                    request_cnt--;
                }
            }

            // 带表单数据的POST请求已经发送，在这里读出所返回的内容
            return result;

        }

        /// <summary>
        /// Parses a query string such as a=1&amp;b=x%20y into a dictionary of UTF-8 URL-decoded
        /// keys and values; it does not strip a leading ?, so ?a=1 gives the key ?a.
        /// </summary>
        public static IDictionary<string, string> CreateDictionary(string queryString)
        {
            Dictionary<string, string> _result = new Dictionary<string, string>();
            // Example a=1&b&=x&a=2 splits into four pieces and yields {a: 2, b: empty}: the later
            // a overwrites the earlier one and =x is dropped for its empty key.
            string[] pairs = queryString.Split('&');
            for (int _i = 0; _i < pairs.Length; _i++)
            {
                // Empty pieces from && or a trailing & are skipped.
                if (pairs[_i].Length < 1)
                {
                    continue;
                }

                // Splits on the first = only, so c=1=2 gives key c and value 1=2.
                string[] keyValue = pairs[_i].Split(new char[] { '=' }, 2);
                for (int _j = 0; _j < keyValue.Length; _j++)
                {
                    // HttpUtility.UrlDecode also turns + into a space.
                    keyValue[_j] = HttpUtility.UrlDecode(keyValue[_j], Encoding.UTF8);
                }

                switch (keyValue.Length)
                {
                    case 1:
                        if (pairs[_i].Length >= 1)
                        {
                            if (pairs[_i].ToCharArray()[0] == '=')
                            {
                                _result[""] = keyValue[0];
                            }
                            else
                            {
                                // A piece with no = becomes a key with an empty value.
                                _result[keyValue[0]] = "";
                            }
                        }
                        break;
                    case 2:
                        // Pairs whose key decodes to empty are ignored.
                        if (!String.IsNullOrEmpty(keyValue[0]))
                        {
                            _result[keyValue[0]] = keyValue[1];
                        }
                        break;
                }
            }
            return _result;
        }
        /// <summary>
        /// Returns the first node matched by the XPath inner whose attribute prop, trimmed, equals
        /// value; an empty prop takes the first match. The result is also kept in the static
        /// _inner, one for each thread.
        /// </summary>
        public static HtmlNode GetInner(HtmlNode parent, string inner, string prop, string value)
        {
            HtmlNode node = null;
            // Cleared first so a call that finds nothing also leaves the thread's stored result
            // null.
            _inner = null;
            // SelectNodes returns null when inner matches nothing, so callers must pass an XPath
            // that matches at least one node.
            int _count = parent.SelectNodes(inner).Count;
            for (int _j = 0; _j < _count; _j++)
            {
                // The XPath is evaluated again on each pass and indexed by _j, so the cost grows
                // with the square of the match count.
                node = parent.SelectNodes(inner)[_j];

                if (prop == string.Empty)
                {
                    _inner = node;
                    break;
                }
                // Matching is ordinal and case-sensitive on the trimmed attribute value; nodes
                // without the attribute are skipped.
                if (node.Attributes.Contains(prop) && (node.Attributes[prop].Value.Trim() == value))
                {
                    _inner = node;
                    break;
                }
            }

            return _inner;
        }

        /// <summary>
        /// Decodes HTML entities, then replaces a fixed set of entity names again so text that was
        /// encoded twice also comes out plain.
        /// </summary>
        public static String Decode(String html)
        {
            html = HttpUtility.HtmlDecode(html);
            // Runs on the already-decoded text: &amp;lt;b&amp;gt; becomes &lt;b&gt; after
            // HtmlDecode and <b> after these replacements; &nbsp; left over becomes an ordinary
            // space.
            return html.Replace("&quot;", "\"").Replace("&rdquo", "\"").Replace("&ldquo", "\"").
                Replace("&amp;", "&").Replace("&gt;", ">").Replace("&lt;", "<").
                Replace("&nbsp;", " ").Replace("&copy;", "©").Replace("&apos;", "'");
        }


        /// <summary>
        /// Strips currency symbols and codes from a price string and normalises its separators so
        /// the result uses . as the decimal mark and no thousands separators.
        /// </summary>
        public static string ScrapeValue(string str)
        {

            CultureInfo ci = CultureInfo.CurrentCulture;

            // 消去通貨記號
            string _str = str.Replace("￥", "")
                            .Replace("￡", "").Replace("£", "")
                            .Replace("＄", "").Replace("$", "")
                            .Replace("€", "")
                            .Replace("EUR", "").Replace("CDN", "").Trim();
            // Tests the original string, not the stripped one; yen, pound or dollar (half- or
            // full-width) marks comma as the thousands separator, so ￥1,280 gives 1280 and CDN$
            // 1,234.56 gives 1234.56.
            if (str.Contains("￥") || str.Contains("$") || str.Contains("＄") ||
                    str.Contains("￡") || str.Contains("£"))
            {
                // Only commas are removed; a period stays as the decimal mark.
                return _str.Replace(",", "");
            }
            else
            {
                // 100.000,0
                return _str.Replace(".", "").Replace(",", ".");
            }

        }

        /// <summary>
        /// 価格をフォマットする
        /// </summary>
        /// <param name="value"></param>
        /// <param name="area"></param>
        /// <returns></returns>
        public static string FormatPrice(string value, string area)
        {
            string _return = string.Empty;

            // Checks run in this order and the first substring hit wins, so an area containing jp
            // gets ￥ even if it also contains com; anything matching none of them gets €.
            if (area.Contains("jp"))
            {
                _return = "￥";
            }
            else if (area.Contains("com"))
            {
                _return = "＄";
            }
            else if (area.Contains("uk"))
            {
                _return = "￡";
            }
            else if (area.Contains("ca"))
            {
                _return = "CDN＄";
            }
            else
            {
                _return = "€";
            }

            // double.Parse uses the current culture, and #,0.## adds group separators and at most
            // two decimals: 1234.567 under a culture with . as decimal mark gives 1,234.57, so a
            // value from ScrapeValue needs such a culture to parse.
            return string.Format("{0} {1}", _return, double.Parse(value).ToString("#,0.##"));
        }

        /// <summary>
        /// 62 characters: ten digits plus lower- and upper-case letters.
        /// </summary>
        static readonly string passwordChars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Builds a random string of length characters drawn uniformly from passwordChars; 0 gives
        /// an empty string, and a negative length makes the StringBuilder constructor throw.
        /// </summary>
        public static string GenerateSecretPass(int length)
        {
            StringBuilder builder = new StringBuilder(length);
            // 256 % 62 = 8, so limit = 248 = 4 × 62; rejecting bytes 248 to 255 leaves each
            // character exactly four byte values, giving every character equal odds.
            int limit = 256 - (256 % passwordChars.Length);
            byte[] buffer = new byte[1];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                while (builder.Length < length)
                {
                    random.GetBytes(buffer);
                    // About 8 bytes in 256 are drawn again, so the loop may take a few more than
                    // length iterations.
                    if (buffer[0] >= limit)
                    {
                        continue;
                    }
                    // Any accepted byte 0 to 247 maps onto index 0 to 61.
                    int nextIndex = buffer[0] % passwordChars.Length;
                    char nextChar = passwordChars[nextIndex];
                    builder.Append(nextChar);
                }
            }

            return builder.ToString();
        }

    }

}
