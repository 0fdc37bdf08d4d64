/*
 * These tests read a saved category XML into a Search with XmlSerializer. They check that every
 * engine built from it keeps the main and sub trees, and that a CategoryExportXml file read back
 * the same way gives the same trees. They also check name and url lookups across the tree.
 * AssertMainTree is the shared check of the saved main tree, and it runs on the original, the
 * re-read copy and the imported copy alike.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace Velnefen.Search.Tests
{
    public class CategoryTests
    {
        private static Search Read(string file)
        {
            using (FileStream stream = File.OpenRead(file))
                return (Search)new XmlSerializer(typeof(Search)).Deserialize(stream);
        }

        /// <summary>
        /// Read once when the class is first used, from a path relative to SiteFixture.Pages. Every
        /// test reads from it, and none of them changes it, since the last test shows that edits to
        /// a returned child do not reach the tree.
        /// </summary>
        private static Search Saved = Read(Path.Combine(SiteFixture.Pages, "../data/categories.xml"));

        private static void AssertMainTree(Search search)
        {
            Assert.Equal(new[] { "Electronics", "Watches" }, search.MainCategories.Select(c => c["name"]));
            // Under Electronics, index 1 is Apple and index 0 is Sony, as the last test confirms.
            SiteCategory apple = search.MainCategories[0].SubCategory[1];
            Assert.Equal("http://www.rakuten.com/e/apple", apple["url"]);
            Assert.Equal("Phones", apple.SubCategory.Single()["name"]);
        }

        [Fact]
        public void EnginesCarryCategoriesThroughTheirXml()
        {
            foreach (Search engine in new Search[] { new Rakuten.Rakuten(Saved), new Rakuten.RakutenJp(Saved), new Ccr.Ccr(Saved), new Wristwatch.Wristwatch(Saved) })
            {
                AssertMainTree(engine);
                string file = Path.GetTempFileName();
                engine.CategoryExportXml(file);
                Search again = Read(file);
                AssertMainTree(again);
                // The sub trees are compared by OuterXml, so the nesting and every attribute must
                // survive the export and re-read exactly.
                Assert.Equal(engine.SubCategories.Select(c => c.OuterXml), again.SubCategories.Select(c => c.OuterXml));
            }
            // The engines differ in what they keep: RakutenJp keeps the saved sub tree, while Ccr
            // ends with an empty one.
            Assert.Equal("Televisions", new Rakuten.RakutenJp(Saved).SubCategories[0].SubCategory.Single()["name"]);
            Assert.Empty(new Ccr.Ccr(Saved).SubCategories);

            string none = Path.GetTempFileName();
            // An engine with nothing loaded still writes a file, and it reads back with no main
            // categories.
            new Ccr.Ccr().CategoryExportXml(none);
            Assert.Empty(Read(none).MainCategories);

            Search imported = new Search();
            // CategoryImport fills a bare Search with both trees of another Search.
            imported.CategoryImport(Saved);
            AssertMainTree(imported);
            Assert.Equal("http://www.rakuten.com/s/tv", imported.SubCategories[0].SubCategory[0]["url"]);
        }

        [Fact]
        public void SearchFindsMainAndSecondLevelCategoriesByName()
        {
            // Category looks only at the main level and SubCategory only at the second. Both give
            // null rather than an empty sequence when nothing matches.
            Assert.Equal("http://www.rakuten.com/w", Saved.Category("Watches").Single()["url"]);
            Assert.Null(Saved.Category("Sony"));
            Assert.Equal("http://www.rakuten.com/e/sony", Saved.SubCategory("Sony").Single()["url"]);
            Assert.Null(Saved.SubCategory("Watches"));
        }

        [Fact]
        public void SiteCategoryFindsByNameLevelAndUrl()
        {
            SiteCategory[] tree = Saved.MainCategories;
            // The optional third argument is the element name of the level. Phones is found as L2
            // but not as L1, and Apple found without a level reports its element name L1.
            Assert.Equal("http://www.rakuten.com/e/apple/phones", SiteCategory.Get(tree, "Phones", "L2")["url"]);
            Assert.Null(SiteCategory.Get(tree, "Phones", "L1"));
            Assert.Equal("L1", SiteCategory.Get(tree, "Apple").Name);
            Assert.Null(SiteCategory.Get(tree, "Nothing"));
            Assert.Equal("Phones", SiteCategory.GetByUrl(tree, "http://www.rakuten.com/e/apple/phones")["name"]);
            Assert.Null(SiteCategory.GetByUrl(tree, "http://www.rakuten.com/none"));

            // Depth counts levels from the category down. Electronics → Apple → Phones gives 3,
            // and Watches, which has no children, gives 1.
            Assert.Equal(3, tree[0].Depth);
            Assert.Equal(1, tree[1].Depth);
            // An absent attribute reads as an empty string, not null.
            Assert.Equal("", tree[1]["count"]);

            // SubCategory hands out copies, so renaming one leaves the tree still holding Sony.
            SiteCategory copy = tree[0].SubCategory[0];
            copy["name"] = "Changed";
            Assert.Equal("Sony", tree[0].SubCategory[0]["name"]);
        }
    }
}
