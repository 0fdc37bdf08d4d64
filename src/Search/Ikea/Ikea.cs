/*
 * Scrapes a product search page and turns the hits into IkeaRecord objects, keeping only those
 * whose isValid is true. Search follows one of three paths. A results page is walked down a fixed
 * chain of div containers to a products table. A page whose body id is productDisplay is taken as
 * one product reached by the query URL. A missing document falls back to an IkeaCategory path.
 * Each kept record is added to the returned list and is also raised at once through the static
 * IkeaEventHander. IkeaStock separately parses one shop's XML node into a current quantity and
 * dated forecasts, which StockInfo merges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velnefen.Search;
using HtmlAgilityPack;

namespace Velnefen.Search.Ikea
{
    public class Ikea
    {
        private static string site = @"http://www.ikea.com";
        private static Dictionary<string, string> area = new Dictionary<string, string>() { { "jp", "/jp/ja" } };
        /// <summary>
        /// Static field initializers run in textual order, so site and area must stay declared
        /// above this line or the query URL would be built from null values; the keywords are later
        /// appended straight after "query=".
        /// </summary>
        private static string urlQuery = Ikea.site + Ikea.area["jp"] + @"/search/?query=";

        public delegate void _IkeaEvent(IkeaRecord newrecord);
        /// <summary>
        /// Static, so handlers stay attached across every Search call and run on the searching
        /// thread before Search returns.
        /// </summary>
        public static event _IkeaEvent IkeaEventHander;

        /// <summary>
        /// An empty string gives the bare site; any other value, including null or a country other
        /// than "jp", gets the "/jp/ja" path appended.
        /// </summary>
        public static string Site(string country)
        {
            if (country == string.Empty) return site;
            return Ikea.site + Ikea.area["jp"];
        }

        private static int count = 0;
        /// <summary>
        /// Always returns a list, never null; because every exception inside is swallowed, a
        /// failure partway through returns the records collected up to that point.
        /// </summary>
        public static List<IkeaRecord> Search(string keywords)
        {
            // Spaces become '+' for the query string, and the other reserved characters are escaped.
            string keys = System.Web.HttpUtility.UrlEncode(keywords);
            HtmlDoc html = new HtmlDoc();
            HtmlDocument doc = html.Get(Ikea.urlQuery + keys);
            List<IkeaRecord> searchResults = new List<IkeaRecord>();
            try
            {
                if (doc != null && doc.DocumentNode != null)
                {//include table: productsTable
                    HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    if (body != null && body.Id != "productDisplay")
                    {
                        // Each GetInner call steps one level down to the child matching tag and
                        // attribute, so a change in the page layout at any level leaves container
                        // empty from there on.
                        HtmlNode container = HtmlDoc.GetInner(body, "div", "id", "allContent");
                        container = HtmlDoc.GetInner(container, "div", "id", "mainPadding");
                        container = HtmlDoc.GetInner(container, "div", "id", "main");
                        container = HtmlDoc.GetInner(container, "div", "class", "rightContent");
                        container = HtmlDoc.GetInner(container, "div", "id", "productsContainer");
                        HtmlNode table = HtmlDoc.GetInner(container, "table", "id", "productsTable");
                        // If any lookup in the chain above finds nothing, table is null here and the
                        // exception is swallowed by the catch below, returning whatever was
                        // collected.
                        if (table.Id == "productsTable")
                        {
                            // HtmlAgilityPack's SelectNodes returns null when nothing matches, so
                            // a table with no tr rows throws here and ends the scan through the
                            // catch below.
                            foreach (HtmlNode row in table.SelectNodes("tr"))
                            {
                                foreach (HtmlNode cell in row.SelectNodes("td"))
                                {
                                    // Only the first div under the cell is examined, and its class
                                    // must equal "productContainer" after trimming.
                                    HtmlNode product = cell.SelectSingleNode(".//div[1]");
                                    // Cells without a class attribute are passed over.
                                    if (product != null && product.GetAttributeValue("class", "").Trim() == "productContainer")
                                    {
                                        count++;
                                        HtmlNode anchor = product.SelectSingleNode(".//div[1]//div[1]//a");
                                        // The href is relative and is prefixed with site; a
                                        // product without this anchor or href throws and stops the
                                        // scan of all remaining cells.
                                        IkeaRecord r = new IkeaRecord(Ikea.site + anchor.Attributes["href"].Value.Trim());
                                        if (r.isValid)
                                        {
                                            searchResults.Add(r);
                                            IkeaEventHander?.Invoke(r);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //when the search returned just one item, the product display page returned 
                    else
                    {
                        // The query URL itself is used as the record address, since that URL is
                        // what served the product page.
                        IkeaRecord r = new IkeaRecord(Ikea.urlQuery + keys);
                        if (r.isValid)
                        {
                            searchResults.Add(r);
                            IkeaEventHander?.Invoke(r);
                        }
                    }
                }
                else
                {//general searching failed, this could be a category page
                    // Reached only when the document or its root node is null; an empty path means
                    // nothing is added and the list comes back empty.
                    string path = IkeaCategory.Path(keywords);
                    if (path.Length > 0)
                    {
                        IkeaRecord r = new IkeaRecord(path);
                        if (r.isValid)
                        {
                            searchResults.Add(r);
                            IkeaEventHander?.Invoke(r);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
            }
            return searchResults;
        }
    }

    /// <summary>
    /// Class:IkeaStock
    /// Information on the current and forecasting stock quantity
    /// </summary>
    public class IkeaStock
    {
        string _ShopName = string.Empty;
        string _ValidDate = string.Empty;
        int _availableStock = 0;
        /// <summary>
        /// Forecast quantities keyed by each forecast's trimmed validDate text.
        /// </summary>
        Dictionary<string, int> _forcast = new Dictionary<string, int>();
        //这里很明显的提示了，这里的buCode就是shop code, #define the business type
        static Dictionary<int, string> _dic;
        int _shopCode;

        static IkeaStock()
        {
            _dic = new Dictionary<int, string>();
            _dic.Add(448, "港北"); _dic.Add(887, "新三郷");
            _dic.Add(486, "神戸"); _dic.Add(447, "船橋");
            _dic.Add(496, "鶴浜"); _dic.Add(189, "福岡新宮");
        }

        public IkeaStock(System.Xml.XmlNode shop)
        {
            // This is outside the try, so a missing buCode attribute or a non-numeric value throws
            // from the constructor; a code that is not in _dic leaves ShopName empty.
            _shopCode = Convert.ToInt32(shop.Attributes["buCode"].Value);
            if (_dic.ContainsKey(_shopCode)) _ShopName = _dic[_shopCode];
            try
            {
                System.Xml.XmlNode stock = null;
                // Takes the first "stock" child; if none matches, stock is the last child and the
                // reads below normally fail into the catch.
                for (int j = 0; j < shop.ChildNodes.Count; j++)
                {
                    stock = shop.ChildNodes[j];
                    if (stock.Name.Trim() == "stock") break;
                }
                // Fields are read in order, so a failure stops at that point: if availableStock
                // parses but validDate is missing, the quantity is kept with an empty date and no
                // forecasts are read.
                _availableStock = Convert.ToInt32(stock.SelectSingleNode("availableStock").InnerText);
                _ValidDate = stock.SelectSingleNode("validDate").InnerText;
                System.Xml.XmlNode fNode = stock.SelectSingleNode("forecasts");
                foreach (System.Xml.XmlNode fd in fNode)
                {
                    SetForcast(fd);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Adds one forecast entry. If validDate is missing, nothing is added. If only the quantity
        /// fails to parse, the date is added with 0.
        /// </summary>
        private void SetForcast(System.Xml.XmlNode node)
        {
            string date = string.Empty;
            int stock = 0;
            try
            {
                date = node.SelectSingleNode("validDate").InnerText.Trim();
                stock = Convert.ToInt32(node.SelectSingleNode("availableStock").InnerText.Trim());
            }
            catch
            {
            }
            // A repeated date makes Add throw; that escapes to the constructor's catch and skips
            // every later forecast.
            if (date != string.Empty) _forcast.Add(date, stock);
        }

        public string ShopName { get { return _ShopName; } }
        /// <summary>
        /// Builds a new dictionary on each read, with the current (_ValidDate, _availableStock)
        /// pair first and then the forecasts. ToDictionary throws ArgumentException if a forecast
        /// date equals _ValidDate.
        /// </summary>
        public Dictionary<string, int> StockInfo
        {
            get
            {
                Dictionary<string, int> current = new Dictionary<string, int>();
                current.Add(_ValidDate, _availableStock);
                return current.Concat(_forcast).ToDictionary(e => e.Key, e => e.Value);
            }
        }
    }
}
