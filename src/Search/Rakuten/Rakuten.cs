/*
 * Scrapes a shopping site's search pages with HtmlAgilityPack to build category trees and collect
 * product records. LoadCategory reads the department list, then loads each department's brands
 * from attribute pages and its subcategory tree from JSON embedded in search results. A search
 * goes DoAsync or Do → _GetProductListUrl → _GetPriceList, which splits the query into price
 * ranges when the hit count passes 1750. Each URL is then fetched by _GetProductListUrlSub, whose
 * page parser follows the next-page link recursively. _SearchResultNum is shared between calls on
 * one instance, and the lists filled from parallel loops are guarded by lock4RecordAdd or the
 * inherited _myLock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml;
using HtmlAgilityPack;

namespace Velnefen.Search.Rakuten
{
	// 【楽天】検索サイト用
	public class Rakuten : Search
	{
		#region Constructor and property
		/// <summary>
		/// SearchResultsUrl and AttributeUrl end in "?" so callers can append "&amp;name=value"
		/// pairs. AttributeBaseUrl adds "sort=0&amp;pv=1", which _ChgSearchUrl2AjaxUrl removes
		/// again when it is followed by "&amp;".
		/// </summary>
		public Rakuten()
		: base()
		{
			Site = "http://www.rakuten.com";
			Xml = @"Rakuten.xml";
			_Query = Site + _TagSearch + "?qu=";
			this.SearchResultsUrl = Site + _TagSearch +"?";
			this.AttributeUrl = Site + _TagAttr + "?";
		    AttributeBaseUrl = AttributeUrl + "sort=0&pv=1";
			Area = Nation.US;
			this._header = new List<string> { "Featured Code", "Name", "URL" };
		}
		
		/// <summary>
		/// Runs this() first, so URLs and header are set before the given search's main and sub
		/// categories are appended to _Category as two arrays, the same order _LoadDepartment uses.
		/// </summary>
		public Rakuten(Search search)
		: this()
		{
			List<SiteCategory> categories = new List<SiteCategory>();
			foreach (SiteCategory category in search.MainCategories)
			{
				categories.Add(category);
			}
			this._Category.Add(categories.ToArray());
			
			List<SiteCategory> categories2 = new List<SiteCategory>();
			foreach (SiteCategory category in search.SubCategories)
			{
				categories2.Add(category);
			}
			this._Category.Add(categories2.ToArray());
		}
		
		/// <summary>
		/// Unknown keys give an empty string, so concatenating the result leaves a base URL
		/// unchanged.
		/// </summary>
		private string _GetAttributesUrl(string attr)
		{
			if (this._attrList.ContainsKey(attr))
			{
				return this._attrList[attr];
			}
		    return string.Empty;
		}
		#endregion
		
		#region Instance Members
		#region Instance variables
		/// <summary>
		/// Hit count above which a query is split by price; _SetPriceFilter and Scrap use 80% of it
		/// (1400) as their threshold.
		/// </summary>
		const int _DisplayMaxItemNumber = 1750;//固定(基本的に変更不可）
		const string _TagAttr = @"/SR/ShowAttributes.aspx";
		const string _TagSearch = @"/SR/SearchResults.aspx";
		string _Query = string.Empty;
		string SearchResultsUrl = string.Empty;
		string AttributeUrl = string.Empty;
		string AttributeBaseUrl = string.Empty;

		/// <summary>
		/// 属性取得
		/// </summary>
		readonly IDictionary<string, string> _attrList = new Dictionary<string, string> {
			{ "Department", "&attid=sid" },
			{ "Brand", "&attid=mfgid" },
			{ "MarketplaceSeller", "&attid=sellerid" }
		};
		/// <summary>
		/// Result of the last DoAsync run; it is empty while a run is in progress and replaced as a
		/// whole when the task ends.
		/// </summary>
		private List<Record> temp = new List<Record>();
		/// <summary>
		/// Guards the record list in _ParseSearchResult, which the parallel detail refresh removes
		/// entries from.
		/// </summary>
		private Object lock4RecordAdd = new Object();
		/// <summary>
		/// Written by each _GetPriceList call; _GetProductListUrl fetches nothing while it is zero,
		/// and _ParseSearchResult passes it to ProgressChanged.
		/// </summary>
		private int _SearchResultNum = 0;
		/// <summary>
		/// Both lists are cleared and refilled by _LoadDepartment's parallel loop, with adds under
		/// _myLock.
		/// </summary>
		List<SiteCategory> _1stCategory = new List<SiteCategory>();
		List<SiteCategory> _2ndCategory = new List<SiteCategory>();
		/// <summary>
		/// Used only to time _LoadDepartment for the debug message.
		/// </summary>
		Stopwatch _Watch = new Stopwatch();
		
		#endregion

		#endregion
		
		#region Action
		#region LoadCategory
		/// <summary>
		/// カテゴリ生成
		/// </summary>
		public override bool LoadCategory()
		{
			NewRequst();
			bool loaded = this._LoadDepartment();
			// The XML export runs after the load whether or not it succeeded, and only when the
			// setting is exactly the string "True".
			if (_setting["rakuten", "Xml"].Equals("True"))
				CategoryExportXml(Xml);
			return loaded;
		}
		#endregion
		
		#region Do
		/// <summary>
		/// Params use
		/// List<Item> Data
		/// string Category
		/// </summary>
		/// <param name="cond">検索条件</param>
		/// <returns>Started or not</returns>
		public override bool DoAsync(Condition cond)
		{
			// Refuses to start while a search is already running. The status is set to Busy before
			// the task starts, so a second call made at once is refused.
			if (Status.Value == SearchStats.Busy)
			{
				return false;
			}
			Status.Value = SearchStats.Busy;
			NewRequst();
			this.temp.Clear();
			
			Task.Factory.StartNew(() =>
			                      {
			                      	string cat = cond.Category;
			                      	Debug.WriteLine(cat);
			                      	ProgressChanged(0);
			                      	temp = _GetProductListUrl(cat);
			                      	Status.Value = SearchStats.Idle;
			                      });
			return true;
		}
		
		/// <summary>
		/// Blocking variant: it neither checks nor changes Status and leaves temp untouched.
		/// </summary>
		public override List<Record> Do(Condition cond)
		{
			NewRequst();
			return _GetProductListUrl(cond.Category);
		}
		
		
		/// <summary>
		/// Response.Writeされたヨメェ
		/// </summary>
		/// <param name="url"></param>
		/// <param name="nodes"></param>
		/// <returns>Itemのリスト</returns>
		private IEnumerable<Record> _ParseSearchResult(string url, HtmlNodeCollection nodes)
		{
		    // Returns an empty array when no headerCount span is found or it reads zero; a text
		    // such as "2,345" becomes 2345 after the commas are removed.
		    var list = new List<Record>();
		    var total = 0;
		    Debug.WriteLine(url);
			try
			{
				foreach (var div in nodes)
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("headerContainer") && div.SelectSingleNode(".//span") != null )
					{
						var span = div.SelectSingleNode(".//span");
						if (span.Attributes.Contains("class") && span.Attributes["class"].Value.Equals("headerCount"))
						{
							total = int.Parse(span.InnerText.Trim().Replace(",", ""));
							break;
						}
					}
				}
			    if (total == 0)
			    {
			        return new Record[]{};
			      }

			    // A total above the cap is only traced; this page is still parsed.
			    if (total > _DisplayMaxItemNumber)
					Trace.WriteLine(string.Format("[Forever{0}]{1}", total, url));

				foreach (var div in nodes)
				{
					if (div.Id != null && div.Id.Equals("ProductsContainer"))
					{
						// Product cells are gridItemContainer divs; when there are none, td cells
						// of class searchList without a style attribute are used instead.
						var grid = div.SelectNodes(".//div").Where(sub => sub.Attributes.Contains("class") && sub.Attributes["class"].Value.Equals("gridItemContainer"));
						if (grid.Count() == 0)
						{
							grid = div.SelectNodes(".//td").Where(sub => sub.Attributes.Contains("class") && sub.Attributes["class"].Value.Equals("searchList") && !sub.Attributes.Contains("style"));
						}
						foreach (HtmlNode node in grid)
						{
							RakutenRecord newRecord = new RakutenRecord(this);
							if (newRecord.GetBrief(node))
							{
								lock (lock4RecordAdd)
								{
									// Keeps a product once even if it appears twice on the page,
									// comparing by Uri.
									if (list.Where(rec => rec.Uri.Equals(newRecord.Uri)).Count() == 0) 
								    {
    									list.Add(newRecord);
								    }
								}
							}
						}
						break;
					}
				}

				if (list.Count > 0)
				{
				    // Loops over a copy because records whose detail refresh fails are removed
				    // from list during the loop, under the lock since up to four threads run. The
				    // list is non-empty here, so the degree is at least 1.
				    Parallel.ForEach(list.ToArray(), new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(list.Count, 4) }, (rec, loopState) => {
				                      	if (!rec.RefreshDetails())
				                      	{
				                      		lock (lock4RecordAdd)
				                      		{
				                      			list.Remove(rec);
				                      		}
				                      	}
				                      	else
				                      	{
				                      		// Reports each refreshed record together with the
				                      		// total from the last _GetPriceList call.
				                      		ProgressChanged(_SearchResultNum, rec);
				                      	}
				                      });
				}


			}
			catch (Exception e)
			{
				// On a failure, whatever list holds so far is still returned.
				Debug.WriteLine("[ParseSearchResult]" + url);
				Debug.WriteLine(e.ToString());
			}
			return list.ToArray();
		}

		/// <summary>
		/// Reads the same header total and stops at zero. Otherwise, in the first pagingContainer,
		/// each anchor with id Pager_next is decoded, prefixed with Site and fetched through
		/// _GetProductListUrlSub. That call parses its own next link, so paging recurses one level
		/// per page.
		/// </summary>
		private IEnumerable<Record> _ParsePageResult(string url, HtmlNodeCollection nodes)
		{
			int total = 0;
			List<Record> records = new List<Record>();
			try
			{
				foreach (var div in nodes)
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("headerContainer") && div.SelectSingleNode(".//span") != null )
					{
						var span = div.SelectSingleNode(".//span");
						if (span.Attributes.Contains("class") && span.Attributes["class"].Value.Equals("headerCount"))
						{
							total = int.Parse(span.InnerText.Trim().Replace(",", ""));
							break;
						}
					}
				}
				if (total == 0)
				{
					return records.ToArray();
				}
				
				foreach (var div in nodes)
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("pagingContainer") && div.SelectNodes (".//a") != null )
					{
						foreach (var a in div.SelectNodes (".//a") )
						{
							if (a.Id != null && a.Id.Equals ("Pager_next") && a.Attributes.Contains ("href") )
							{
								var nextPage = Site +  HtmlDoc.Decode(a.Attributes ["href"].Value);
								Debug.WriteLine ("[NextPage:" + nextPage + "]");
								records.AddRange(_GetProductListUrlSub(nextPage));
							}
						}
						break;
					}
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine("[debug:ParsePageResult]");
				Debug.WriteLine(e.ToString());
			}
			return records.ToArray();
		}
		/// <summary>
		/// The parameter is a search URL, not a category. Returns this page's records followed by
		/// those of later pages, or an empty list when the fetch or body lookup fails.
		/// </summary>
		private List<Record> _GetProductListUrlSub(string cat)
		{
			List<Record> records = new List<Record>();
			var ajax = _ChgSearchUrl2AjaxUrl(cat);

			try
			{
				// 商品リスト
				HtmlDocument htmldoc1 = this.htmldoc.Get(ajax);
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode body = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");

				var divs = body.SelectNodes(".//div");
				if (divs != null )
				{
					// The task runs on a pool thread, but .Result blocks, so product parsing
					// finishes before paging starts.
					records.AddRange(Task.Factory.StartNew(() => _ParseSearchResult(ajax, divs )).Result);
					records.AddRange(_ParsePageResult(ajax, divs));
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			return records;
		}

		/// <summary>
		/// ProductListURL一覧取得&商品一覧解析
		/// </summary>
		/// <param name="cat">TOP DIV</param>
		private List<Record> _GetProductListUrl(string cat)
		{
			// Each worker gathers records in its own thread-local list t and merges it into total
			// once under myLock, so total is not in page order.
			var total = new List<Record>();
			try
			{
				var myLock = new object();
			    var urlLists = _GetPriceList(cat);

                //マーケティング全掲載商品数を取得
				if (_SearchResultNum > 0)
				{
				    // At most four price-range URLs are fetched at once.
				    Parallel.ForEach(urlLists,
				          new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(4, urlLists.Length) },
				            () => new List<Record>(),
                                (plist, loopState, n, t) =>
                                {
                                    t.AddRange(_GetProductListUrlSub(plist));

                                    Trace.WriteLine(string.Format("[Result:{0}]{1}", t.Count, plist));

                                    return t;
                                },
                                r =>
                                {
                                    if (r.Count > 0)
                                    {
                                        lock (myLock)
                                        {
                                            total.AddRange(r);
                                        }
                                        GC.Collect();
                                    }
                                }
                            );
                }
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			// Progress is reported as 100 even when an exception was caught.
			ProgressChanged(100.0, null);
			return total;
		}
		
		/// <summary>
		/// カテゴリのURLから検索価格帯を取得する
		/// </summary>
		/// <param name="cat">カテゴリURL</param>
		/// <returns>検索価格帯</returns>
		private string[] _GetPriceList(string cat)
		{
			List<string> list = new List<string>();
			// Writes the shared field; a failed fetch leaves it 0, so the else branch returns cat
			// and _GetProductListUrl then fetches nothing.
			var body = this._GetProductListUrlResultNum(cat, out _SearchResultNum);

			Trace.WriteLine(string.Format( "URL[{1}]:{0} ", cat, _SearchResultNum));

			if (_SearchResultNum > _DisplayMaxItemNumber)
			{
				var priceDivs = body.Where(div => div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("priceRangeLabels")).ToArray() ;
				if (priceDivs.Length == 1)
				{
					var _prices = priceDivs[0].SelectNodes(".//div").Select(price => price.InnerText.Replace("$", "")).ToArray();
					if (_prices.Length == 2)
					{
						_SetPriceFilter(ref list, cat, double.Parse(_prices[0]), double.Parse(_prices[1]));
					}
				}
			}
			else
			{
				Debug.WriteLineIf(true, cat);
				list.Add(cat);
			}
			return list.ToArray();
		}
		
		/// <summary>
		/// Bisects the price range; each call costs one page fetch. For low 5 and high 900 the URL
		/// gets "&amp;prc=5.000%2C900.000", with %2C as the encoded comma. If that range has more
		/// than 1400 hits and is wider than 3, it is split at 452.5 and both halves recurse. A
		/// range of width 3 or less is kept even when over the threshold, and a range with no hits
		/// is dropped.
		/// </summary>
		private void _SetPriceFilter(ref List<string> list, string url, double low, double high)
		{
			string new_url = string.Format("{2}&prc={0:f3}%2C{1:f3}", low, high, url);
			int num;
			this._GetProductListUrlResultNum(new_url, out num);
			if (num > (_DisplayMaxItemNumber * 0.8))
			{
				if (Math.Abs(low - high) > 3)
				{
					_SetPriceFilter(ref list, url, low, (low + high) / 2);
					_SetPriceFilter(ref list, url, (low + high) / 2, high);
				}
				else
				{
					Trace.WriteLine(string.Format("Debug:{0}:{1}", num, new_url));
					list.Add(new_url);
				}
			}
			else
			if (num > 0)
			{
				list.Add(new_url);
			}
		}
		
		/// <summary>
		/// Reads the prc pair back from a URL, for example "5.000%2C452.500" gives 5.0 and 452.5;
		/// without one, low stays 0 and high stays double.MaxValue.
		/// </summary>
		private bool _GetPriceFilter(string url, out double low, out double high)
		{
			bool flag = false;
			low = 0.0;
			high = double.MaxValue;
			Regex regex = new Regex("[.0-9]*\\%2C[.0-9]*");
			Match match = regex.Match(url);
			if (match.Success)
			{
				string[] prices = match.Value.Split(new string[] { "%2C" }, StringSplitOptions.RemoveEmptyEntries);
				low = Double.Parse(prices[0]);
				high = Double.Parse(prices[1]);
			}
			return flag;
		}
		
		/// <summary>
		/// Returns every div of the ajax page, or null when the fetch fails, so _GetPriceList can
		/// reuse them without fetching again. total stays 0 when the fetch fails or no headerCount
		/// span is found.
		/// </summary>
		private HtmlNodeCollection _GetProductListUrlResultNum(string cat, out int total)
		{
			total = 0;
			HtmlNodeCollection body = null;
			string ajax = this._ChgSearchUrl2AjaxUrl(cat);
			try
			{
				// 商品リスト
				HtmlDocument htmldoc1 = this.htmldoc.Get(ajax);
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode element = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				body = element.SelectNodes(".//div");
				
				foreach (var div in body)
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("headerContainer") && div.SelectSingleNode(".//span") != null )
					{
						var span = div.SelectSingleNode(".//span");
						if (span.Attributes.Contains("class") && span.Attributes["class"].Value.Equals("headerCount"))
						{
							total = int.Parse(span.InnerText.Trim().Replace(",", ""));
							break;
						}
					}
				}
				
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			return body;
		}
		
		/// <summary>
		/// For example "…/SR/SearchResults.aspx?sort=0&amp;pv=1&amp;sid=5" becomes
		/// "…/sr/srajax.aspx?sid=5&amp;from=2". Both replacements are case-sensitive.
		/// </summary>
		private string _ChgSearchUrl2AjaxUrl(string SearchUrl)
		{
			return SearchUrl
				.Replace(_TagSearch,"/sr/srajax.aspx")
				.Replace("sort=0&pv=1&","") + "&from=2";
		}
		
		/// <summary>
		/// Returns false when no department was built; every exception in the fetch or the loop is
		/// swallowed, and whatever was collected is still sorted and stored. The brand tree goes
		/// into _Category before the subcategory tree.
		/// </summary>
		private bool _LoadDepartment()
		{
			var urlRoot = AttributeBaseUrl + _GetAttributesUrl("Department");


			HtmlDocument htmldoc1 = this.htmldoc.Get(urlRoot);
			var container = new Dictionary<string, string>();
			_1stCategory.Clear();
			_2ndCategory.Clear();
			this._Watch.Start();
			TimeSpan beforeTime = this._Watch.Elapsed;
			try
			{
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode body = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				foreach (var div in body.SelectNodes(".//div"))
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
					{
						foreach (var a in div.SelectNodes(".//a"))
						{
							// Anchor text such as "Toys (1,234)" is split on the parentheses, so
							// p[0] is the name; for a repeated decoded name, only the first sid is
							// kept.
							string[] p = a.InnerText.Trim().Split(new string[] { "(", ")" }, StringSplitOptions.RemoveEmptyEntries);
							// Takes everything after "sid=", so later parameters stay in the
							// value: "…&sid=12&x=1" gives "12&x=1".
							string sid = a.Attributes["href"].Value.Substring(a.Attributes["href"].Value.IndexOf("sid=")).Replace("sid=", "");
							p[0] = HtmlDoc.Decode(p[0]);
							if (!container.ContainsKey(p[0]))
							{
								container.Add(p[0], sid);
							}
						}
						break;
					}
				}

				// The degree equals the department count, so every department may start at once. A
				// stop request only keeps new iterations from starting; the current iteration
				// still runs to its end.
				Parallel.ForEach(container, new ParallelOptions { MaxDegreeOfParallelism = container.Count }, (item, state) =>
				{
					if (this.IsStopRequested)
						state.Stop();
				
					string urlOfMaker = AttributeBaseUrl + "&sid=" + item.Value + _GetAttributesUrl("Brand");
				    Debug.WriteLine("[Department]" + item.Key);
				
				
					       // The first tree hangs brands from the attribute page under each
					       // department.
					       SiteCategory cat = new SiteCategory(this._CategoryNodeDoc, "L0");
					       cat["name"] = item.Key;
					       cat["url"] = urlOfMaker;
					       var subCategorys  = _LoadMakerCategory(urlOfMaker);
					       foreach (SiteCategory subCategory in subCategorys) {
					       	cat.AppendChild(subCategory);
					       }
					       lock (_myLock) {
					       	_1stCategory.Add(cat);
					       }
				
					string urlOfBrands = this.SearchResultsUrl + "&sid=" + item.Value;
				
					// The second tree hangs the level-1 subcategories parsed from the search
					// page's JSON.
					SiteCategory cat2 = new SiteCategory(this._CategoryNodeDoc, "L0");
				       cat2["name"] = item.Key;
				       cat2["url"] = urlOfBrands;
				       subCategorys  = _LoadSubCategory(urlOfBrands,1);
				       foreach (var a in subCategorys) {
				       	cat2.AppendChild(a);
				       }
				       lock (_myLock) {
				       	_2ndCategory.Add(cat2);
				       }
				       // Share of departments done, for example 3 of 12 gives 25.0; the count is
				       // read outside the lock.
				       ProgressChanged ( (100.0 * _1stCategory.Count ) / container.Count );
				});

			}
			catch
			{
			}

			this._1stCategory.Sort(CompareByCategoryName);
			this._Category.Add(this._1stCategory.ToArray());//Append 1'st Cat
			this._2ndCategory.Sort(CompareByCategoryName);
			this._Category.Add(this._2ndCategory.ToArray());//Append 2'nd Cat
			this._Watch.Stop();
			Debug.WriteLine(string.Format("LoadCategory()が[{0}]ミリ秒消費しました。", this._Watch.Elapsed - beforeTime));

			if (_1stCategory.Count == 0)
				return false;

			return true;
		}

		/// <summary>
		/// Removes the first brand filter, such as "&amp;mfgid=77", so the tree is built for the
		/// whole category.
		/// </summary>
		public override IEnumerable<SiteCategory> Category(string url)
		{
			// clear sub category keywords
			var regex = new Regex("&mfgid=[^&]*");
			Match match = regex.Match(url);
			if (match.Success)
			{
				url = url.Replace(match.Value,"");
			}
			
			return _LoadDynamicCategory(url);
		}

		/// <summary>
		/// Returns an empty list when the fetch fails or the page lacks exactly one div with id
		/// jsonContainer.
		/// </summary>
		private List<SiteCategory> _LoadSubCategory(string url, int level)
		{
            NewRequst();
            string urlajax = _ChgSearchUrl2AjaxUrl(url);
            HtmlDocument htmldoc1 = this.htmldoc.Get(urlajax);

			
			var category = new List<SiteCategory>();
			try
			{
			
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode data = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				var exNode = data.SelectNodes(".//div").Where(d => d.Id != null && d.Id.Equals("jsonContainer"));
				if (exNode.Count() == 1)
				{
					// Removing the expanded markers keeps them from sitting between a node's count
					// and its "children" key, which _ParseSubCategory checks for. The outer braces
					// are trimmed before parsing.
					string json = exNode.ElementAt(0).InnerText.Replace(" \"expanded\":1,","");
					Debug.WriteLine(json);
					category = _ParseSubCategory(url, json.Trim(new char[] { '{', '}' }),level).ToList();
				}
			
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			
			
			return category;
		}
		
		/// <summary>
		/// Same parse as _LoadSubCategory at level 0, but the top nodes are also appended to
		/// _CategoryNodeDoc, and on failure the result is null rather than empty.
		/// </summary>
		private IEnumerable<SiteCategory> _LoadDynamicCategory(string url)
		{
            string urlajax = _ChgSearchUrl2AjaxUrl(url);
            HtmlDocument htmldoc1 = this.htmldoc.Get(urlajax);
			
			IEnumerable<SiteCategory> category = null;
			try
			{
			
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode data = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				var exNode = data.SelectNodes(".//div").Where(d => d.Id != null && d.Id.Equals("jsonContainer"));
				if (exNode.Count() == 1)
				{
					string json = exNode.ElementAt(0).InnerText.Replace(" \"expanded\":1,","");
					Debug.WriteLine(json);
					category = _ParseSubCategory(url, json.Trim(new char[] { '{', '}' }),0);
					foreach (var a in category)
					{
						this._CategoryNodeDoc.AppendChild(a);
					}
				}
			
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.ToString());
			}
			
			
			return category;
		}

		/// <summary>
		/// "id"[:0-9]*, "name":"[^"]*", "count":[0-9]*
		/// </summary>
		/// <param name="body"></param>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="cnt"></param>
		/// <returns></returns>
		private bool _ParseSubCategoryIdNameCnt(string body, out string id, out string name, out string cnt)
		{
			// "id" : 384 , "name" : "電化製品" , "count" : 2016 
			Regex idreg = new Regex("\"id\"[:0-9]*");
			Match idmat = idreg.Match(body);
			Regex namereg = new Regex("\"name\":\"[^\"]*\"");
			Match namemat = namereg.Match(body);
			Regex cntreg = new Regex("\"count\"[:0-9]*");
			Match cntmat = cntreg.Match(body);
			cnt = name = id = string.Empty;
			if (namemat.Success && idmat.Success && cntmat.Success)
			{
				string[] s_name = namemat.Value.Trim('\"').Split(new char[] { ':' }, 2);
				string[] s_id = idmat.Value.Trim('\"').Split(':');
				string[] s_cnt = cntmat.Value.Trim('\"').Split(':');
				id = s_id[1].Trim('\"');
				name = s_name[1].Trim('\"');
				cnt = s_cnt[1];
				return true;
			}
			return false;
		}

		/// <summary>
		/// カテゴリ内容を解析
		/// </summary>
		/// <param name="url"></param>
		/// <param name="body"></param>
		/// <returns></returns>
		private IEnumerable<SiteCategory> _ParseSubCategory(string url, string body, int level)
		{
			// The list holds every category of this level.
			List<SiteCategory> _list = new List<SiteCategory>();
			
			//{"id":307, "name":"キッチン・食器・調理器具・収納", "count":4739"expanded":1, "children":[
			Regex reg = new Regex("\\{\"id\":[0-9]*, \"name\":\"[^\"]*\", \"count\":[0-9]*[\\},]");
			// A header ending in '}' is a leaf; one ending in ',' may open a children array.
			MatchCollection mc = reg.Matches(body);
			foreach (Match chip in mc)
			{
				// Matches were all taken before descendants were cut out of body, so headers
				// inside an already parsed children array are skipped here.
				if (!body.Contains(chip.Value)) continue;
				string id, name, cnt;
				// The IndexOf check makes sure this header's first occurrence is the one followed
				// directly by "children":.
				if (chip.Success && chip.Value.EndsWith(",") && _ParseSubCategoryIdNameCnt(chip.Value, out id, out name, out cnt) && body.IndexOf(chip.Value) == body.IndexOf(chip.Value + "\"children\":"))
				{
					SiteCategory category = new SiteCategory(this._CategoryNodeDoc, "L"+level.ToString());
					category["name"] = name;
					// url is reassigned, so the old tcid stays stripped for later siblings; each
					// node gets "&tcid=" plus its own id.
					var clearTid = new Regex("&tcid=[^&]*");
					var clearTmatch = clearTid.Match(url);
					if (clearTmatch.Success)
					{
						url = url.Replace(clearTmatch.Value, "");
					}
					category["url"] = url + "&tcid=" + id;
					category["id"] = id;
					category["count"] = cnt.ToString();
					// suburl begins right after "children":, at the array's opening bracket.
					string suburl = body.Substring(body.IndexOf(chip.Value) + (chip.Value + "\"children\":").Length);
					int depth = 0;

					{
						// Counts brackets until they balance. For "[{…},{…[…]…}]," the count
						// balances at the outer ']', and depth is that index plus one, which
						// slices exactly the array. If the count never balances, depth stays 0 and
						// the node gets no children.
						int opened = 0;
						int closed = 0;
						int search = 0;
						while (search < suburl.Length)
						{
							switch (suburl[search])
							{
								case '[':
									opened++;
									break;
								case ']':
									closed++;
									break;
							}
							if (opened == closed && opened != 0)
							{
								depth = search + 1;
								break;
							}
							search++;
						}
					}
					suburl = suburl.Substring(0, depth);
					IEnumerable<SiteCategory> subCat = _ParseSubCategory(url, suburl, level+1);
					foreach (var subCat2 in subCat)
					{
						category.AppendChild(subCat2);
					}
					_list.Add(category);
					// Cuts the parsed children out of body so their headers fail the Contains
					// check above.
					body = body.Replace(suburl, "");
				}
				else if (chip.Success && chip.Value.EndsWith("}") && _ParseSubCategoryIdNameCnt(chip.Value, out id, out name, out cnt))
				{
					SiteCategory category = new SiteCategory(this._CategoryNodeDoc, "L"+level.ToString());
					category["name"] = name;
					var clearTid = new Regex("&tcid=[^&]*");
					var clearTmatch = clearTid.Match(url);
					if (clearTmatch.Success)
					{
						url = url.Replace(clearTmatch.Value, "");
					}
					category["url"] = url + "&tcid=" + id;
					category["id"] = id;
					category["count"] = cnt.ToString();
					_list.Add(category);
				}
				else
				{
					Trace.WriteLine("_ParseSubCategory:",chip.Value);
				}
			}
			return _list.Where (i => (i != null));
		}



		/// <summary>
		/// Divsion generator for higher division
		/// </summary>
		/// <param name="keywords"></param>
		/// <param name="report"></param>
		/// <returns></returns>
		public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report = null)
		{
			NewRequst();
			var sets = new List<SiteCategory>();
			string url = string.Format("{0}{1}", _Query, System.Web.HttpUtility.UrlEncode(keywords));
			var over = _LoadSubCategory(url,0);
				foreach (var cat in over)
				{
					if (report != null)
						report(100.0 * sets.Count / over.Count);

					var subCats = _LoadSubCategory(cat["url"],1);
					foreach (var subCat in subCats) {
						cat.AppendChild(subCat);
					}
				
					sets.Add(cat);

					if (report != null)
						report(100.0 * sets.Count / over.Count);
				}
			return sets;
		}
		#endregion
		
		#region Scrap
		/// <summary>
		/// Works on the first AttributeListContainer. If it holds a div with that exact style, each
		/// searchProductLink anchor's page is parsed in parallel; otherwise brands are parsed from
		/// url itself. All results go into _list through the ref overload, which locks when adding.
		/// The search stops at the first div that yields brands, and the result is sorted by name.
		/// </summary>
		private List<SiteCategory> _LoadMakerCategory(string url)
		{
			HtmlDocument htmldoc1 = this.htmldoc.Get(url);

			
			List<SiteCategory> _list = new List<SiteCategory>();
			try
			{
			
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode element = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				
				foreach (var div in element.SelectNodes(".//div"))
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
					{
						bool attLine = false;
						foreach (var suba in div.SelectNodes(".//div"))
						{
							if ( suba.Attributes.Contains("style") && suba.Attributes["style"].Value.Equals("padding-bottom:10px; width:450px"))
							{
								attLine = true;
								var cnt = 0;
								foreach ( var anchor in suba.SelectNodes(".//a")) {
									if ( anchor.Attributes.Contains("class") && anchor.Attributes["class"].Value.Equals("searchProductLink")) {
										cnt++;
									}
								}
								// The degree equals the number of searchProductLink anchors; other
								// anchors are skipped inside the loop.
								Parallel.ForEach(suba.SelectNodes(".//a"), new ParallelOptions { MaxDegreeOfParallelism = cnt }, x => {
								                 	if (x.Attributes.Contains("class") && x.Attributes["class"].Value.Equals("searchProductLink")) {
								                 		var urlOfMfg = AttributeUrl + x.Attributes["href"].Value;
								                 		_LoadMakerCategory(urlOfMfg, ref _list);
								                 	}
								                 });
								break;
							}
						}
						if (! attLine) {
							_LoadMakerCategory(url, ref _list);
						}
						
					}
					if (_list.Count > 0)
						break;
				}
			}
			catch (Exception e)
			{
				Debug.Write(e.ToString());
			}

			_list.Sort(CompareByCategoryName);
			return _list;
		}
		
		/// <summary>
		/// Special function for BrandName in Rakuten
		/// </summary>
		/// <param name="url">url</param>
		/// <param name="list">resultList</param>
		/// <returns></returns>
		private bool _LoadMakerCategory(string url, ref List<SiteCategory> list)
		{
			HtmlDocument htmldoc1 = this.htmldoc.Get(url);
			try
			{
				if (htmldoc1 == null || htmldoc1.DocumentNode == null)
				{
					throw new Exception();
				}
				HtmlNode body = htmldoc1.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				
				foreach (var div in body.SelectNodes(".//div"))
				{
					if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
					{
						foreach (var a in div.SelectNodes(".//a"))
						{
							 if (a.Attributes["href"].Value.StartsWith(_TagSearch))
							{

								
								string[] p = new string[2];
								string[] q = new string[4];
								
								try
								{
									System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"\(\d.*?\)");
									var mc = reg.Matches(a.InnerText.Trim());
									// The last parenthesised group that starts with a digit is the
									// count, so "Foo (US) (1,234)" gives the name "Foo (US) " and
									// the count "1,234".
									p[0] = a.InnerText.Replace (mc[mc.Count -1].Value, "");
									p[1] = mc[mc.Count-1].Value.Replace("(","").Replace(")","");
									// As with sid, everything after "mfgid=" is kept.
									string mfgid = a.Attributes["href"].Value.Substring(a.Attributes["href"].Value.IndexOf("mfgid=")).Replace("mfgid=", "");
									q[0] = HtmlDoc.Decode(p[0]);
									q[1] = Site + HtmlDoc.Decode(a.Attributes["href"].Value);
									q[2] = mfgid;
									q[3] = p[1];
									if (int.Parse(p[1].Replace(",","")) > 1500)
										Debug.WriteLine(string.Format("{0}[{1}]",HtmlDoc.Decode(p[0]),p[1]));
									
									lock(_myLock) {
									if (SiteCategory.Get(list, q[0]) == null) {
										Debug.WriteLine("[Brand]"+ q[0] + ":" + q[2]);
										var cat = new SiteCategory(this._CategoryNodeDoc, "L1");
										cat["name"] = q[0];
										cat["url"] = q[1];
										cat["mfgid"] = q[2];
										cat["count"] = q[3];
										list.Add(cat);
									}
									}
								}
								catch (Exception e)
								{
									Debug.WriteLine(e.ToString());
								}
							}
						}
						break;
					}
				}
			}
			catch (Exception e)
			{
				Debug.Write(e.ToString());
			}
			return true;
		}
		
		/// <summary>
		/// Attribute-page URLs give nothing, and categories with children are scraped through their
		/// children. A leaf under 1400 hits, or one already filtered by brand, is fetched page by
		/// page. A larger leaf is turned into its lowercased brand attribute page, and each brand
		/// then gets a full _GetProductListUrl run, with price splitting when needed.
		/// </summary>
		public override List<Record> Scrap(SiteCategory category)
		{
			NewRequst();
			var retList = new List<Record>();
			
			if (category["url"].Contains(_TagAttr))
			{
				return retList;
			}
			else
			{
				if (category.SubCategory.Count > 0)
				{
					foreach (SiteCategory cat in category.SubCategory)
					{
						retList.AddRange(Scrap(cat));
					}
				}
				else
				{
					try
					{
						int listCount;
						this._GetProductListUrlResultNum(category["url"], out listCount);
						if (listCount < _DisplayMaxItemNumber * 0.8 || category["url"].Contains("mfgid"))
						{
							retList.AddRange(_GetProductListUrlSub(category["url"]));
						}
						else 
						{
						          string cat = category["url"].ToLower();
								// For example "…/SR/SearchResults.aspx?…" becomes
								// "…/sr/showattributes.aspx?…&attid=mfgid".
								cat = cat.Replace(_TagSearch.ToLower(), _TagAttr.ToLower()) + _GetAttributesUrl ( "Brand" );
								

							List<SiteCategory> list = this._LoadMakerCategory(cat);
							foreach (SiteCategory category2 in list)
							{
								// Each run overwrites _SearchResultNum and reports 100% progress.
								retList.AddRange(this._GetProductListUrl(category2["url"]));
							}
						}

					}
					catch (Exception e)
					{
						Debug.WriteLine(e.ToString());
					}
				}
				return retList;
			}
		}
		#endregion
		#endregion
	}
}
