/*
 * Scrapes Rakuten Japan's genre tree and its product search results for a Rakuten-based search
 * site. LoadCategory reads the genre index page. For each linked genre, _LoadGenreCategory reads
 * the side menu, and _LoadSubCategory then reads one more level, giving L0, L1, L2 and L3 nodes.
 * Parallel workers append nodes to their parents under locks and add progress to a shared
 * percentage. Division builds a keyword search URL and reads its side category list two levels
 * deep. Scrap reads the result counts and the next-page link with GetPageResultNum, then
 * DoScrapSub fetches every page in parallel and collects RakutenJpRecord items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using System.Threading.Tasks;

namespace Velnefen.Search.Rakuten
{
    public class RakutenJp : Rakuten
    {
		/// <summary>
		/// Keyword search address; Division places the encoded keywords at {0}, the sitem
		/// parameter.
		/// </summary>
		private const string _Query = "http://search.rakuten.co.jp/search/mall?v=&s=&p=&min=&max=&g=&sitem={0}&st=&nitem=";
        #region Product Methods

        /// <summary>
        /// Sets the site defaults; MaxDegreeOfParallelism caps every Parallel loop in this class,
        /// and Encoding is passed to each page fetch except the genre index in LoadCategory.
        /// </summary>
        public RakutenJp() : base()
        {
            Site = "http://www.rakuten.co.jp";
            Xml = "RakutenJp.xml";
            Area = Nation.JP;
            MaxDegreeOfParallelism = 4;
			_header = new List<string>{ "Featured Code", "Name", "URL"};
            Encoding = "euc-jp";
        }

		/// <summary>
		/// Runs the default constructor first, then stores the search's main categories and sub
		/// categories in _Category as two arrays, main first.
		/// </summary>
		public RakutenJp(Search search) : this()
        {
			List<SiteCategory> category = new List<SiteCategory>();
			foreach(SiteCategory cat in search.MainCategories)
            category.Add(cat);
			_Category.Add(category.ToArray());

			category = new List<SiteCategory>();
			foreach(SiteCategory cat in search.SubCategories)
            category.Add(cat);
            _Category.Add(category.ToArray());
        }

        /// <summary>
        /// 取得產品類別，並建立xml
        /// </summary>
        /// <returns></returns>
        public override bool LoadCategory()
        {
            NewRequst();

            List<SiteCategory> category = new List<SiteCategory>();
            try
            {
                HtmlDocument doc = htmldoc.Get("http://event.rakuten.co.jp/genre/");
                // Throwing here jumps to the catch, which only logs; the method still sorts and
                // stores whatever was collected, possibly an empty array, and returns true.
                if (doc == null || doc.DocumentNode == null) throw new Exception();

                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				double percentage = 0;
				// Only images whose grandparent is a table cell count as top-level headings; the
				// query is lazy, so each Count() call in the progress callback re-runs the filter.
				var _divImgs = htmlNode.SelectNodes(".//div/img[@alt != \"\"]").Where(delegate(HtmlNode i) {
					return i.ParentNode.ParentNode.Name.Equals("td");
				});
				foreach(HtmlNode divImg in _divImgs){
					SiteCategory cat1 = new SiteCategory(_CategoryNodeDoc, "L0");
					cat1["name"] = divImg.Attributes["alt"].Value;
					HtmlNode parentTd = divImg.ParentNode.ParentNode;
					var _aImgs = parentTd.SelectNodes(".//a/img[@alt != \"\"]");

					// Degree is capped at the number of links; a heading with no links is kept
					// with no children.
					if (_aImgs != null)
					System.Threading.Tasks.Parallel.ForEach(_aImgs, new ParallelOptions{MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, _aImgs.Count)}, (HtmlNode _img) => {
						SiteCategory cat2 = new SiteCategory(_CategoryNodeDoc, "L1");
						cat2["name"] = _img.Attributes["alt"].Value;
						// The href of the image's parent link is decoded before it is used as the
						// genre URL that _LoadGenreCategory fetches.
						cat2["url"] = HtmlDoc.Decode(_img.ParentNode.Attributes["href"].Value);
						this._LoadGenreCategory(cat2, delta =>{
							lock (_myLock ){
								// Each genre link can report up to 100 in total, so it is scaled
								// by both counts; with 3 headings and 4 links under one heading, a
								// finished link adds 100/4/3 ≈ 8.33 percent.
								percentage += delta / _aImgs.Count / _divImgs.Count(); ProgressChanged(percentage);
								}
							});
						// Children are appended from several threads, one at a time, so their order
						// depends on timing; the result is sorted afterwards only at the top level.
						lock (cat1) cat1.AppendChild(cat2);
						});
					category.Add(cat1);
				}
            }
            catch (Exception e){ Debug.WriteLine(e.ToString()); }
			// Only the L0 headings are sorted here; child order inside each heading stays as the
			// workers appended it.
			category.Sort(CompareByCategoryName);
            _Category.Add(category.ToArray());
            // Export runs only when the setting is exactly "True", compared case-sensitively.
            if (_setting["rakutenJp", "Xml"].Equals("True")) CategoryExportXml(Xml);
            return true;
        }

		/// <summary>
        /// 取得商品類別下的子類別
        /// </summary>
        /// <param name="category"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        private IEnumerable<SiteCategory> _LoadGenreCategory(SiteCategory category, Action<double> report = null)
        {
            // Builds the L2 level under a genre page, giving each entry its own L3 children, and
            // returns the new nodes sorted while also appending them to category.
            List<SiteCategory> list = new List<SiteCategory>();
            try
            {
                string url = category["url"];
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();

                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNode maincats = htmlNode.SelectSingleNode(".//div[@class = \"riCmnSideBgIn\"]");
				// A page with no side menu reports 100, so this genre still counts as finished in
				// the caller's progress.
				if (maincats == null){
                    if (report != null) report(100);
                    return list;
                }
				IEnumerable<HtmlNode> lis = maincats.SelectNodes(".//li[contains(@class, \"riFtBd\")]");
				if (lis == null){
					Debug.WriteLine(url, "DebugUrl");
                    if (report != null) report(100);
                    return list;
                }
                // Side items can sit in the list found first or directly under its grandparent;
                // Union adds the latter and drops nodes already present.
                HtmlNode ul = lis.First().ParentNode.ParentNode;
                HtmlNodeCollection sublis = ul.SelectNodes("./*[contains(@class, \"riFtBd\")]");
                if (sublis != null) lis = lis.Union(sublis.Cast<HtmlNode>());
				System.Threading.Tasks.Parallel.ForEach(lis,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, lis.Count()) },
                    li =>{
                        HtmlNode atag = li.SelectSingleNode("./a[@href]");
                        if(atag != null){
                            SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L2");
							string text = HtmlDoc.Decode(atag.InnerText);
                            cat["url"] = HtmlDoc.Decode(atag.Attributes["href"].Value);
							// Removes the first parenthesised part and every repeat of it, so
							// "Foo(123)" becomes "Foo".
							Regex regex = new Regex(@"\([^\)]*\)");
							Match match = regex.Match(text);
							if (match.Success) text = text.Replace(match.Value, "");
							cat["name"] = text;
							// Level 3 with max 4 passes the depth guard once, so each L2 gets
							// exactly one layer of L3 children; each child's progress is divided
							// by the item count so a genre totals about 100.
							_LoadSubCategory(cat, 3, 4, delta =>{ report(delta / lis.Count()); } );
                            // Workers add one at a time, under the list's lock.
                            lock (list)
                            {
                                list.Add(cat);
                                category.AppendChild(cat);
                            }
                        }
                    });
            }
            catch (Exception e){ Debug.WriteLine(e.ToString()); }
			// The returned list is sorted, but category's children keep the order in which workers
			// appended them.
			list.Sort(CompareByCategoryName);
            return list;
        }

        /// <summary>
        /// 取得商品類別下的子類別
        /// </summary>
        /// <param name="category"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        private IEnumerable<SiteCategory> _LoadSubCategory(SiteCategory category, int level = 0, int max = 1, Action<double> report = null)
        {
            List<SiteCategory> list = new List<SiteCategory>();
            // Depth guard: with level 3 and max 4 it proceeds, with level 4 and max 4 it returns
            // empty at once.
            if(level + 1 > max) return list;
            try
            {
                string url = category["url"];
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNodeCollection uls = htmlNode.SelectNodes(".//ul[contains(@class, \"rsrAsideArrowLi\")]");
				if (uls == null || uls.Count() == 0) {
                    if (report != null) report(100);
                    return list;
                }
                // Uses only the first list that has an item with class "down", the current
                // position in the menu; the break after its loop skips the rest.
                foreach (HtmlNode ul in uls)
				{
					HtmlNode parent = ul.SelectSingleNode(".//li[@class = \"down\"]");
					if (parent != null) {
						IEnumerable<HtmlNode> lis = null;
						// When the list's class is exactly "rsrAsideArrowLi", the child links sit
						// in the next element after the "down" item; for any other class they are
						// nested inside it.
						if (ul.Attributes["class"].Value.Equals("rsrAsideArrowLi"))
						{
							HtmlNode sibling = parent.NextSibling;
							// Skips text and comment nodes to reach the next element sibling.
							while(sibling.NodeType != HtmlNodeType.Element)
							sibling = sibling.NextSibling;
							if (sibling.SelectNodes(".//li") != null)
							lis = sibling.SelectNodes(".//li").Where(l => l.SelectSingleNode("./a[@href]") != null);
						}
						else{
							if (parent.SelectNodes(".//li") != null)
							lis = parent.SelectNodes(".//li").Where(l => l.SelectSingleNode("./a[@href]") != null);
						}
						if (lis != null && lis.Count() > 0)
						System.Threading.Tasks.Parallel.ForEach(lis,
								new ParallelOptions { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, lis.Count()) },
								li => {
							try{
								HtmlNode a = li.SelectSingleNode("./a");
								SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
								string text = HtmlDoc.Decode(a.InnerText);
								cat["url"] = HtmlDoc.Decode(a.Attributes["href"].Value);
								
								// A full-width bracketed number is the item count; "食品（1,234）"
								// gives count "1234" and name "食品". Without it only the "（⇒）"
								// marker is removed.
								Regex regex = new Regex(@"（[0-9,]*）");
								Match match = regex.Match(text);
								if (match.Success){
									cat["count"] = match.Value.Replace("（", "").Replace("）", "").Replace(",", "");
									text = text.Replace(match.Value, "");
								}
								else text = text.Replace("（⇒）", "");
								cat["name"] = text;
								lock (list)
								{
									list.Add(cat);
									category.AppendChild(cat);
								}
								// Each item reports an equal share, so a full list adds up to 100.
								if (report != null) report(100d / lis.Count());
							}
							catch (Exception e){ Debug.WriteLine(e.ToString()); }
						});
						break;
					}
                }
            }
            catch (Exception e){ Debug.WriteLine(e.ToString()); }
            // Removes null entries; the workers add under the list's lock, so none are expected.
            for (int i = 0; i < list.Count; ) { if (list[i] == null) list.RemoveAt(i); else i++; }
			list.Sort(CompareByCategoryName);
            return list;
        }

        /// <summary>
        /// 取得商品類別下的子類別
        /// </summary>
        /// <param name="url"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        private IEnumerable<SiteCategory> _LoadSubCategory(string url, int level = 0, int max = 1, Action<double> report = null)
        {
            // Reads the first side category list of a search results page as level-level nodes and
            // fills each one's children through the other overload at level + 1.
            List<SiteCategory> list = new List<SiteCategory>();
            if(level + 1 > max) return list;
            try
            {
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();

                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNodeCollection uls = htmlNode.SelectNodes(".//ul[contains(@class, \"rsrAsideArrowLi\")]");
				if (uls == null || uls.Count() == 0) {
                    if (report != null) report(100);
                    return list;
                }
                foreach (HtmlNode ul in uls)
				{
					// Only direct li children of the list are read, and items without a link are
					// skipped.
					var lis = ul.SelectNodes("./li");
					if (lis != null && lis.Count() > 0)
					System.Threading.Tasks.Parallel.ForEach(lis,
							new ParallelOptions { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, lis.Count()) },
							li => {
						try{
							HtmlNode a = li.SelectSingleNode("./a");
							if (a != null){
								SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
								string text = HtmlDoc.Decode(a.InnerText);
								cat["url"] = HtmlDoc.Decode(a.Attributes["href"].Value);
								
								Regex regex = new Regex(@"（[0-9,]*）");
								Match match = regex.Match(text);
								if (match.Success){
									cat["count"] = match.Value.Replace("（", "").Replace("）", "").Replace(",", "");
									text = text.Replace(match.Value, "");
								}
								else text = text.Replace("（⇒）", "");
								// Unlike the other overload, the name is trimmed here.
								cat["name"] = text.Trim();
								// Recursion runs without progress reporting; children are attached
								// before the node is added to the shared list.
								IEnumerable<SiteCategory> childs = _LoadSubCategory(cat, level + 1, max);
								foreach (SiteCategory child in childs) cat.AppendChild(child);
								lock (list) list.Add(cat);
								if (report != null) report(100d / lis.Count());
							}
						}
						catch (Exception e){ Debug.WriteLine(e.ToString()); }
					});
					// Breaks after the first matching list whether or not it held items.
					break;
				}
            }
            catch (Exception e){ Debug.WriteLine(e.ToString()); }
            list.Sort(CompareByCategoryName);
            return list;
        }

		/// <summary>
		/// Adds nothing to the base search.
		/// </summary>
		public override List<Record> Do(Condition cond)
        {
			return base.Do(cond);
        }

		/// <summary>
        /// 搜尋類別結果
		/// http://search.rakuten.co.jp/search/mall?v=&s=&p=&min=&max=&g=&sitem=freeze+dry&st=&nitem=
        /// </summary>
		/// <param name="keywords"></param>
		/// <param name="report"></param>
        /// <returns></returns>
		public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report){
			// Spaces become "+" for the query string, and the other reserved characters are
			// escaped.
			string url = string.Format(_Query, HttpUtility.UrlEncode(keywords));
			// Level 0 with max 2 gives L0 nodes from this page and one level of L1 children below
			// them.
			return _LoadSubCategory(url, 0, 2, report);
        }
		
        /// <summary>
        /// 取得搜尋結果產品內容
        /// </summary>
        /// <param name="url"></param>
        /// <param name="numberPerPage"></param>
        /// <returns></returns>
        private int GetPageResultNum(ref string url, out int numberPerPage)
        {
            // Returns the total result count and sets numberPerPage; as a side effect, url is
            // replaced by the next-page link when one is found.
            int totalResult = 0;
            numberPerPage = 0;
            try{
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();

                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNode section = htmlNode.SelectSingleNode(".//div[@class = \"rsrDispTxtBoxRight\"]");
                if (section != null){
                    // Needs exactly three "件" numbers: first shown, last shown and total. Reading
                    // 1, 45 and 12,345 gives numberPerPage = 45 - 1 + 1 = 45 and a total of 12345.
                    Regex regex = new Regex(@"[0-9,]*件");
                    MatchCollection matches = regex.Matches(HtmlDoc.Decode(section.InnerText).Replace("\n", ""));
                    if (matches.Count == 3){
                        int.TryParse(matches[2].Value.Replace("件", "").Replace(",", ""), out totalResult);
                        int start, end;
                        if (int.TryParse(matches[0].Value.Replace("件", "").Replace(",", ""), out start)
                                && int.TryParse(matches[1].Value.Replace("件", "").Replace(",", ""), out end))
                            numberPerPage = end - start + 1;
                    }
                }

                // pagenation
                HtmlNodeCollection nodes = htmlNode.SelectNodes(".//a[@href]");
                if (nodes != null && nodes.Count > 0){
                    // First throws when no link reads "次の…件"; the catch logs it, the counts
                    // already read are still returned and url keeps its value.
                    HtmlNode section2 = nodes.First(i => {
                            Regex regex = new Regex(@"次の[0-9]*件");
                            Match match = regex.Match(i.InnerText);
                            return match.Success;
                        });
                    if (section2 != null) url = section2.Attributes["href"].Value;
                }
            }
            catch (Exception e){ Debug.WriteLine(e.ToString()); }
            return totalResult;
        }
		
		/// <summary>
        /// 取得搜尋結果
        /// </summary>
        /// <param name="url"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        private List<Record> DoScrap(string url, string category = "")
        {
            List<Record> records = new List<Record>();
            int numberPerPage;
            int totalResult = GetPageResultNum(ref url, out numberPerPage);
			// Pages are 1 + total / perPage in integer division; 100 results at 45 per page give 1
			// + 2 = 3 pages.
			if(totalResult != 0 && numberPerPage != 0)
				records.AddRange(DoScrapSub(url, 1 + totalResult / numberPerPage, category));
            return records;
        }

		/// <summary>
        /// 取得多頁的搜尋結果產品內容
        /// </summary>
        /// <param name="url"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        private List<Record> DoScrapSub(string url, int pages, string category = "")
        {
            // The url is the next-page link from GetPageResultNum, so the page-2 marker in it
            // becomes the placeholder for every page number.
            List<Record> _list = new List<Record>();
			string pageTag = "";
			string pageFormat = "";
			// Paging style is chosen from the link's shape: a trailing slash gets "?page=2", an
			// existing query after "/?" gets "&page=2", and otherwise a "/p.2" path segment must
			// be present or nothing is scraped.
			if (url.EndsWith("/")) {
				pageTag = "?page=2";
				url += pageTag;
				pageFormat = "?page={0}";
			}
			else if (url.Contains("/?")) {
				pageTag = "&page=2";
				url += pageTag;
				pageFormat = "&page={0}";
			}
			else{
				Regex regex = new Regex(@"\/p\.2");
				Match matches = regex.Match(url);
				if(!matches.Success) return _list;
				pageTag = matches.Value;
				pageFormat = "/p.{0}";
			}

			// Each worker fills a thread-local list, and the final delegate merges it into _list
			// under _myLock, so only the merge needs locking.
			Parallel.For(1, pages + 1, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(pages, MaxDegreeOfParallelism) }, () => new List<Record>(),
			(page, loop, t) =>{
				// Builds each page's address by replacing the marker; with "&page=2", page 5
				// becomes "&page=5" and page 1 becomes "&page=1".
				string uri = url.Replace(pageTag, string.Format(pageFormat, page));
				try{
				    HtmlDocument doc = htmldoc.Get(ref uri, Encoding);
				    if (doc == null || doc.DocumentNode == null) throw new Exception();

				    HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
					HtmlNodeCollection nodes = htmlNode.SelectNodes(".//div[starts-with(@class , \"rsrSResultSect clfx\")]");
				    if (nodes != null && nodes.Count > 0){
						foreach (HtmlNode node in nodes)
						{
							RakutenJpRecord record = new RakutenJpRecord(this, category);
							// A record is kept only when both its brief and its detail fetch
							// succeed.
							if (record.GetBrief(node) && record.RefreshDetails())
							{
								if (!loop.IsStopped)
								{
									t.Add(record);
									// Each accepted product is reported to listeners as soon as it
									// is found, before the pages are merged.
									ProgressChanged(new SearchEventArgs{Product = record});
								}
							}
						}
					}
					
			    }
				catch (Exception e){ Debug.WriteLine(uri); Debug.WriteLine(e.ToString()); }
				return t;
			},
			x => { lock (_myLock ) { _list.AddRange(x); } });
            return _list;
        }

		/// <summary>
        /// 取得搜尋結果
        /// http://search.rakuten.co.jp/search/mall?v=&s=&p=&min=&max=&g=&sitem=Archery&st=&nitem=
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public override List<Record> Scrap(SiteCategory category)
        {
            // The category's name is passed on as the label stored with each record.
            return DoScrap(category["url"], category["name"]);
        }
        #endregion
    }
}
