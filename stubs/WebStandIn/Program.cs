// Stand-in for the shops' web sites and Google's translator, which no machine here reaches.
// An HTTP proxy on this machine: the library's requests come to it with their absolute address
// (point http_proxy or WebRequest.DefaultWebProxy at http://127.0.0.1:PORT/), and it answers
// each from the pages folder it was started on, as its index file names them:
//
//   METHOD URL [BODY] TYPE FILE [gzip] [cookie=NAME=VALUE]
//
// a line a page, fields split by white space; BODY only for POST, read in the charset its
// content type names; TYPE is the content type sent, or 302 to redirect to the address given as
// FILE; gzip sends the file gzip-encoded; cookie= sets that cookie on the site. Lines
// starting with # are comments. What no line names gets 404. The translator's two addresses get
// an answer computed from the request: translate_a/t echoes its text, translate_f puts the
// uploaded file's text in a <pre>, in the charset of the form's "ie" field.
//
//   mono WebStandIn.exe <pages-folder> [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace WebStandIn
{
    public static class Program
    {
        private class Page
        {
            public string Method, Url, Body, Type, File, Cookie;
            public bool Gzip;
        }

        private static readonly List<Page> pages = new List<Page>();
        private static string folder;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono WebStandIn.exe <pages-folder> [port]");
                return 2;
            }
            folder = args[0];
            int port = args.Length > 1 ? int.Parse(args[1]) : 8888;
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "index")))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4 || f[0].StartsWith("#"))
                    continue;
                int i = f[0] == "POST" ? 3 : 2;
                pages.Add(new Page
                {
                    Method = f[0], Url = Normal(f[1]), Body = i == 3 ? f[2] : null,
                    Type = f[i], File = f[i + 1], Gzip = f.Length > i + 2 && f[i + 2] == "gzip",
                    Cookie = f.Skip(i + 2).Where(x => x.StartsWith("cookie=")).Select(x => x.Substring(7) + "; path=/").FirstOrDefault()
                });
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://+:{0}/", port));
            listener.Start();
            Console.WriteLine("WebStandIn: {0} pages on port {1}", pages.Count, port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// An address with its escapes undone, so that an index line and a request match however
        /// either was escaped.
        /// </summary>
        private static string Normal(string url)
        {
            return Uri.UnescapeDataString(url.Replace("+", "%20"));
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string url = request.RawUrl.StartsWith("/") ? request.Url.AbsoluteUri : request.RawUrl;
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            Uri uri = new Uri(url);
            Console.WriteLine("{0} {1}", request.HttpMethod, url);

            if (uri.Host == "translate.google.co.jp" && uri.AbsolutePath == "/translate_a/t")
            {
                var query = HttpUtility.ParseQueryString(uri.Query);
                string text = query["text"].Replace("\\", "\\\\").Replace("\"", "\\\"");
                Send(context, "text/javascript; charset=UTF-8", Encoding.UTF8.GetBytes(
                    string.Format("[[[\"{0}\",\"{0}\",\"\",\"\"]],,\"{1}\",,]", text, query["sl"])), false);
                return;
            }
            if (uri.Host == "translate.googleusercontent.com" && uri.AbsolutePath == "/translate_f")
            {
                // A character a byte, so that places in the text are places in the body; the file
                // is read, and the answer written, in the charset the "ie" field names.
                string form = Encoding.GetEncoding(28591).GetString(body);
                int ie = form.IndexOf("\r\n\r\n", form.IndexOf("name=\"ie\"")) + 4;
                Encoding charset = Encoding.GetEncoding(form.Substring(ie, form.IndexOf("\r\n", ie) - ie));
                int start = form.IndexOf("\r\n\r\n", form.IndexOf("filename=")) + 4;
                int end = form.LastIndexOf("\r\n--");
                Send(context, "text/html; charset=" + charset.WebName, charset.GetBytes(
                    "<html><body><pre>" + HttpUtility.HtmlEncode(charset.GetString(body, start, end - start)) + "</pre></body></html>"), false);
                return;
            }

            string type = request.ContentType ?? "";
            int named = type.IndexOf("charset=");
            string sent = Normal((named < 0 ? Encoding.UTF8 : Encoding.GetEncoding(type.Substring(named + 8))).GetString(body));
            Page page = pages.FirstOrDefault(p => p.Method == request.HttpMethod && p.Url == Normal(url)
                && (p.Body == null || p.Body == sent));
            if (page == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            if (page.Cookie != null)
                context.Response.AppendHeader("Set-Cookie", page.Cookie);
            if (page.Type == "302")
            {
                context.Response.StatusCode = 302;
                context.Response.RedirectLocation = page.File;
                return;
            }
            Send(context, page.Type, File.ReadAllBytes(Path.Combine(folder, page.File)), page.Gzip);
        }

        private static void Send(HttpListenerContext context, string type, byte[] content, bool gzip)
        {
            if (gzip)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                        zip.Write(content, 0, content.Length);
                    content = ms.ToArray();
                }
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.ContentType = type;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
