using System;
using System.Diagnostics;
using HtmlAgilityPack;

namespace Velnefen.Search.Ikea
{
    /// <summary>
    /// One IKEA product, read from its page: the name in the element with id "name", the price in
    /// the one with id "price1".
    /// </summary>
    public class IkeaRecord : Record
    {
        public IkeaRecord(string url)
        {
            _link = url;
            try
            {
                HtmlDocument doc = htmldoc.Get(url);
                HtmlNode name = doc.DocumentNode.SelectSingleNode("//*[@id = \"name\"]");
                HtmlNode price = doc.DocumentNode.SelectSingleNode("//*[@id = \"price1\"]");
                if (name != null)
                    _name = HtmlDoc.Decode(name.InnerText).Trim();
                if (price != null)
                    _price = HtmlDoc.Decode(price.InnerText).Trim();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString(), url);
            }
        }

        /// <summary>
        /// True when the page gave a product name.
        /// </summary>
        public bool isValid
        {
            get { return _name.Length > 0; }
        }
    }
}
