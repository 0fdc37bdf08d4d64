using System;
using System.Linq;
using HtmlAgilityPack;

namespace Velnefen.Search.Ikea
{
    /// <summary>
    /// The shop's product categories, listed on its all-products page.
    /// </summary>
    public class IkeaCategory
    {
        /// <summary>
        /// The address of the category page whose name is the keywords, or an empty string.
        /// </summary>
        public static string Path(string keywords)
        {
            HtmlDocument doc = new HtmlDoc().Get(Ikea.Site("jp") + "/catalog/allproducts/");
            HtmlNodeCollection anchors = doc == null ? null : doc.DocumentNode.SelectNodes("//a[@href]");
            HtmlNode anchor = anchors == null ? null : anchors.FirstOrDefault(a => HtmlDoc.Decode(a.InnerText).Trim() == keywords.Trim());
            if (anchor == null)
                return string.Empty;
            return new Uri(new Uri(Ikea.Site(string.Empty)), anchor.Attributes["href"].Value).AbsoluteUri;
        }
    }
}
