/*
 * These tests drive the Ccr engine against its site pages. They cover category loading, Do across
 * the listing pages with each product's details, asynchronous runs with progress events, and Scrap
 * on a category read back from XML. The site collection keeps these tests from running in parallel
 * with the other collection members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class CcrTests
    {
        /// <summary>
        /// The url of the CD main category. The Do tests use it as the category and expect three
        /// products from it.
        /// </summary>
        private const string Listing = "http://www.ccr.com.tw/V3/Goods/List.php?i=10";

        /// <summary>
        /// The same engine on another host, whose root page has unpaired menus.
        /// </summary>
        private class OtherCcr : Ccr.Ccr
        {
            /// <summary>
            /// Only Site changes, so LoadCategory reads a different root page. On that page it
            /// returns false.
            /// </summary>
            public OtherCcr() { Site = "http://www2.ccr.com.tw"; }
        }

        [Fact]
        public void LoadCategoryPairsTheMenusByPosition()
        {
            Ccr.Ccr ccr = new Ccr.Ccr();
            // Main menus and sub menus are paired by position: the first main menu gets the first
            // sub list. Each sub category also carries a category attribute that joins the main
            // name and the sub name with a hyphen, for example CD plus 流行 gives CD-流行.
            Assert.True(ccr.LoadCategory());

            Assert.Equal(new[] { "CD", "DVD" }, ccr.MainCategories.Select(c => c["name"]));
            SiteCategory cd = ccr.MainCategories[0];
            Assert.Equal(Listing, cd["url"]);
            Assert.Equal(new[] { "流行", "古典" }, cd.SubCategory.Select(c => c["name"]));
            Assert.Equal("CD-流行", cd.SubCategory[0]["category"]);
            Assert.Equal("http://www.ccr.com.tw/V3/Goods/List.php?i=11", cd.SubCategory[0]["url"]);
            Assert.Equal("DVD-電影", ccr.MainCategories[1].SubCategory.Single()["category"]);

            Assert.False(new OtherCcr().LoadCategory());
        }

        [Fact]
        public void DoPostsEveryListingPageAndReadsEachProduct()
        {
            Ccr.Ccr ccr = new Ccr.Ccr();
            List<Record> records = ccr.Do(new Condition { Category = Listing });

            // The names are sorted because the order of the returned records is not part of what
            // is checked.
            Assert.Equal(new[] { "七里香", "夜曲", "范特西" }, records.Select(r => r.Name).OrderBy(n => n));
            Record record = records.Single(r => r.Name == "范特西");
            Assert.Equal("http://www.ccr.com.tw/V3/Goods/Detail.php?g=1002", record.Uri);
            Assert.Equal("NT$ 350", record.Price);
            Assert.Equal("缺貨", record.Stock);
            Assert.Equal("第1002號專輯 & 介紹", record.Description);
            Assert.Equal("4712345678902", record.ID[Code.EAN]);
            Assert.Equal(new[] { "http://www.ccr.com.tw/img/big/1002.jpg" }, record.ImageLinks);

            IDictionary<string, string> info;
            // GetExtendedInfo returns true, and its keys follow the engine's RecordColumn order. A
            // column the page gives no value for, such as URL(YesAsia), holds an empty string.
            Assert.True(record.GetExtendedInfo(out info));
            Assert.Equal(ccr.RecordColumn, info.Keys);
            Assert.Equal("范特西", info["タイトル"]);
            Assert.Equal("周杰倫", info["アーティスト"]);
            Assert.Equal("CD-1002", info["產品編號"]);
            Assert.Equal("杰威爾", info["發行公司"]);
            Assert.Equal("2005/11/01", info["發行日期"]);
            Assert.Equal("專輯", info["發行類型"]);
            Assert.Equal("1", info["內裝片數"]);
            Assert.Equal("1. 曲一 2. 曲二", info["專輯曲目"]);
            Assert.Equal("http://www.ccr.com.tw/img/big/1002.jpg", info["画像URL"]);
            Assert.Equal(record.Uri, info["URL"]);
            Assert.Equal("", info["URL(YesAsia)"]);
        }

        [Fact]
        public void DoAsyncRefusesWhileBusyAndEndsWithProgress100()
        {
            Ccr.Ccr ccr = new Ccr.Ccr();
            List<SearchEventArgs> events = new List<SearchEventArgs>();
            bool? again = null;
            // The handler may run on another thread, so the list and the second call are guarded
            // by the lock. The first event tries a second DoAsync while the first run is still
            // going, and that call must return false.
            ccr.OnProgressChanged += (s, e) =>
            {
                lock (events)
                {
                    events.Add((SearchEventArgs)e);
                    if (again == null) again = ccr.DoAsync(new Condition { Category = Listing });
                }
            };

            Assert.True(ccr.DoAsync(new Condition { Category = Listing }));
            // SpinUntil gives up silently after 60 s and then 10 s. The asserts that follow decide
            // the result: one event per product, so 3 events carry a Product, and the last event
            // reports 100.
            SpinWait.SpinUntil(() => { lock (events) return events.Any(e => e.Progress == 100); }, 60000);
            SpinWait.SpinUntil(() => ccr.Status.Value == SearchStats.Idle, 10000);

            Assert.False(again);
            Assert.Equal(3, events.Count(e => e.Product != null));
            Assert.Equal(100, events.Last().Progress);
        }

        [Fact]
        public void ScrapListsTheChildrenBeforeTheCategory()
        {
            // A category read back from the category XML, whose children are plain elements.
            XmlDocument xml = new XmlDocument();
            // The child is a plain XmlElement. Scrap lists it before its parent, so the child's
            // Listing page gives 3 records and the L1 url i=11 adds 1 more, for a count of 4 with
            // 依然范特西 coming last.
            xml.LoadXml("<L1 url=\"http://www.ccr.com.tw/V3/Goods/List.php?i=11\"><L2 url=\"" + Listing + "\" /></L1>");

            List<Record> records = new Ccr.Ccr().Scrap(new SiteCategory(xml.DocumentElement));
            Assert.Equal(4, records.Count);
            Assert.Equal("依然范特西", records.Last().Name);
        }
    }
}
