/*
 * Checks the Ikea code against the site's pages. Search should return one record per product and
 * raise the static event once for each record. IkeaStock should read a store node's name and its
 * stock for each date. The [Collection("site")] attribute puts this class in the xUnit collection
 * named site, so its tests do not run in parallel with the other classes in that collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Velnefen.Search.Ikea;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class IkeaTests
    {
        [Fact]
        public void SearchGivesAValidRecordPerProductAndRaisesEach()
        {
            List<IkeaRecord> raised = new List<IkeaRecord>();
            // Binding raised.Add as the handler sends every record raised during Search into the
            // list, in the order it is raised.
            Ikea.Ikea._IkeaEvent handler = raised.Add;
            Ikea.Ikea.IkeaEventHander += handler;
            try
            {
                List<IkeaRecord> records = Ikea.Ikea.Search("bed table");
                Assert.Equal(new[] { "MALM ベッド", "LACK テーブル" }, records.Select(r => r.Name));
                Assert.Equal("¥ 19,990", records[0].Price);
                Assert.Equal("http://www.ikea.com/jp/ja/catalog/products/101/", records[0].Uri);
                // Equal on the two lists compares them element by element, so the event must fire
                // once per returned record and in the same order as the returned list.
                Assert.Equal(records, raised);

                // Single fails unless "billy" yields exactly one record, and that record's Uri is
                // the search page rather than a product page.
                IkeaRecord billy = Ikea.Ikea.Search("billy").Single();
                Assert.Equal("BILLY 本棚", billy.Name);
                Assert.Equal("http://www.ikea.com/jp/ja/search/?query=billy", billy.Uri);
            }
            finally
            {
                // The event is static, so the handler is detached in finally; otherwise it would
                // keep collecting records in any later search.
                Ikea.Ikea.IkeaEventHander -= handler;
            }
        }

        [Fact]
        public void IkeaStockReadsTheShopAndListsStockByDate()
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(SiteFixture.Pages, "ikea/availability.xml"));
            // The //localStore path selects every localStore element at any depth in document
            // order, so shops[0] and shops[1] are the first two stores in the file.
            XmlNodeList shops = xml.SelectNodes("//localStore");

            IkeaStock kohoku = new IkeaStock(shops[0]);
            Assert.Equal("港北", kohoku.ShopName);
            Assert.Equal(new Dictionary<string, int> { { "2013-05-01", 12 }, { "2013-05-02", 10 }, { "2013-05-03", 7 } }, kohoku.StockInfo);

            // The second store gives an empty ShopName yet still yields its stock, so an empty
            // name does not stop the dates from being read.
            IkeaStock unknown = new IkeaStock(shops[1]);
            Assert.Equal("", unknown.ShopName);
            Assert.Equal(new Dictionary<string, int> { { "2013-05-01", 1 } }, unknown.StockInfo);
        }
    }
}
