/*
 * Scrapes product listings from one shop site into records. LoadCategory reads the site's main and
 * sub menus into a two-level category tree. Do and DoAsync take a category URL and pass it to
 * _GetProductListUrl, which reads the page count from page one and stores it in
 * _SearchResultPageNum before _GetProductListUrlSub fetches every page in parallel. Each product
 * cell becomes a CcrRecord that is filled by GetBrief and then RefreshDetails. Scrap walks a
 * category and its subcategories depth first and joins their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using System.Text.RegularExpressions;

using System.Xml;

using System.Threading.Tasks;

using Velnefen.Search;
using HtmlAgilityPack;

namespace Velnefen.Search.Ccr
{
    public class Ccr : Search
    {      
        /// <summary>
        /// Listing endpoint path; it is appended to Site and every result page is requested from it
        /// with a form body.
        /// </summary>
        private string _Query = "/V3/Block/Article/ListGoods.php";
        private int _SearchResultPageNum = 0; //目標抓取的頁數
        private List<Record> temp = new List<Record>();
        private object lock4RecordAdd = new object();
        /// <summary>
        /// Builds the form body for one listing page, sorted by publish in descending order. For
        /// example, page "3" and id "42" give "...&amp;page=3&amp;...&amp;id=42".
        /// </summary>
        private string _getPostArticle(string page, string id)
        {
            return string.Format("extra=999&page={0}&sub=0&o=publish&spec=&d=desc&st=pw&id={1}", page, id);
        }

        public Ccr()
        {
            Site = "http://www.ccr.com.tw";
            Xml = "Ccr.xml";   
            htmldoc = new HtmlDoc(false);
            // Column headings in a fixed order, with Japanese, Chinese and English labels mixed.
            _header = new List<string>(new String[] { 
                "タイトル",
                "アーティスト",
                "產品條碼",
                "產品編號",
                "發行公司",
                "發行日期",
                "發行類型",
                "內裝片數",
                "価格",
                "在庫有無",
                "專輯簡介",
                "專輯曲目",
                "画像URL",
                "URL",
                "URL(YesAsia)",
                "YesAsia.com 内容紹介",
                "タイトル(YesAsia)",
                "アーティスト名",
                "アーティスト名(カタカナ)",
                "監督",
                "プロデューサー",
                "発売日",
                "言語",
                "字幕",
                "制作国",
                "ディスク・フォーマット",
                "映像方式",
                "備考",
                "音声情報",
                "ディスクの種類",
                "リージョンコード",
                "再生時間",
                "発行元",
                "パッケージの重量",
                "発送単位",
                "YesAsia 商品番号",
                "商品情報 / 収録曲",
                "Product Title",
                "Artist Name(s)",
                "Director",
                "Action Director",
                "Producer",
                "Release Date",
                "Language",
                "Subtitles",
                "Country of Origin",
                "Disc Format(s)",
                "Other Information",
                "YesAsia Editorial Description",
                "Picture Format",
                "Sound Information",
                "Region Code",
                "Duration",
                "Publisher",
                "Package Weight",
                "Shipment Unit",
                "YesAsia Catalog No.",
                "Product Information / Track List"});
        }

        /// <summary>
        /// Copies another search's main categories into this engine as one level, so no
        /// LoadCategory request is needed.
        /// </summary>
        public Ccr(Search search)
            : this()
        {
            List<SiteCategory> categories = new List<SiteCategory>();
            foreach (var cat in search.MainCategories)
            {
                categories.Add(cat);
            }
            // The categories are added as one array entry, the same shape that LoadCategory adds.
            _Category.Add(categories.ToArray());
        }

        /// <summary>
        /// Fetches the home page and builds L0 categories from the main menu, each with L1 children
        /// from the matching submenu.
        /// </summary>
        public override Boolean LoadCategory()
        {
            HtmlDocument doc = this.htmldoc.Get(Site);
            List<SiteCategory> categories = new List<SiteCategory>();

            // Exceptions are only logged. Categories already built are still sorted, stored and
            // exported, and the method returns true.
            try
            {
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode nd = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                Debug.WriteLine(nd.InnerHtml);
                var mainMenuCells = nd.SelectNodes(".//td").Where(td => ((td.Id != null) && (td.Id.Equals("mainmenu_list"))));
                var subMenuCells = nd.SelectNodes(".//td").Where(td => ((td.Id != null) && (td.Id.Equals("submenu_list"))));

                Debug.WriteLine(mainMenuCells.Count());
                Debug.WriteLine(subMenuCells.Count());

                // Returns false only when the page structure is off: there must be exactly one
                // main and one sub menu cell.
                if (mainMenuCells.Count() != 1 || subMenuCells.Count() != 1)
                    return false;

                var menuItems = mainMenuCells.First().SelectNodes("./ul//li").ToArray();
                var subMenus = subMenuCells.First().SelectNodes("./div").ToArray();

                Debug.WriteLine(menuItems.Count());
                Debug.WriteLine(subMenus.Count());
                // The i-th menu item is paired with the i-th submenu div, so the two counts must
                // match.
                if (menuItems.Count() != subMenus.Count())
                    return false;
                for(int index = 0; index< menuItems.Count(); index ++)
                {
                    var nav = menuItems[index].SelectSingleNode("./a[1]");
                    SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L0");
                    cat["name"] = HtmlDoc.Decode(nav.InnerText);
                    // The href is taken as site-relative and prefixed with Site.
                    cat["url"] = Site + HtmlDoc.Decode(nav.Attributes["href"].Value);
                    cat["category"] = cat["name"];
                    var subCategories = subMenus[index].SelectNodes("./a");
                    foreach (var subCat in subCategories)
                    {
                        SiteCategory lowerCat = new SiteCategory(_CategoryNodeDoc, "L1");
                        lowerCat["name"] = HtmlDoc.Decode(subCat.InnerText);
                        lowerCat["url"] = Site + HtmlDoc.Decode(subCat.Attributes["href"].Value);
                        // The child's category label joins both names, for example "Music-Pop".
                        lowerCat["category"] = string.Format("{0}-{1}", cat["name"], lowerCat["name"]);
                        cat.AppendChild(lowerCat);
                    }
                    categories.Add(cat);

                    // Reports progress as a percentage of menu items done. With 4 items the steps
                    // are 25, 50, 75 and 100.
                    ProgressChanged(100.0 * categories.Count / menuItems.Count());
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine((e.ToString()));
            }
            categories.Sort(CompareByCategoryName);
            _Category.Add(categories.ToArray());
            // Writes the category tree to the Xml file only when the "Xml" setting for this site
            // is the string "True".
            if (_setting["ccr.com.tw", "Xml"].Equals("True"))
                CategoryExportXml(Xml);

            return true;
        }

        /// <summary>
        /// Fetches pages 1 through _SearchResultPageNum for one category. It relies on
        /// _GetProductListUrl setting that field first.
        /// </summary>
        private List<Record> _GetProductListUrlSub(String cat, String id)
        {
            List<Record> list = new List<Record>();
            object myLock = new object();

            var startingIndex = 1;
            var endingIndex = _SearchResultPageNum + 1;
            ParallelOptions po = new ParallelOptions();
            // At most eight pages are fetched at once, fewer when the page count is smaller.
            po.MaxDegreeOfParallelism = Math.Min(8, _SearchResultPageNum);

            // Pages run from 1 up to and including _SearchResultPageNum. With a page count of 5,
            // pages 1 to 5 are requested.
            Parallel.For(startingIndex,
                         endingIndex,
                         po,
                         ()=> new List<Record>(),
                         (page, loopState, t) =>
                         {         
                             // Each worker keeps its own list in t across the pages it handles. A
                             // failed page is logged and adds nothing.
                             try
                             {
                                 HtmlDocument doc = this.htmldoc.Get(Site + _Query, cat, _getPostArticle((page).ToString(), id), encoding: "UTF-8");
                                 if (doc == null || doc.DocumentNode == null)
                                     throw new Exception();

                                 HtmlNode nd = doc.DocumentNode;
                                 // Each product sits in a td whose child div has class
                                 // "g_article".
                                 var tds = nd.SelectNodes(".//td[./div/@class = \"g_article\"]").ToArray();

                                 // Cells on one page are handled two at a time. Both can add to
                                 // the same worker list, hence the lock on t below.
                                 Parallel.ForEach(tds, new ParallelOptions { MaxDegreeOfParallelism = 2 }, (td) =>
                                 {
                                     CcrRecord r = new CcrRecord(this);
                                     // RefreshDetails runs only for cells that yielded a brief.
                                     // Cells without one are dropped.
                                     if (r.GetBrief(td))
                                     {
                                         r.RefreshDetails();
                                         lock (t)
                                             t.Add(r);
                                         ProgressChanged(_SearchResultPageNum * 20, r);
                                     }
                                     GC.Collect();
                                 });
                             }
                             catch (Exception e)
                             {
                                 Debug.WriteLine(cat, "Debug");
                                 Debug.WriteLine((e.ToString()));
                             }
                             return t;
                         },
                         (r) =>
                         {
                             // Merges each worker's list into the shared result. The workers
                             // finish on different threads, so the add is done under myLock.
                             if (r.Count > 0)
                             { 
                                 lock(myLock)
                                     list.AddRange(r);
                                 GC.Collect(); 
                             }                            
                         }
                         );            
            return list;
        }
        /// <summary>
        /// Returns the number of products found and replaces list with the fetched records. On any
        /// early exit list is left untouched and 0 is returned.
        /// </summary>
        private int _GetProductListUrl(String cat, ref List<Record> list)
        {
            int products = 0;
            // Takes the category id from the URL's "i=" parameter. For example, "...?i=125&x=1"
            // yields id "125".
            Regex r = new Regex("i=[0-9]*");   
            Match m = r.Match(cat);
            if (!m.Success)
                return products;

            string id = m.Value.Replace("i=", "");

            try
            {

                HtmlDocument doc = this.htmldoc.Get(Site + _Query, cat, _getPostArticle((1).ToString(),id), encoding: "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode nd = doc.DocumentNode;
                // The last-page control is a span with class "page_icon next_last". Exactly two
                // are expected, and the first one is read.
                var list_next = nd.SelectNodes(".//span").Where(span => (span.Attributes.Contains("class")) && (span.Attributes["class"].Value.Equals("page_icon next_last"))).ToArray();

                if(list_next.Count() != 2)
                    return products;

                // The page count is the first quoted number in its onClick. For example,
                // "go('12')" gives "'12'", and trimming the quotes gives 12.
                Regex num = new Regex(@"\'[0-9]*\'");
                Match lastPage = num.Match(list_next[0].Attributes["onClick"].Value);
                if (!lastPage.Success)
                    return products;
                // Stored on the instance, because _GetProductListUrlSub reads the page count from
                // this field.
                _SearchResultPageNum = int.Parse(lastPage.Value.Trim(new char[]{'\''}));

                list = _GetProductListUrlSub(cat, id);
                products = list.Count();
           }
            catch (Exception e)
            {
                Debug.WriteLine((e.ToString()));
            }
           // Progress is set to 100 whether the fetch succeeded or failed.
           this.ProgressChanged(100.0);
            return products;
        }

        /// <summary>
        /// Starts a search in the background and returns at once. It returns false if a search is
        /// already running.
        /// </summary>
        public override Boolean DoAsync(Condition cond)
        {
            if (Status.Value != SearchStats.Idle)
                return false;

            // Status is set to Busy before the task starts, so a second call made at once is
            // refused.
            Status.Value = SearchStats.Busy;
            // Results collect in the temp field, which is cleared here and replaced by the
            // background task.
            temp.Clear();
            Task.Factory.StartNew(() =>
            {
                String category = cond.Category;
                _GetProductListUrl(category, ref this.temp);
                // Status goes back to Idle only after the fetch returns. _GetProductListUrl
                // catches its own exceptions, so this line is reached.
                Status.Value = SearchStats.Idle;
            });
            return true;
        }

        /// <summary>
        /// Synchronous form of the search: it returns the records directly.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            List<Record> list = new List<Record>();
            String category = cond.Category;
            _GetProductListUrl(category, ref list);
            return list;
        }

        /// <summary>
        /// Depth first: each subcategory's results come first, then this category's own URL. An L0
        /// with two L1 children makes three Do calls.
        /// </summary>
        public override List<Record> Scrap(SiteCategory category)
        {
            List<Record> temp = new List<Record>();
            if (category.SubCategory.Count > 0)
            {
                foreach (SiteCategory subCategory in category.SubCategory)
                {
                    Trace.WriteLine(subCategory["url"], subCategory["name"]);
                    temp.AddRange(Scrap(subCategory));
                }
            }
            temp.AddRange(Do(new Condition { Category = category["url"] }));
            return temp;
        }
    }
}
