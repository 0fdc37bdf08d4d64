/*
 * Checks the US Rakuten scraper against the site pages. LoadCategory fills MainCategories with
 * departments and their brands, and SubCategories with the category trees; with Xml=True in
 * setting.ini it also writes Rakuten.xml. Do lists every page and reads product details, splitting
 * large results into price ranges. DoAsync reports status and progress. Category and Division give
 * JSON trees, and Scrap splits a large leaf by brand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Velnefen.Search.Rakuten;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class RakutenTests
    {
        private const string Listing = "http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=11";

        /// <summary>
        /// Builds a bare level-L1 category with only a url set. It is internal so that
        /// RakutenJpTests can reuse it.
        /// </summary>
        internal static SiteCategory Category(string url)
        {
            SiteCategory category = new SiteCategory(new XmlDocument(), "L1");
            category["url"] = url;
            return category;
        }

        [Fact]
        public void LoadCategoryGivesDepartmentsWithBrandsAndTreesSortedByName()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            Assert.True(rakuten.LoadCategory());

            Assert.Equal(new[] { "Electronics", "Watches" }, rakuten.MainCategories.Select(c => c["name"]));
            SiteCategory electronics = rakuten.MainCategories[0];
            // Brands come back sorted by name.
            Assert.Equal(new[] { "Apple", "Sony" }, electronics.SubCategory.Select(c => c["name"]));
            // A brand's url is its department's listing url with an mfgid in place of the tcid.
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&mfgid=2", electronics.SubCategory[1]["url"]);
            Assert.Equal("4", electronics.SubCategory[1]["count"]);
            Assert.Equal(new[] { "Casio" }, rakuten.MainCategories[1].SubCategory.Select(c => c["name"]));

            Assert.Equal(new[] { "Electronics", "Watches" }, rakuten.SubCategories.Select(c => c["name"]));
            SiteCategory tv = rakuten.SubCategories[0].SubCategory[0];
            Assert.Equal("Televisions", tv["name"]);
            Assert.Equal(new[] { "LCD", "OLED" }, tv.SubCategory.Select(c => c["name"]));
        }

        [Fact]
        public void LoadCategoryWritesTheXmlWhenTheSettingSaysSo()
        {
            // setting.ini and Rakuten.xml are resolved from the working directory, so it is saved
            // here and restored in finally; the tests that read the shipped setting.ini need it
            // back.
            string cwd = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The shipped setting.ini has Xml=False, so this temporary file turns the XML output
            // on.
            File.WriteAllText(Path.Combine(dir, "setting.ini"), "[rakuten]\nXml=True\n");
            try
            {
                Environment.CurrentDirectory = dir;
                Assert.True(new Rakuten.Rakuten().LoadCategory());
                XmlDocument xml = new XmlDocument();
                xml.Load(Path.Combine(dir, "Rakuten.xml"));
                // The Number attribute on MainCategories holds the count of main categories, which
                // is 2 here.
                Assert.Equal("2", xml.SelectSingleNode("//MainCategories/@Number").Value);
                // The XML nests the category tree as L0, L1 and L2 elements by depth, each
                // carrying a name attribute.
                Assert.NotNull(xml.SelectSingleNode("//SubCategories/L0[@name='Electronics']/L1[@name='Televisions']/L2[@name='LCD']"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void DoListsEveryPageWithProductDetails()
        {
            List<Record> records = new Rakuten.Rakuten().Do(new Condition { Category = Listing });

            Assert.Equal(new[] { "HDMI Cable", "Sony Bravia TV", "The TV Book" }, records.Select(r => r.Name).OrderBy(n => n));
            Record tv = records.Single(r => r.Name == "Sony Bravia TV");
            Assert.Equal("http://www.rakuten.com/prod/sony-tv/1001.html", tv.Uri);
            Assert.Equal("$499.99", tv.Price);
            Assert.Equal("Televisions", tv.Category);
            // ID is indexed by code type; this product's code is read as a UPC.
            Assert.Equal("027242123456", tv.ID[Code.UPC]);
            Assert.Equal("#12", tv.Rank);
            Assert.Equal("A big bright TV.", tv.Description);
            Assert.Equal(new[] { "http://img.rakuten.com/1001a.jpg", "http://img.rakuten.com/1001b.jpg" }, tv.ImageLinks);
            // The in-stock TV gives an empty Stock, while the book gives Sold Out.
            Assert.Equal("", tv.Stock);
            // Reserve holds the name and the description, each ending in 。; the description A big
            // bright TV. becomes A big bright TV。 with its final period replaced.
            Assert.Equal("Sony Bravia TV。", tv.Reserve[0]);
            Assert.Equal("A big bright TV。", tv.Reserve[1]);
            IDictionary<string, string> info;
            Assert.True(tv.GetExtendedInfo(out info));
            Assert.Equal("027242123456", info["Featured Code"]);
            Assert.Equal("Sony Bravia TV", info["Name"]);
            Assert.Equal(tv.Uri, info["URL"]);

            Record book = records.Single(r => r.Name == "The TV Book");
            Assert.Equal("$15.00", book.Price);
            Assert.Equal("Sold Out", book.Stock);
            book.GetExtendedInfo(out info);
            Assert.Equal("0123456789", info["Featured Code"]);
        }

        [Fact]
        public void DoSplitsALargeCountIntoPriceRanges()
        {
            List<Record> records = new Rakuten.Rakuten().Do(new Condition { Category = "http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=99" });
            // 0-8 holds 1500: 0-4 (700) is kept, 4-8 (1450) splits into 4-6, kept at 3 dollars
            // wide though over 1400, and 6-8, which holds nothing.
            Assert.Equal(new[] { "Cheap Cable", "Middle Cable" }, records.Select(r => r.Name).OrderBy(n => n));

            // 0-16 splits into eight ranges 2 dollars wide, more than the four workers, and each
            // range's record counts.
            Assert.Equal(8, new Rakuten.Rakuten().Do(new Condition { Category = "http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=98" }).Count);
        }

        [Fact]
        public void DoAsyncGoesBusyThenIdleAndEndsWithProgress100()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            List<SearchEventArgs> events = new List<SearchEventArgs>();
            List<SearchStats> states = new List<SearchStats>();
            rakuten.Status.PropertyChanged += (s, e) => states.Add(((SearchStatus)s).Value);
            // The list is locked because DoAsync raises progress from another thread while the
            // test may read it.
            rakuten.OnProgressChanged += (s, e) => { lock (events) events.Add((SearchEventArgs)e); };

            Assert.True(rakuten.DoAsync(new Condition { Category = Listing }));
            // SpinUntil gives up after 60 seconds without failing; the asserts that follow catch a
            // run that never went idle.
            SpinWait.SpinUntil(() => states.Contains(SearchStats.Idle), 60000);

            // Status must change exactly twice: Busy first, then Idle.
            Assert.Equal(new List<SearchStats> { SearchStats.Busy, SearchStats.Idle }, states);
            // Three events carry a product, one per record; the other events carry only progress.
            Assert.Equal(3, events.Count(e => e.Product != null));
            Assert.Equal(100, events.Last().Progress);
        }

        [Fact]
        public void CategoryAndDivisionGiveTheJsonTree()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            // Given a brand url, Category returns the category tree, with top nodes tagged L0 and
            // their children tagged L1.
            SiteCategory[] tree = rakuten.Category("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&mfgid=2").ToArray();
            Assert.Equal(new[] { "Televisions", "Audio" }, tree.Select(c => c["name"]));
            Assert.Equal("L0", tree[0].Name);
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=11", tree[0]["url"]);
            // The id is the tcid taken from the node's url.
            Assert.Equal("11", tree[0]["id"]);
            Assert.Equal("3", tree[0]["count"]);
            Assert.Equal("L1", tree[0].SubCategory[1].Name);
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=112", tree[0].SubCategory[1]["url"]);

            List<double> reports = new List<double>();
            // Division takes a keyword and a progress callback, builds urls from qu and tcid, and
            // its last report is 100.
            SiteCategory[] division = rakuten.Division("tv", reports.Add).ToArray();
            Assert.Equal(new[] { "Televisions", "Audio" }, division.Select(c => c["name"]));
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?qu=tv&tcid=11", division[0]["url"]);
            Assert.Equal(new[] { "LCD", "OLED" }, division[0].SubCategory.Select(c => c["name"]));
            Assert.Equal("4", division[0].SubCategory[0]["count"]);
            // A category with no children gives an empty SubCategory rather than null.
            Assert.Empty(division[1].SubCategory);
            Assert.Equal(100, reports.Last());
        }

        [Fact]
        public void ScrapListsASmallLeafAndSplitsALargeOneByBrand()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            // The small listing is scraped directly and gives its three records.
            Assert.Equal(3, rakuten.Scrap(Category(Listing)).Count);
            // The tcid=12 leaf is large enough to be split by brand, and the brand listing gives
            // Brand Cable.
            Assert.Equal(new[] { "Brand Cable" }, rakuten.Scrap(Category("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=12")).Select(r => r.Name));
        }
    }
}
