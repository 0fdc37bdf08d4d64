/*
 * Checks RakutenJp against the site pages. LoadCategory builds the genre tree with counts and
 * urls, tagging each node's Name by its depth. Division splits a keyword search into categories
 * with counts. Scrap gathers every page of a category's records, using the bare category built by
 * RakutenTests.Category.
 */
using System.Collections.Generic;
using System.Linq;
using Velnefen.Search.Rakuten;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class RakutenJpTests
    {
        [Fact]
        public void LoadCategoryGivesTheGenreTreeWithCounts()
        {
            RakutenJp rakuten = new RakutenJp();
            Assert.True(rakuten.LoadCategory());

            // Main categories are compared without sorting, so they must come back in page order.
            Assert.Equal(new[] { "ファッション", "家電" }, rakuten.MainCategories.Select(c => c["name"]));
            SiteCategory ladies = rakuten.MainCategories[0].SubCategory.Single();
            Assert.Equal("レディース", ladies["name"]);
            // The order of sub-categories is not checked, so the names are sorted before
            // comparing.
            Assert.Equal(new[] { "トップス", "ボトムス" }, ladies.SubCategory.Select(c => c["name"]).OrderBy(n => n));
            SiteCategory tops = ladies.SubCategory.Single(c => c["name"] == "トップス");
            // Name holds the level tag, not the display name: トップス sits at L2 and its child Tシャツ
            // at L3.
            Assert.Equal("L2", tops.Name);
            SiteCategory tshirt = tops.SubCategory.Single(c => c["name"] == "Tシャツ");
            Assert.Equal("L3", tshirt.Name);
            // Counts and urls are kept as the strings read from the page.
            Assert.Equal("1234", tshirt["count"]);
            Assert.Equal("http://www.rakuten.co.jp/category/ladies/tops/t/", tshirt["url"]);
            Assert.Equal("テレビ", rakuten.MainCategories[1].SubCategory.Single()["name"]);
        }

        [Fact]
        public void DivisionGivesSearchCategoriesWithCounts()
        {
            // Division must accept null as its second argument.
            SiteCategory[] division = new RakutenJp().Division("watch", null).ToArray();
            Assert.Equal(new[] { "置時計", "腕時計" }, division.Select(c => c["name"]).OrderBy(n => n));
            SiteCategory watch = division.Single(c => c["name"] == "腕時計");
            Assert.Equal("300", watch["count"]);
            Assert.Equal(new[] { "メンズ", "レディース" }, watch.SubCategory.Select(c => c["name"]).OrderBy(n => n));
            Assert.Equal("200", watch.SubCategory.Single(c => c["name"] == "メンズ")["count"]);
        }

        [Fact]
        public void ScrapListsEveryPageOfRecords()
        {
            SiteCategory category = RakutenTests.Category("http://search.rakuten.co.jp/search/mall/tokei/");
            // The name is set because Scrap copies the category's name into each record's
            // Category.
            category["name"] = "時計";
            List<Record> records = new RakutenJp().Scrap(category);

            Assert.Equal(new[] { "カシオ腕時計", "シチズン腕時計", "セイコー腕時計" }, records.Select(r => r.Name).OrderBy(n => n));
            Record seiko = records.Single(r => r.Name == "セイコー腕時計");
            Assert.Equal("http://item.rakuten.co.jp/shop/w1/", seiko.Uri);
            Assert.Equal("12,800", seiko.Price);
            Assert.Equal("時計", seiko.Category);
            Assert.Equal("人気の腕時計 w1", seiko.Description);
            Assert.Equal(new[] { "http://thumbnail.image.rakuten.co.jp/w1.jpg" }, seiko.ImageLinks);
            // Reserve[0] is the record's name followed by 。.
            Assert.Equal("セイコー腕時計。", seiko.Reserve[0]);
            IDictionary<string, string> info;
            // The extended info comes back through the out dictionary; here its Featured Code is
            // 1000w1.
            seiko.GetExtendedInfo(out info);
            Assert.Equal("1000w1", info["Featured Code"]);
            // A price paragraph with no link gives its own text.
            Assert.Equal("5,000", records.Single(r => r.Name == "カシオ腕時計").Price);
        }
    }
}
