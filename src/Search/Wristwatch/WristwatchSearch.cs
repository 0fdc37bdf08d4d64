/*
 * Scrapes a watch shop's web pages into a brand/category tree and into product records, using
 * HtmlAgilityPack to parse each fetched page. LoadCategory reads the brand list from a framed
 * page, then fetches every brand page in parallel and keeps each brand's submenu entries as child
 * categories, sorted and stored in _Category. Do and DoAsync take a category URL, turn every
 * product item on the page into a WristwatchRecord via GetBrief, and follow each "next page" link
 * recursively until a page has none. DoAsync fills the shared temp list on a background task and
 * uses Status to refuse overlapping runs. RefreshDetails later fetches a single product page for
 * item number, description, images and a fallback price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.IO;
using System.Diagnostics;

namespace Velnefen.Search.Wristwatch
{
    public sealed class Wristwatch : Search
    {
        // add for stopwatch
        private Stopwatch _Watch = new Stopwatch();

        // for GetProductListUrlAsync()
        private List<Record> temp = new List<Record>();
        /// <summary>
        /// Guards _1stCategory and countOfZeroBrand inside the parallel brand loop, and record adds
        /// in _ParseSearchResult.
        /// </summary>
        private object lock4RecordAdd = new object();

        /// <summary>
        /// Site is both the start page for LoadCategory and the prefix for relative brand URLs;
        /// LoadCategory triples MaxDegreeOfParallelism.
        /// </summary>
        public Wristwatch()
            : base()
        {
            Xml = "Wristwatch.xml";
            Site = "http://www.wristwatch.com";
            MaxDegreeOfParallelism = 128;
        }

        /// <summary>
        /// Constructor with 
        /// </summary>
        /// <param name="search">search engine whose main categories are copied</param>
        /// <remarks>Constructor</remarks>
        public Wristwatch(Search search)
            : this()
        {
            // Builds the category level from another engine's MainCategories without fetching
            // anything from the site.
            var categoryList = new List<SiteCategory>();

            foreach (var category in search.MainCategories) categoryList.Add(category);

            _Category.Add(categoryList.ToArray());
        }

        /// <summary>
        /// With true, categories are loaded from the site at once and the elapsed time is logged;
        /// with false, no categories are loaded. The result of LoadCategory is not checked here.
        /// </summary>
        public Wristwatch(bool loadCategory)
            : this()
        {
            // add for stopwatch
            if (loadCategory)
            {
                _Watch.Start();
                // Read right after Start, so the difference below covers only LoadCategory.
                var T1 = _Watch.ElapsedMilliseconds;

                LoadCategory();

                _Watch.Stop();
                Debug.WriteLine(string.Format("LoadCategory()で{0:f3}ミリ秒間掛かりました。", (_Watch.ElapsedMilliseconds - T1) / 1000.0));
            }
        }

        /// <summary>
        /// LoadCategory
        /// </summary>
        /// <para>loading categories From XML File specified.</para> 
        /// <returns>true or faulse</returns>
        public override bool LoadCategory()
        {
            // Only brands that end up with at least one child category are kept here; it is
            // written by all parallel workers under the lock.
            List<SiteCategory> _1stCategory = new List<SiteCategory>();

            // The start page is fetched before the try, but a null document is turned into an
            // exception inside it, so LoadCategory returns false.
            var doc = htmldoc.Get(Site);

            try
            {
                if (null == doc || null == doc.DocumentNode)
                    throw new Exception();

                var bodyNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // May be null when no iframe has a src or no selectBrand div exists;
                // Parallel.ForEach then throws on the null source and the catch returns false.
                var _brand = _GetBrandList(bodyNode);
                int countOfZeroBrand = 0;

                var option = new ParallelOptions();
                // With the default of 128, up to 384 brand pages are fetched at once.
                option.MaxDegreeOfParallelism = this.MaxDegreeOfParallelism * 3;

                System.Threading.Tasks.Parallel.ForEach(
                    _brand, option, (HtmlNode node, ParallelLoopState loopState) =>
                    {
                        //selected属性持ちは"All Brands"
                        if (!node.Attributes.Contains("selected"))
                        {
                            // The option text becomes the brand name, and its value attribute
                            // gives the brand page.
                            string brand = node.InnerText;
                            if (node.Attributes.Contains("value"))
                            {
                                // An absolute value is used as is; otherwise it is appended to
                                // Site, so "/page/X/" becomes Site + "/page/X/".
                                string url = (node.Attributes["value"].Value.Trim().StartsWith("http://")) ?
                                    node.Attributes["value"].Value.Trim() : Site + node.Attributes["value"].Value.Trim();
                                // _GetBrandCategory catches its own errors, so a failed brand
                                // fetch gives an empty node instead of stopping the loop.
                                SiteCategory cNode = _GetBrandCategory(url);
                                cNode["name"] = brand;
                                cNode["url"] = url;

                                lock (lock4RecordAdd)
                                {
                                    // Brands with no children are only counted for progress and
                                    // are left out of the tree.
                                    if (cNode.ChildNodes.Count > 0)
                                    {
                                        _1stCategory.Add(cNode);
                                    }
                                    else
                                    {
                                        countOfZeroBrand++;
                                    }
                                }
                            }

                            // Percentage of options handled so far; for example, 30 kept plus 10
                            // empty out of 80 options reports 50.
                            ProgressChanged(100.0 * (_1stCategory.Count + countOfZeroBrand) / _brand.Count);
                        }
                    });

                // Sorting is done after the loop because parallel adds arrive in completion order.
                _1stCategory.Sort(new Comparison<SiteCategory>(CompareByCategoryName));

                _Category.Add(_1stCategory.ToArray());

                // Export happens only when the setting equals "True" exactly, as Equals is
                // case-sensitive.
                if (_setting["wristwatch", "Xml"].Equals(bool.TrueString))
                {
                    CategoryExportXml(Xml);
                }
            }
            catch { return false; }

            // A failure above returns false, with no categories loaded.
            return true;
        }

        /// <summary>
        /// _GetBrandList
        /// </summary>
        /// <param name="body">brandの情報を抜き出すためのhtml</param>
        /// <returns>brandのHtmlNodeCollection</returns>
        private HtmlNodeCollection _GetBrandList(HtmlNode body)
        {
            // Stays empty when no iframe has a src, and the method then returns null.
            string src = string.Empty;
            HtmlNodeCollection nodes = null;

            //brandを分類してるページのURLを抜き出す
            var iframes = body.SelectNodes(".//iframe");
            // Only the first iframe that carries a src is used.
            foreach (var node in iframes)
            {
                if (node.Attributes.Contains("src"))
                {
                    src = node.Attributes["src"].Value;
                    break;
                }
            }

            // brandを抜き出す
            if (src != string.Empty)
            {
                // The src is fetched as written and is not joined with Site.
                var doc = htmldoc.Get(src);

                try
                {
                    if (null == doc || null == doc.DocumentNode)
                        throw new Exception();

                    var childNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                    var divs = childNode.SelectNodes(".//div");

                    // The first div whose class is exactly "selectBrand" holds the brand options;
                    // a class attribute with extra names does not match.
                    foreach (var node in divs)
                    {
                        if (node.Attributes.Contains("class") && node.Attributes["class"].Value.Equals("selectBrand"))
                        {
                            nodes = node.SelectNodes(".//option");
                            break;
                        }
                    }
                }
                catch(Exception Exc)
                {
                    // Errors here are only logged, so the caller gets null or whatever was found
                    // before the failure.
                    Debug.WriteLine(Exc.ToString());
                }
            }

            return nodes;
        }

        private SiteCategory _GetBrandCategory(string url)
        {
            // Created before the fetch, so any failure still returns an empty L0 node, which
            // LoadCategory counts as a zero brand.
            SiteCategory rcat = new SiteCategory(_CategoryNodeDoc, "L0");

            var doc = htmldoc.Get(url);

            try
            {
                if (null == doc || null == doc.DocumentNode)
                    throw new Exception();

                var bodyNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNode childNode = null;

                // The div with id center-2 contains the category submenu; only the first such div
                // is used.
                foreach (var node in bodyNode.SelectNodes(".//div"))
                {
                    if (node.Id != null && node.Id.Equals("center-2"))
                    {
                        childNode = node;
                        break;
                    }
                }

                //"http://index.wristbuy.com/searchengines/watch/index_us"の
                //Xpath= "//html[1]//body[1]//div[@id="center-2"]//div[@class="dynamicMenuWidget"]//div[@class="dynamicMenuWidgetItems"]"
                //の中身を探す。
                if (null != childNode && null != childNode.SelectNodes(".//div"))
                {
                    foreach (var div in childNode.SelectNodes(".//div"))
                    {
                        // Only the first dynamicMenuWidgetItems div is read; the break below stops
                        // the search after it.
                        if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("dynamicMenuWidgetItems"))
                        {
                            foreach (var Anchor in div.SelectNodes(".//a"))
                            {
                                // Menu entries whose parent li is styled exactly "display: none;"
                                // are hidden and are not added.
                                if (Anchor.ParentNode.Name.Equals("li") && Anchor.ParentNode.Attributes.Contains("style") &&
                                    Anchor.ParentNode.Attributes["style"].Value.Equals("display: none;"))
                                {
                                    //skip Anchor
                                }
                                else
                                {
                                    SiteCategory node = new SiteCategory(_CategoryNodeDoc, "L1");

                                    // Only spaces and newlines are trimmed, so tabs or carriage
                                    // returns stay in the name.
                                    node["name"] = Anchor.InnerText.Trim(new char[] { ' ', '\n' });
                                    // The href is stored as given, without joining it to Site.
                                    node["url"] = Anchor.Attributes["href"].Value;

                                    rcat.AppendChild(node);
                                }
                            }

                            break;
                        }
                    }
                }

                //"http://index.wristbuy.com/page/Hamilton/"の場合など。
                //そもそもChildCategoryを持って無いブランド(もしくは1カテゴリしか用意されて無い?)場合は内容ごと
                //検索窓に放り込んだのと同じレイアウトで表示される
                //(加えて1カテゴリしかないのは判定がおかしい可能性)
                //"http://index.wristbuy.com/page/Hamilton/"の場合のXpathは
                //"//html[1]//body[1]//div[@id="center-2"]//div[@id="search-results-2"]"
                //なので探して引っかからなかったら下のようにする
                if (0 == rcat.ChildNodes.Count)
                {
                    // A brand with no submenu shows its products directly in a search-results-2
                    // div; if that div is missing, the null access below lands in the catch and
                    // the brand keeps no children.
                    HtmlNode searchResultTable = null;

                    foreach (var node in bodyNode.SelectNodes(".//div"))
                    {
                        if (node.Id != null && node.Id.Equals("search-results-2"))
                        {
                            searchResultTable = node;
                            break;
                        }
                    }

                    string searchResultStr = searchResultTable.InnerText.Trim(new char[] { ' ', '\n' });

                    //"We're sorry, but there are no items available in the"
                    //という行頭5行程度見分けるための言葉がブランド内検索結果表に含まれていなかったら・・・
                    if (!searchResultStr.StartsWith("We're sorry, but there are no items available in the"))
                    {
                        Debug.WriteLine("[no category]" + url);

                        SiteCategory node = new SiteCategory(_CategoryNodeDoc, "L1");
                        node["name"] = "all";
                        node["url"] = url;

                        rcat.AppendChild(node);
                    }
                    else
                    {
                        Debug.WriteLine("[no items]" + url);
                    }
                }
            }
            catch(Exception E)
            {
                Debug.WriteLine(url);
                Debug.WriteLine(E.ToString());
            }

            return rcat;
        }

        //_GetProductListUrlから引用
        /// <summary>
        /// 検索窓に条件を放り込んだのと同じレイアウトで表示された場合または
        /// あるページから指定された内容を抜き出す
        /// </summary>
        /// <param name="nodes">解析したいタグ群</param>
        /// <returns>List of Record found in this page</returns>
        /// <remarks>Record.Codeのソースコードを参照。</remarks>
        private IEnumerable<Record> _ParseSearchResult(HtmlNodeCollection nodes)
        {
            // Counts accepted records, but the count is not returned.
            int cnt = 0;
            List<Record> retval = new List<Record>();

            try
            {
                foreach (var node in nodes)
                {
                    //id="searchResultsContainer"なタグの中にタグ=liの内容
                    //ひとかたまりごとに処理する
                    if (node.Id != null && node.Id.Equals("searchResultsContainer"))
                    {
                        if (null != node.SelectNodes(".//li"))
                        {
                            foreach (var Node_li in node.SelectNodes(".//li"))
                            {
                                // Each record is bound to this engine.
                                var record = new WristwatchRecord(this);

                                //ひとかたまりを解析して情報を抜き出す
                                if (record.GetBrief(Node_li))
                                {
                                    // retval is local to this call; the lock object is the same
                                    // one used by the category loop.
                                    lock (lock4RecordAdd)
                                    {
                                        retval.Add(record);   // add record to return value
                                    }
                                    // Each record is reported as it is found, before the caller
                                    // receives the whole list.
                                    ProgressChanged(0, record);
                                    cnt++;
                                }
                            }

                            // Stops after the first container so no other div on the page is
                            // parsed for products.
                            break;
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                Debug.WriteLine("[debug:ParseSearchResult]");
                Debug.WriteLine(Exc.ToString());
            }

            // If parsing fails partway, the records parsed before the failure are still returned.
            return retval.ToArray();
        }

        //_GetProductListUrlから引用
        /// <summary>
        /// あるページにある"Next page"についているurlのついている部分を抜き出す
        /// </summary>
        /// <param name="nodes">解析したいタグ群</param>
        /// <returns>url一覧</returns>
        private IEnumerable<Record> _ParsePageResult(HtmlNodeCollection nodes)
        {
            // Holds the records of all following pages, gathered through the next-page link.
            List<Record> retval = new List<Record>();

            try
            {
                foreach (var node in nodes)
                {
                    //html全文を探る
                    //1. 内容がclass="searchPagination"のdivを探す    
                    if (node.Attributes.Contains("class") && node.Attributes["class"].Value.Equals("searchPagination"))
                    {
                        //2. "Next page"を探す
                        if (null != node.SelectNodes(".//a"))
                        {
                            foreach (var Node_a in node.SelectNodes(".//a"))
                            {
                                // The next-page link is the anchor whose parent li has class
                                // exactly "nextPage".
                                if (Node_a.ParentNode.Name.Equals("li") && Node_a.ParentNode.Attributes.Contains("class")
                                    && Node_a.ParentNode.Attributes["class"].Value.Equals("nextPage"))
                                {
                                    Debug.WriteLine("[NextPage:" + Node_a.Attributes["href"].Value + "]");

                                    //3. urlのついている部分を抜き出す 
                                    _GetProductListUrlSub(Node_a.Attributes["href"].Value, ref retval);
                                    
                                    //4. とおまわりなので次のループ
                                }
                            }

                            // Only the first searchPagination div is used.
                            break;
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                // A failure on a later page is logged here, and the records already gathered for
                // earlier pages are kept.
                Debug.WriteLine("[debug:ParsePageResult]");
                Debug.WriteLine(Exc.ToString());
            }

            return retval.ToArray();
        }


        /// <summary>
        /// WristWatchサイトから該当するカテゴリのタグを取ってきて,情報を抜き出す
        /// </summary>
        /// <param name="cat">カテゴリを示すurl</param>
        /// <param name="list">取得した各商品(=searchResultsContainer以下の要素)を格納するList</param>
        /// <returns>取得したレコード数</returns>
        /// <remarks>_ParseSearchResultとか_ParsePageResultとかはたまた_GetProductListUrl本体とか</remarks>
        private int _GetProductListUrlSub(string cat, ref List<Record> list)
        {
            // Throws on a null document; _GetProductListUrl catches this at the top level, and
            // _ParsePageResult catches it for later pages.
            var doc = htmldoc.Get(cat);

            if (null == doc || null == doc.DocumentNode)
                throw new Exception();

            var node = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
            // When the page has no divs, nothing is added and the current count is returned.
            var divs = node.SelectNodes(".//div");

            if (null != divs)
            {
                // Both parsers read the same node collection at the same time and only read from
                // it.
                Task<IEnumerable<Record>> Task4ParseSearchResult = Task<IEnumerable<Record>>.Factory.StartNew(() => _ParseSearchResult(divs));
                Task<IEnumerable<Record>> Task4ParsePageResult = Task<IEnumerable<Record>>.Factory.StartNew(() => _ParsePageResult(divs));

                // Result blocks until each task ends; this page's records are added before those
                // of later pages, so the list stays in page order.
                list.AddRange(Task4ParseSearchResult.Result);
                list.AddRange(Task4ParsePageResult.Result);
            }

            // The count includes any records that were already in list before this call.
            return list.Count;
        }

        /// <summary>
        /// _GetProductListUrlまんまなのでScrapeの入り口になってる(ここで_GetProductListUrlSubが呼ばれる)
        /// </summary>
        /// <param name="cat">カテゴリを示すurl</param>
        /// <param name="list">取得した各商品(=searchResultsContainer以下の要素)を格納するList</param>
        /// <returns>取得したレコード数</returns>
        /// <remarks>_GetProductListUrlSub</remarks>
        private int _GetProductListUrl(string cat, ref List<Record> list)
        {
            int retval = 0;

            try
            {
                // On any exception the error is logged and 0 is returned, with whatever records
                // were already added.
                retval = _GetProductListUrlSub(cat, ref list);
            }
            catch (Exception Exc)
            {
                Debug.WriteLine(Exc.ToString());
            }

            // Completion is signalled with 100 and no record, even when the scrape failed.
            base.ProgressChanged(100.0, null);
            
            return retval;
        }

        /// <summary>
        /// GetResultNum
        /// </summary>
        /// <param name="obj">Resulutのソース</param>
        /// <returns>Number of results</returns>
        /// <remarks>None</remarks>
        public override int GetResultNum(Object obj)
        {
            int retval = 0;

            try
            {
                // obj must be an HtmlNode or a URL string; any other type fails the cast, and the
                // catch returns 0.
                HtmlNode child =
                    (obj is HtmlNode) ?
                        (HtmlNode)obj :
                        htmldoc.Get((string)obj).DocumentNode.SelectSingleNode("//html[1]//body[1]");

                var divs = child.SelectNodes(".//div");

                foreach (var node in divs)
                {
                    //id="searchHeader"なタグの
                    if (node.Id != null && node.Id.Equals("searchHeader"))
                    {
                        //内容が"we found #items"みたいなら数を抜き出す
                        string str = node.InnerText.Replace("\"", "");
                        // For example, "we found 25 items for watch" splits into "", " 25 " and "
                        // for watch"; int.Parse accepts the surrounding spaces and gives 25. If
                        // the phrase is missing, s[1] throws and 0 is returned.
                        string[] s = str.Split(new string[] { "we found", "items" }, StringSplitOptions.None);
                        retval = int.Parse(s[1]); break;
                    }
                }
            }
            catch (Exception Exc)
            {
                Debug.WriteLine(Exc.ToString());
            }

            return retval;
        }

        /// <summary>
        /// Runs on the caller's thread and returns the records of the category page and all
        /// following pages.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            List<Record> list = new List<Record>();

            _GetProductListUrl(cond.Category, ref list);

            return list;
        }

        public override bool DoAsync(Condition cond)
        {
            // Returns false while a run is in progress; results of the running task stay in temp.
            if (this.Status.Value == SearchStats.Busy) return false;

            // Status turns Busy before the task starts, so a second call made at once is refused.
            this.Status.Value = SearchStats.Busy;   // Busyな状態

            // refresh result
            temp.Clear();

            //Go!
            Task.Factory.StartNew(() =>
            {
                // The condition's Category is used as the start URL.
                string url = cond.Category;

                //_GetProductListUrlのasync版
                _GetProductListUrl(url, ref temp);

                // Reached after every run, because _GetProductListUrl catches its own errors.
                this.Status.Value = SearchStats.Idle;
            });

            return true;
        }
    }

    /// <summary>
    /// WristwatchRecord
    /// </summary>
    internal class WristwatchRecord : Record
    {
        // id code add
        private string _ItemNo = string.Empty;
        private static object _Lock = new object();

        public WristwatchRecord(ISearch engine)
            : base(engine)
        {
            // Slot 0 takes the translated name in GetBrief, slot 1 the translated description and
            // slot 2 the item number in RefreshDetails.
            _reserveInfo = new string[3];
        }

        public WristwatchRecord()
        {
            _reserveInfo = new string[3];
        }

        /// <summary>
        /// カテゴリごとに並んでる商品のとこから情報引っこ抜く
        /// </summary>
        /// <param name="node">引っこ抜く対象?</param>
        /// <returns>attrについて知りたかったら後ろの方のRecordを参照すること</returns>
        public override bool GetBrief(HtmlNode node)
        {
            try
            {
                //このinput要素のvalueにはASINコードが記録されている
                var nodes4input = node.SelectNodes(".//input");
                // Only the first input in the item is checked; the code is set only when that
                // input is named miniDetailAsin.
                if (null != nodes4input)
                {
                    //name が miniDetailAsin のinput要素のvalueにASINコードが記録されている
                    if (nodes4input[0].Attributes.Contains("name")
                        && nodes4input[0].Attributes["name"].Value.Equals("miniDetailAsin"))
                    {
                        _id[Code.ASIN] = nodes4input[0].Attributes["value"].Value;
                    }
                }

                //このnodeにはマスターから商品ごとの個別のページに飛ぶためのURLが記録されている
                var nodes4a = node.SelectNodes(".//a");
                if (null != nodes4a)
                {
                    // The first anchor in the item gives both the detail-page link and the product
                    // name.
                    _link = nodes4a[0].Attributes["href"].Value;

                    //商品名も一緒?
                    _name = nodes4a[0].InnerText.Trim(new char[] { '\n', ',', ' ' });

                    if (_name.Contains("#"))
                    {
                        // Cuts from the last '#', so "Some Watch #1234" becomes "Some Watch".
                        _name = _name.Substring(0, _name.LastIndexOf('#')).Trim();
                    }
                }

                //値段と商品画像はここ
                var nodes4div = node.SelectNodes(".//div");
                if (null != nodes4div)
                {
                    //value priceに合致するとこから値段抜き出す
                    foreach (var div in nodes4div)
                    {
                        //class=priceBlockだったらStoreValue
                        if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("priceBlock"))
                        {
                            //このdivの中にpriceClassをdd属性で持つnodeがある事を確認して抜き出し
                            var nodes4dd = div.SelectNodes(".//dd");
                            // Only the first dd is checked, and it must carry class exactly
                            // "price"; a missing attribute ends in the catch.
                            if (nodes4dd != null && nodes4dd[0].Attributes["class"].Value.Equals("price"))
                            {
                                _price = nodes4dd[0].InnerText.Trim(new char[] { '\n', ',', ' ' });
                            }

                            // Only the first priceBlock div is used.
                            break;
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                // Fields set before the failure are kept, and base.GetBrief runs as well.
                base.GetBrief(node);
                Debug.WriteLine(Exc.ToString());
            }

            // A record without a link or a name is rejected, and _ParseSearchResult drops it.
            if (0 == this._link.Length || 0 == this._name.Length) return false;

            // The name is translated only for accepted records, one call each.
            _reserveInfo[0] = _translator.TranslateText(this.Name, "en", "ja");

            return true;
        }

        public override bool RefreshDetails()
        {
            // True only when the right-15 description is found; item number, images and price do
            // not change the result.
            bool retval = false;

            //debug
            Debug.WriteLine("[Details:" + _link + "+]");

            try
            {
                // HtmlDocumet
                var doc = htmldoc.Get(_link);

                if (null == doc || null == doc.DocumentNode)
                    throw new Exception();

                var node = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // id code add
                var divs = node.SelectNodes(".//div");
                foreach (var node1 in divs)
                {
                    if (node1.Id != null && node1.Id.Equals("right-2"))
                    {
                        // get item number
                        _ItemNo = node1.SelectSingleNode(".//dl").InnerText.Trim().Replace("Item No.", "").Trim();
                        break;
                    }
                }

                // Stored even when empty, because no right-2 div was found.
                _reserveInfo[2] = _ItemNo;

                foreach (var node1 in divs)
                {
                    if (node1.Id != null && node1.Id.Equals("right-15"))
                    {
                        _description = node1.SelectSingleNode(".//span").InnerText.Trim();
                        retval = true;
                        break;
                    }
                }

                // Translated even when no description was found, using whatever _description
                // already holds.
                _reserveInfo[1] = _translator.TranslateText(_description, "en", "ja");

                foreach (var node1 in divs)
                {
                    if (node1.Id != null && node1.Id.Equals("center-2") && node1.SelectNodes(".//div") != null)
                    {
                        // Each center-2 div that has inner divs is tried, and the loop stops at
                        // the first that gives images.
                        if (_GetImages(node1)) break;
                    }
                }

                // get price if it doesn't exist.
                if (0 == _price.Length)
                {
                    foreach (var node1 in divs)
                    {
                        if (node1.Id != null && node1.Id.Equals("right-6") && node1.SelectNodes(".//dd") != null)
                        {
                            foreach (var node2 in node1.SelectNodes(".//dd"))
                            {
                                if (node2.Attributes.Contains("class") && node2.Attributes["class"].Value.Equals("price"))
                                {
                                    // Only direct text children are used, so text inside nested
                                    // tags is ignored; the first one containing "$" becomes the
                                    // price.
                                    var textNode = from chd in node2.ChildNodes
                                                   where chd.NodeType == HtmlNodeType.Text
                                                   select chd;

                                    // A LINQ query is never null, so the loop ends after the first
                                    // dd with class price, whether or not it held a "$".
                                    if (null != textNode)
                                    {
                                        foreach (var child in textNode)
                                        {
                                            if (child.InnerText.Contains("$"))
                                            {
                                                _price = child.InnerText.Trim(); break;
                                            }
                                        }

                                        break;
                                    }
                                }
                            }

                            if (_price.Length > 0) break;
                        }
                    }
                }
            }
            catch (Exception Exc)
            {
                // base.RefreshDetails runs as well, and the result keeps the value set before the
                // failure.
                base.RefreshDetails();
                Debug.WriteLine(this.Name);
                Debug.WriteLine(Exc.ToString());
            }

            return retval;
        }

        // get the images of the record
        private bool _GetImages(HtmlNode node)
        {
            // Reads the first script in the imageBody div; only a script of type text/javascript
            // is parsed.
            foreach (var node1 in node.SelectNodes(".//div"))
            {
                if (node1.Id != null && node1.Id.Equals("imageBody") && node1.SelectSingleNode(".//script") != null)
                {
                    var node2 = node1.SelectSingleNode(".//script");
                    if (node2.Attributes.Contains("type") && node2.Attributes["type"].Value.Equals("text/javascript"))
                    {
                        // The lazy pattern matches from "http" up to and including the next double
                        // quote, so each quoted URL in the script is a separate match.
                        Regex rgx = new Regex(@"http.*?""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                        MatchCollection matches = rgx.Matches(node2.InnerHtml.Trim());

                        foreach (Match match in matches)
                        {
                            string value = match.Value;
                            // Escaping backslashes are removed and the closing quote trimmed, so
                            // an escaped "\/" in the script becomes "/".
                            _imageUri.Add(value.Replace(@"\", "").Trim(new char[] { '"' }));
                        }

                        break;
                    }
                }
            }

            // True when _imageUri holds any entry, including entries added before this call.
            if (_imageUri.Count > 0) return true; return false;
        }
    }
}
