/*
 * Checks the Wristwatch scraper against the site pages. LoadCategory builds the brands with their
 * menus; a brand without a menu gets a single all sub-category pointing at its own page. Do lists
 * the records from every page. GetProductDetails then fills in the model, description, images and
 * any missing price. DoAsync refuses a second start while a run is going, and GetResultNum reads
 * the result count or gives 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class WristwatchTests
    {
        private const string Listing = "http://www.wristwatch.com/seiko/mens/";

        [Fact]
        public void LoadCategoryGivesBrandsWithTheirMenus()
        {
            Wristwatch.Wristwatch wristwatch = new Wristwatch.Wristwatch();
            Assert.True(wristwatch.LoadCategory());

            Assert.Equal(new[] { "Casio", "Seiko" }, wristwatch.MainCategories.Select(c => c["name"]));
            SiteCategory casio = wristwatch.MainCategories[0];
            Assert.Equal("http://www.wristwatch.com/page/Casio/", casio["url"]);
            Assert.Equal("all", casio.SubCategory.Single()["name"]);
            Assert.Equal(casio["url"], casio.SubCategory.Single()["url"]);
            SiteCategory seiko = wristwatch.MainCategories[1];
            Assert.Equal("http://www.wristwatch.com/page/Seiko/", seiko["url"]);
            Assert.Equal(new[] { "Men's Watches", "Ladies' Watches" }, seiko.SubCategory.Select(c => c["name"]));
            Assert.Equal(Listing, seiko.SubCategory[0]["url"]);
        }

        [Fact]
        public void DoListsEveryPageAndDetailsFillTheRest()
        {
            Wristwatch.Wristwatch wristwatch = new Wristwatch.Wristwatch();
            List<Record> records = wristwatch.Do(new Condition { Category = Listing });

            // The records come in page order, and Seiko Chronograph appears twice, so records with
            // the same name are kept, not merged.
            Assert.Equal(new[] { "Seiko 5 Automatic", "Seiko Diver", "Seiko Chronograph", "Seiko Chronograph" }, records.Select(r => r.Name));
            Record seiko5 = records[0];
            Assert.Equal("B001", seiko5.ID[Code.ASIN]);
            Assert.Equal("http://www.wristwatch.com/product/B001.html", seiko5.Uri);
            Assert.Equal("$99.00", seiko5.Price);
            Assert.Equal("Seiko 5 Automatic。", seiko5.Reserve[0]);

            // The record is passed by ref, so the local seiko5 sees the details filled in.
            Assert.True(wristwatch.GetProductDetails(ref seiko5));
            // After details are read, Reserve[2] holds the model code.
            Assert.Equal("SNK809", seiko5.Reserve[2]);
            Assert.Equal("A classic automatic watch.", seiko5.Description);
            Assert.Equal(new[] { "http://img.wristwatch.com/snk809-1.jpg", "http://img.wristwatch.com/snk809-2.jpg" }, seiko5.ImageLinks);
            // A price already read from the listing is kept after the details are read.
            Assert.Equal("$99.00", seiko5.Price);

            Record diver = records[1];
            // The diver has no price in the listing; reading its details fills it in.
            Assert.Equal("", diver.Price);
            Assert.True(wristwatch.GetProductDetails(ref diver));
            Assert.Equal("$199.00", diver.Price);
        }

        [Fact]
        public void DoAsyncEndsWithProgress100()
        {
            Wristwatch.Wristwatch wristwatch = new Wristwatch.Wristwatch();
            List<SearchEventArgs> events = new List<SearchEventArgs>();
            wristwatch.OnProgressChanged += (s, e) => { lock (events) events.Add((SearchEventArgs)e); };

            Assert.True(wristwatch.DoAsync(new Condition { Category = Listing }));
            // A second start while the first run is going returns false; the four product events
            // checked below show that only one run took place.
            Assert.False(wristwatch.DoAsync(new Condition { Category = Listing }));
            // The wait reads events under the same lock the handler uses.
            SpinWait.SpinUntil(() => { lock (events) return events.Any(e => e.Progress == 100); }, 60000);

            // Four product events match the four records that Do gives for this listing.
            Assert.Equal(4, events.Count(e => e.Product != null));
            Assert.Equal(100, events.Last().Progress);
        }

        [Fact]
        public void GetResultNumReadsTheCountOrGivesZero()
        {
            Wristwatch.Wristwatch wristwatch = new Wristwatch.Wristwatch();
            Assert.Equal(3, wristwatch.GetResultNum(Listing));
            // The page-2 url gives 0 because no count is read from it.
            Assert.Equal(0, wristwatch.GetResultNum("http://www.wristwatch.com/seiko/mens/?page=2"));
        }
    }
}
