/*
 * These tests check HtmlDoc's network methods against pages under E. Get resolves relative urls
 * and reads redirects, gzip and charsets; Download returns the text or null; GetXml and
 * GetJavascript accept only their own content types; and the Post family sends form bodies. The
 * last test checks that Record.GetImage decodes images directly or from a wrapping page and keeps
 * the links it fetched. All of them join the site collection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class HtmlDocFetchTests
    {
        private const string E = "http://www.example.com";

        private static string Text(HtmlAgilityPack.HtmlDocument doc)
        {
            return doc.DocumentNode.SelectSingleNode("//p[@id='text']").InnerText;
        }

        [Fact]
        public void GetReadsPagesAndFollowsRedirectsGzipAndCharsets()
        {
            HtmlDoc html = new HtmlDoc();
            Assert.Equal("Hello page", Text(html.Get(E + "/dir/page.html")));
            // GetRelative resolves against the last page fetched, so /dir/page.html leads to
            // /dir/other.html.
            Assert.Equal("Other page", Text(html.GetRelative("other.html")));
            Assert.Equal("Hello page", Text(html.Get(E + "/old")));
            Assert.Equal("Hello page", Text(html.Get(E + "/zipped")));

            string url = E + "/sjis.html";
            // The Japanese text comes back intact even though UTF-8 is passed for a Shift_JIS
            // page.
            Assert.Equal("日本語のページ", Text(html.Get(ref url, "UTF-8")));
            // A missing page still gives a document rather than null, just one with no p element.
            Assert.Null(html.Get(E + "/missing").DocumentNode.SelectSingleNode("//p"));
        }

        [Fact]
        public void DownloadMethodsGiveTheText()
        {
            HtmlDoc html = new HtmlDoc();
            using (StreamReader reader = html.Download(E + "/old", "UTF-8"))
                Assert.Contains("Hello page", reader.ReadToEnd());
            // Download, unlike Get, gives null for a missing page.
            Assert.Null(html.Download(E + "/missing", "UTF-8"));

            CookieContainer cookies = new CookieContainer();
            Assert.Contains("Hello page", html.DownloadHtml(E + "/zipped", "UTF-8", cookies));
            string text;
            Assert.Equal(HttpStatusCode.OK, html.DownloadHtml(E + "/dir/page.html", "UTF-8", out text));
            Assert.Contains("Hello page", text);

            // This HtmlDoc is built from a page url and a cookie container, and Post4Json returns
            // the raw JSON body.
            Assert.Equal("{\"answer\":42}\n", new HtmlDoc(E + "/dir/page.html", cookies).Post4Json(E + "/json", "q=x", "UTF-8"));

            // The cookie that the redirect's target sets is kept.
            new HtmlDoc(E + "/login", cookies);
            // The cookie is stored under the host E.
            Assert.Equal("1", cookies.GetCookies(new System.Uri(E))["session"].Value);
        }

        [Fact]
        public void GetXmlAndGetJavascriptReadOnlyTheirTypes()
        {
            HtmlDoc html = new HtmlDoc();
            Assert.Equal("two", html.GetXml(E + "/data.xml", "UTF-8").SelectSingleNode("//item[@id='2']").InnerText);
            // A non-XML type gives null. GetJavascript gives an empty string for JSON unless
            // application/json is passed as the accepted type, and it also accepts null for all
            // three extra arguments.
            Assert.Null(html.GetXml(E + "/data.txt", "UTF-8"));

            Assert.Equal("var answer = 42;\n", html.GetJavascript(E + "/app.js", "UTF-8"));
            Assert.Equal("", html.GetJavascript(E + "/api.json", "UTF-8"));
            Assert.Equal("{\"answer\":42}\n", html.GetJavascript(E + "/api.json", "application/json", E, new List<string> { "X-Test: 1" }));
            Assert.Equal("var answer = 42;\n", html.GetJavascript(E + "/app.js", null, null, null));
        }

        [Fact]
        public void PostMethodsSendTheFormBody()
        {
            HtmlDoc html = new HtmlDoc();
            Assert.Contains("Posted", html.Post(E + "/form", E, "a=1&b=2"));
            // A body with only a=1 gives null from Post and a page with no p from Get, while
            // a=1&b=2 returns the posted page. Post4Json gives null when the answer is not JSON.
            Assert.Null(html.Post(E + "/form", E, "a=1"));
            Assert.Null(html.Get(E + "/form", E, "a=1").DocumentNode.SelectSingleNode("//p"));
            Assert.Contains("Posted", html.Post(E + "/form", E, "q=日本", "Shift_JIS"));
            Assert.Equal("Posted", Text(html.Post4Html(E + "/form", E, "a=1&b=2")));
            Assert.Equal("Posted", Text(html.Get(E + "/form", E, "a=1&b=2")));
            Assert.Equal("{\"answer\":42}\n", html.Post4Json(E + "/json", "q=x", "UTF-8"));
            Assert.Null(html.Post4Json(E + "/form", "a=1&b=2", "UTF-8"));
        }

        [Fact]
        public void RecordGetImageKeepsEachFetchedUrlOnce()
        {
            Record record = new Record();
            // An image url is decoded directly, and a page wrapping an image gives that image. A
            // missing url and a non-image url give null. ImageLinks lists each url that succeeded
            // once, even though dot.png was fetched twice.
            using (Bitmap image = record.GetImage(E + "/dot.png"))
                Assert.Equal(new Size(3, 2), image.Size);
            record.GetImage(E + "/dot.png").Dispose();
            using (Bitmap wrapped = record.GetImage(E + "/photo.html"))
                Assert.Equal(Color.FromArgb(255, 0, 0), wrapped.GetPixel(1, 1));
            Assert.Null(record.GetImage(E + "/missing.png"));
            Assert.Null(record.GetImage(E + "/data.txt"));
            Assert.Equal(new[] { E + "/dot.png", E + "/photo.html" }, record.ImageLinks);
        }
    }
}
