/*
 * These tests check static helpers that need no site. HtmlDoc's price reading and formatting,
 * query-string parsing, entity decoding, random passwords and node lookup are covered, along with
 * the folder and file names that Record picks for saved images. ObservedList's change notices and
 * MacAddress's lookup and listing of this machine's adapters are checked too. The tests that
 * change the current directory, culture or console output put the old value back in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlAgilityPack;
using Velnefen.Search.Base;
using Velnefen.Security;
using Xunit;

namespace Velnefen.Search.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ScrapeValueReadsTheNumberByCurrency()
        {
            // ScrapeValue drops currency signs and thousands separators. With EUR the comma is the
            // decimal mark and the dot groups, so "1.234,50 EUR" gives 1234.50 and "€1.000" gives
            // 1000.
            Assert.Equal("1234", HtmlDoc.ScrapeValue("￥1,234"));
            Assert.Equal("1234.50", HtmlDoc.ScrapeValue("$1,234.50"));
            Assert.Equal("2000", HtmlDoc.ScrapeValue("£2,000"));
            Assert.Equal("1234.50", HtmlDoc.ScrapeValue("1.234,50 EUR"));
            Assert.Equal("1000", HtmlDoc.ScrapeValue("€1.000"));
        }

        [Fact]
        public void FormatPricePutsTheAreaMark()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is pinned to en-US so the grouping and decimal marks in the expected
            // strings do not depend on the machine.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // Each domain gets its own mark. 12.349 rounds to 12.35, 1000.00 drops its zero
                // decimals, and text that is not a number throws FormatException.
                Assert.Equal("￥ 1,234.5", HtmlDoc.FormatPrice("1234.5", "co.jp"));
                Assert.Equal("＄ 1,000", HtmlDoc.FormatPrice("1000.00", "com"));
                Assert.Equal("￡ 12.35", HtmlDoc.FormatPrice("12.349", "co.uk"));
                Assert.Equal("CDN＄ 5", HtmlDoc.FormatPrice("5", "ca"));
                Assert.Equal("€ 0", HtmlDoc.FormatPrice("0", "de"));
                Assert.Throws<FormatException>(() => HtmlDoc.FormatPrice("n/a", "com"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CreateDictionaryReadsTheQueryString()
        {
            // The later duplicate wins (a becomes 2), and a key without = maps to an empty string.
            // Only the first = splits, so "q=a=b" keeps "a=b". Empty keys and empty pieces are
            // dropped, %-escapes are decoded, and a leading ? stays part of the key.
            Assert.Equal(new Dictionary<string, string> { { "a", "2" }, { "b", "" } }, HtmlDoc.CreateDictionary("a=1&b&a=2"));
            Assert.Equal(new Dictionary<string, string> { { "q", "a=b" }, { "&", "=" } }, HtmlDoc.CreateDictionary("q=a=b&=c&&%26=%3D"));
            Assert.Equal("1", HtmlDoc.CreateDictionary("?x=1")["?x"]);
        }

        [Fact]
        public void DecodeSecretPassAndGetInner()
        {
            // Named entities are decoded, including &rdquo written without its semicolon.
            Assert.Equal("\"a\" & <b>\" ©", HtmlDoc.Decode("&quot;a&quot; &amp; &lt;b&gt;&rdquo &copy;"));

            // The password is made of letters and digits, with exactly the requested length. A
            // length of 0 gives an empty string.
            string pass = HtmlDoc.GenerateSecretPass(64);
            Assert.Matches("^[0-9a-zA-Z]{64}$", pass);
            Assert.Equal("", HtmlDoc.GenerateSecretPass(0));

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml("<div><p class=\"a\">one</p><p class=\" b \">two</p><p>three</p></div>");
            HtmlNode div = doc.DocumentNode.FirstChild;
            // The attribute value matches even with spaces around it. An empty attribute name
            // returns the first tag of that name, and no match returns null.
            Assert.Equal("two", HtmlDoc.GetInner(div, "p", "class", "b").InnerText);
            Assert.Equal("one", HtmlDoc.GetInner(div, "p", "", "").InnerText);
            Assert.Null(HtmlDoc.GetInner(div, "p", "class", "c"));
        }

        [Fact]
        public void RecordImagePathsNumberFoldersAndNeverReuseAFile()
        {
            string cwd = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                Environment.CurrentDirectory = dir;
                // Calling twice gives the same folder, so asking does not reserve it. The folder
                // stays shots1 while it holds fewer than 2 files and moves on to shots2 once it
                // holds two.
                Assert.Equal("./shots1", Record.GetFilePath("./shots", 2));
                Assert.Equal("./shots1", Record.GetFilePath("./shots", 2));
                File.WriteAllText("./shots1/a", "");
                File.WriteAllText("./shots1/b", "");
                Assert.Equal("./shots2", Record.GetFilePath("./shots", 2));

                string path = Record.ImageLocalPath("http://img.example.com/x/My_Photo%20A.JPG");
                // The name is lower-cased with everything but letters and digits removed, so
                // My_Photo%20A becomes myphoto20a. The bracket in the pattern is a regex class, so
                // one character from that set follows the name before .jpg. Once the file exists,
                // 20 further calls never return the same path.
                Assert.Matches("^\\./img1/myphoto20a[myphoto20a]\\.jpg$", path);
                File.WriteAllText(path, "");
                for (int i = 0; i < 20; i++)
                    Assert.NotEqual(path, Record.ImageLocalPath("http://img.example.com/x/My_Photo%20A.JPG"));
                Assert.Matches("^\\./img1/[jpg]\\.jpg$", Record.ImageLocalPath("http://img.example.com/x/.jpg"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void ObservedListNamesTheNewIndex()
        {
            ObservedList<string> list = new ObservedList<string>();
            List<string> names = new List<string>();
            // Each Add reports the new item's index as the property name.
            list.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            list.Add("a");
            list.Add("b");
            Assert.Equal(new[] { "0", "1" }, names);
        }

        [Fact]
        public void MacAddressFindsAndShowsThisMachinesAdapters()
        {
            // Last throws if no adapter has a physical address. The second address is expected to
            // match none of this machine's adapters.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().Last(n => n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
            Assert.True(MacAddress.ChkNetworkInterfaces(mac));
            Assert.False(MacAddress.ChkNetworkInterfaces(new byte[] { 0x0E, 0x00, 0x5E, 0x00, 0x53, 0x99 }));

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is captured so the listing can be searched. It must hold the
            // adapter's description and its address as upper-case hex pairs joined by hyphens.
            Console.SetOut(output);
            try
            {
                MacAddress.ShowNetworkInterfaces();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains(adapter.Description, output.ToString());
            Assert.Contains(string.Join("-", mac.Select(b => b.ToString("X2"))), output.ToString());
        }
    }
}
