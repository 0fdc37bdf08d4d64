/*
 * These tests exercise the WinForms controls BrandCategory, BrandCategory2, BrandCategory3 and
 * SubCategory over engines with loaded categories, and then ListRecordDb paging. Controls raise
 * their results through the message loop, so Pump runs Application.DoEvents until a condition
 * holds. Csv runs an export in a fresh temporary folder made the current directory and gathers the
 * CSV files written there. Each test sets MySearch before Data or Categories, and assigning either
 * of those starts a selection at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Velnefen.Search.Base;
using Xunit;

namespace Velnefen.Search.Tests
{
    [Collection("site")]
    public class ControlTests
    {
        private const string Seiko = "http://www.wristwatch.com/seiko/mens/";

        /// <summary>
        /// Pumps the message loop until done holds, as a form's loop would deliver the events.
        /// </summary>
        internal static void Pump(Func<bool> done)
        {
            // The loop sleeps 10 ms between passes and stops after 60 seconds. The final assert
            // fails the test if the condition still does not hold.
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private static ComboBox Combo(Control control, string name)
        {
            // The search goes through all child controls. Indexing [0] throws if no control has
            // that name.
            return (ComboBox)control.Controls.Find(name, true)[0];
        }

        private static Wristwatch.Wristwatch LoadedWristwatch()
        {
            Wristwatch.Wristwatch wristwatch = new Wristwatch.Wristwatch();
            wristwatch.LoadCategory();
            return wristwatch;
        }

        /// <summary>
        /// Runs fetch in a new working folder and gives the CSV files it wrote, each as its lines.
        /// The taken names stand there as folders, so no file of that name can be written.
        /// </summary>
        private static Dictionary<string, string[]> Csv(Action<Action> fetch, params string[] taken)
        {
            // The previous directory is restored in finally even when fetch throws. Each call
            // makes a new GUID-named folder. Writing to a name that exists as a folder fails,
            // which is how the error path is reached.
            string cwd = Environment.CurrentDirectory;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            foreach (string name in taken)
                Directory.CreateDirectory(Path.Combine(dir, name));
            try
            {
                Environment.CurrentDirectory = dir;
                bool completed = false;
                fetch(() => completed = true);
                Pump(() => completed);
                // Keyed by bare file name, with each file's lines as the value.
                return Directory.GetFiles(dir, "*.csv").ToDictionary(Path.GetFileName, File.ReadAllLines);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void BrandCategoryPicksFetchesAndExports()
        {
            BrandCategory control = new BrandCategory();
            control.MySearch = LoadedWristwatch();
            List<string> urls = new List<string>();
            control.OnSelectedChanged += (s, e) => urls.Add(e.Url);
            // Setting Data selects the first brand at once. It raises OnSelectedChanged a single
            // time, with the Casio page url, and BrandCategory starts fixed with the category all.
            control.Data = LoadedWristwatch().MainCategories;

            Assert.Equal("http://www.wristwatch.com/page/Casio/", urls.Single());
            Assert.True(control.isFixed);
            Assert.Equal("Casio", control.SelectedBrand);
            Assert.Equal("all", control.SelectedCategory);
            Combo(control, "Brand").SelectedIndex = 1;
            Assert.Equal(Seiko, urls.Last());

            List<Record> fetched = null;
            List<int> progress = new List<int>();
            control.OnProgressChanged += (s, p) => progress.Add(p);
            control.OnFetchCompleted += (s, e) => fetched = ((SearchEventArgs)e).DataSet;
            control.FetchSelectedBrandCategory();
            Pump(() => fetched != null);
            Assert.Equal(new[] { "Seiko 5 Automatic", "Seiko Chronograph", "Seiko Diver" }, fetched.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(100, progress.Last());

            progress.Clear();
            // Every Csv call attaches one more OnFetchAllCompleted handler. The older handlers
            // stay attached, but they only set the flags of runs that have already finished.
            Dictionary<string, string[]> all = Csv(done => { control.OnFetchAllCompleted += (s, e) => done(); control.FetchAll(); });
            Assert.Equal(new[] { "Casio.csv", "Seiko.csv" }, all.Keys.OrderBy(k => k));
            // The finished categories of both brands count toward one total.
            Assert.Equal(100, progress.Max());
            // Casio has no products, so its file holds only the header. Seiko's file has five
            // lines: the header and four rows. Each row holds the name and its translated form,
            // which ends with 。.
            Assert.Single(all["Casio.csv"]);
            Assert.Equal("商品ＵＲＬ,商品カテゴリ,商品名,商品名\u3000日本語,商品イメージ画像１,商品イメージ画像２,商品イメージ画像３,商品説明文,商品説明文\u3000日本語,商品価格", all["Seiko.csv"][0]);
            Assert.Equal(5, all["Seiko.csv"].Length);
            Assert.Contains("http://www.wristwatch.com/product/B001.html,,Seiko 5 Automatic,Seiko 5 Automatic。,http://img.wristwatch.com/snk809-1.jpg,http://img.wristwatch.com/snk809-2.jpg,,A classic automatic watch.,A classic automatic watch。,$99.00", all["Seiko.csv"]);

            // FetchBranch exports only the selected brand, which is Seiko after the combo change
            // above.
            Assert.Equal(new[] { "Seiko.csv" }, Csv(done => { control.OnFetchAllCompleted += (s, e) => done(); control.FetchBranch(); }).Keys);

            // A file that cannot be written ends the fetch with its error.
            SearchEventArgs ended = null;
            // Seiko.csv already exists as a folder, so writing it fails. OnFetchAllCompleted still
            // fires, with Error set.
            Csv(done => { control.OnFetchAllCompleted += (s, e) => { ended = (SearchEventArgs)e; done(); }; control.FetchBranch(); }, "Seiko.csv");
            Assert.True(ended.Error);
        }

        [Fact]
        public void BrandCategory2PicksFetchesAndExportsTheEngineColumns()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            rakuten.LoadCategory();
            BrandCategory2 control = new BrandCategory2();
            control.MySearch = rakuten;
            List<string> urls = new List<string>();
            control.OnSelectedChanged += (s, e) => urls.Add(e.Url);
            control.Data = rakuten.MainCategories;

            Assert.Equal("Electronics", control.SelectedBrand);
            // BrandCategory2 is not fixed. A selection is raised only when a category is picked,
            // and its url carries mfgid=2.
            Assert.False(control.isFixed);
            Combo(control, "Category").SelectedIndex = 1;
            Assert.Equal("Sony", control.SelectedCategory);
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&mfgid=2", urls.Single());

            List<Record> fetched = null;
            control.OnFetchCompleted += (s, e) => fetched = ((SearchEventArgs)e).DataSet;
            control.FetchSelectedBrandCategory();
            // Refused while the first runs, the second call leaves no handler behind.
            control.FetchSelectedBrandCategory();
            Pump(() => fetched != null);
            Assert.Equal(new[] { "Brand Cable" }, fetched.Select(r => r.Name));

            List<int> progress = new List<int>();
            control.OnProgressChanged += (s, p) => progress.Add(p);
            Dictionary<string, string[]> all = Csv(done => { control.OnFetchAllCompleted += (s, e) => done(); control.FetchAll(); });
            Assert.Equal(100, progress.Max());
            // BrandCategory2 writes the engine's own columns. Each brand file holds that header
            // and one row.
            Assert.Equal(new[] { "Featured Code,Name,URL", "111222333444,Brand Cable,http://www.rakuten.com/prod/cable/1003.html" }, all["Electronics.csv"]);
            Assert.Equal(new[] { "Featured Code,Name,URL", "111222333444,Cheap Cable,http://www.rakuten.com/prod/cable/1003.html" }, all["Watches.csv"]);

            Combo(control, "Brand").SelectedIndex = 1;
            Assert.Equal(new[] { "Watches.csv" }, Csv(done => { control.OnFetchAllCompleted += (s, e) => done(); control.FetchBranch(); }).Keys);
        }

        [Fact]
        public void BrandCategory3FetchesTheCategoryWithTheCategory1Path()
        {
            Wristwatch.Wristwatch wristwatch = LoadedWristwatch();
            BrandCategory3 control = new BrandCategory3();
            control.MySearch = wristwatch;
            List<string> urls = new List<string>();
            List<List<Record>> fetched = new List<List<Record>>();
            control.OnSelectedChanged += (s, e) => urls.Add(e.Url);
            control.OnFetchCompleted += (s, e) => fetched.Add(((SearchEventArgs)e).DataSet.ToList());

            // A brand with no categories, as the caller may give.
            SiteCategory timex = new SiteCategory(new XmlDocument(), "L0");
            timex["name"] = "Timex";
            control.Data = wristwatch.MainCategories.Concat(new[] { timex }).ToArray();
            Pump(() => fetched.Count == 1 && wristwatch.Status.Value == SearchStats.Idle);
            Assert.Equal("http://www.wristwatch.com/page/Casio/", urls.Single());
            Assert.True(control.isFixed);

            // A caller's own entries: the fourth attribute of each is the path added to the url.
            XmlDocument xml = new XmlDocument();
            SiteCategory casio = new SiteCategory(xml, "L0");
            casio["name"] = "Casio";
            SiteCategory digital = new SiteCategory(xml, "L1");
            digital["name"] = "digital";
            digital["url"] = "";
            digital["id"] = "1";
            digital["path"] = "?style=digital";
            casio.AppendChild(digital);
            control.Categories = new[] { casio };
            Pump(() => fetched.Count == 2);

            Assert.Equal("http://www.wristwatch.com/page/Casio/?style=digital", urls.Last());
            Assert.Equal(new[] { "Casio F-91W" }, fetched.Last().Select(r => r.Name));

            List<int> progress = new List<int>();
            control.OnProgressChanged += (s, p) => progress.Add(p);
            SearchEventArgs ended = null;
            Dictionary<string, string[]> all = Csv(done => { control.OnFetchAllCompleted += (s, e) => { ended = (SearchEventArgs)e; done(); }; control.FetchAll(); });
            // The childless Timex entry does not turn the export into an error.
            Assert.False(ended.Error);
            Assert.Equal(100, progress.Max());
            Assert.Single(all["Casio.csv"]);
            Assert.Equal(5, all["Seiko.csv"].Length);
            Assert.Equal(new[] { "Casio.csv" }, Csv(done => { control.OnFetchAllCompleted += (s, e) => done(); control.FetchBranch(); }).Keys);

            // Casio.csv exists as a folder, so FetchBranch of the selected Casio brand ends with
            // Error.
            Csv(done => { control.OnFetchAllCompleted += (s, e) => { ended = (SearchEventArgs)e; done(); }; control.FetchBranch(); }, "Casio.csv");
            Assert.True(ended.Error);
        }

        [Fact]
        public void SubCategoryShowsTreesAndSelectsCheckedCategories()
        {
            Rakuten.Rakuten rakuten = new Rakuten.Rakuten();
            rakuten.LoadCategory();
            SubCategory control = new SubCategory();
            control.MySearch = rakuten;
            TreeView tree = (TreeView)control.Controls.Find("myTree", true)[0];

            // UpdateTree with a result url shows each node as its name and count. An unknown sid
            // leaves the two nodes already shown.
            control.UpdateTree("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101");
            Assert.Equal(new[] { "Televisions (3)", "Audio (2)" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "LCD (2)", "OLED (1)" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            control.UpdateTree("http://www.rakuten.com/SR/SearchResults.aspx?&sid=999");
            Assert.Equal(2, tree.Nodes.Count);

            // Checking a parent after both children lists the parent last, with an empty
            // SubCategory. Unchecking the parent clears all three, children included.
            tree.Nodes[0].Nodes[0].Checked = true;
            Assert.Equal(new[] { "LCD" }, control.SelectedCategory.Select(c => c["name"]));
            tree.Nodes[0].Nodes[1].Checked = true;
            tree.Nodes[0].Checked = true;
            Assert.Equal(new[] { "LCD", "OLED", "Televisions" }, control.SelectedCategory.Select(c => c["name"]));
            Assert.Empty(control.SelectedCategory.Single(c => c["name"] == "Televisions").SubCategory);
            tree.Nodes[0].Checked = false;
            Assert.Empty(control.SelectedCategory);

            string started = null;
            control.OnFetchStarted += (s, e) => started = ((SearchEventArgs)e).ResultUrl;
            tree.SelectedNode = tree.Nodes[0].Nodes[1];
            // OnNodeMouseDoubleClick is protected, so it is called through reflection to stand for
            // a double-click. The fetch starts with the node's tcid added to the result url.
            typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(tree.SelectedNode, MouseButtons.Left, 2, 0, 0) });
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?&sid=101&tcid=112", started);

            // UpdateSubTree shows one named branch. UpdateTree given categories instead of a url
            // shows the main names without counts, with LCD three levels down.
            control.UpdateSubTree("Sony");
            Assert.Equal(new[] { "Sony (4)" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            control.UpdateTree(rakuten.SubCategories);
            Assert.Equal(new[] { "Electronics", "Watches" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("LCD (2)", tree.Nodes[0].Nodes[0].Nodes[0].Text);
        }

        [Fact]
        public void FillLsvDataShowsOnePageOfTheTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Price");
            for (int i = 1; i <= 25; i++)
                table.Rows.Add("item" + i, i % 2 == 0 ? (object)DBNull.Value : i.ToString());
            ListView list = new ListView();
            // With 10 rows per page, page 3 of 25 rows shows rows 21 to 25, and TotalPages is 3,
            // which is 25/10 rounded up. A DBNull cell shows as an empty string, and the column
            // headers come from the table's columns.
            ListRecordDbGlobVar.NRPP = 10;
            ListRecordDbGlobVar.Page = 3;

            ListRecordDb.FillLsvData(table, list, 0);

            Assert.Equal(new[] { "item21", "item22", "item23", "item24", "item25" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal(new[] { "21", "" }, new[] { list.Items[0].SubItems[1].Text, list.Items[1].SubItems[1].Text });
            Assert.Equal(new[] { "Name", "Price" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
            Assert.Equal(new[] { 25, 3, 21, 25 }, new[] { ListRecordDbGlobVar.TotalRec, ListRecordDbGlobVar.TotalPages, ListRecordDbGlobVar.RecStart, ListRecordDbGlobVar.RecEnd });
        }
    }
}
