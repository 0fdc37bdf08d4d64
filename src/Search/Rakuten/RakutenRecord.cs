/*
 * Reads one product from Rakuten search results and its English-language detail page. GetBrief
 * skips advertisement tiles, then takes the link and name from the first "searchProductLink"
 * anchor and the price from the first "searchPrice" span. It stores a Japanese translation of the
 * name in slot 0 of _reserveInfo. RefreshDetails loads the page at _link and collects every div
 * once. Three private helpers look up a div by id in that list to get the category, manufacturer,
 * ISBN, UPC and sales rank. It also reads the description (translated into slot 1), a fallback
 * price, image sources and a sold-out marker. GetExtendedInfo then fills _info from these fields.
 */
using System;
using Velnefen.Search;
using HtmlAgilityPack;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace Velnefen.Search.Rakuten
{
    internal class RakutenRecord : Record
    {

        private string _Manufacturer = string.Empty;

        public RakutenRecord(ISearch engine)
            : base(engine)
        {
            // Slot 0 holds the translated name and slot 1 the translated description.
            _reserveInfo = new string[3];
        }

        public RakutenRecord(ISearch engine, string category)
            : this(engine)
        {
            _category = category;
        }

        public override bool GetBrief(HtmlNode node)
        {
            try
            {
         
                // A tile whose first div starts with an image whose alt is "advertisement" returns
                // false at once, without calling the base method.
                if (node.SelectSingleNode("./div[1]/img[1]") != null && node.SelectSingleNode("./div[1]/img[1]").Attributes.Contains("alt") && node.SelectSingleNode("./div[1]/img[1]").Attributes["alt"].Value.Equals("advertisement"))
                {
                    return false; 
                }

                // HtmlAgilityPack's SelectNodes returns null when nothing matches. The foreach
                // then throws, the catch logs it, and whatever fields were set so far are kept.
                foreach (HtmlNode anchor in node.SelectNodes(".//a"))
                {
                    if (anchor.Attributes.Contains("class") && anchor.Attributes["class"].Value.Equals("searchProductLink"))
                    {
                        // The href is relative, so it is joined to Engine.Site by plain string
                        // concatenation.
                        this._link = Engine.Site + anchor.Attributes["href"].Value;
                        this._name = anchor.InnerText.Trim();
                        break;
                    }
                }
                foreach (HtmlNode span in node.SelectNodes(".//span"))
                {
                    if (span.Attributes.Contains("class") && span.Attributes["class"].Value.Equals("searchPrice"))
                    {
                        this._price = span.InnerText.Trim();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
            // Runs even after a parse failure in the try block.
            _reserveInfo[0] = _translator.TranslateText(Name, "en", "ja");
            return base.GetBrief(node);
        }

        public override bool RefreshDetails()
        {
            bool success = false;
            Debug.WriteLine("[Details:" + _link + "]");
            try
            {
                HtmlDocument docDetails = this.htmldoc.Get(_link);
                if (docDetails == null || docDetails.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodyNode = docDetails.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // All divs are gathered once and handed to the helpers, so each lookup scans this
                // list rather than querying the page again.
                HtmlNodeCollection divs = bodyNode.SelectNodes(".//div");
                this._category = _GetCategory(divs, "divBreadCrumbs");
                this._Manufacturer = _GetSummaryMfg(divs, "ProductSummary_divMfgLink");

                // The div text keeps its label, so it is stripped after decoding. For example,
                // "ISBN-10: 0123456789" becomes "0123456789". A missing div gives an empty string.
                ID[Code.ISBN] = HtmlDoc.Decode(_GetSummary(divs, "ProductSummary_divISBN10")).Replace("ISBN-10:", "").Trim();
                ID[Code.UPC] = HtmlDoc.Decode(_GetSummary(divs, "ProductSummary_divUPC")).Replace("UPC:", "").Trim();
                _rank = HtmlDoc.Decode(_GetSummary(divs, "divSalesRank")).Trim();
                foreach (HtmlNode div in divs)
                {
                    if (div.Id != null && div.Id.Equals("divDescription"))
                    {
                        this._description = div.InnerText.Trim();
                        break;
                    }
                }
                _reserveInfo[1] = _translator.TranslateText(this._description, "en", "ja");

                // A price found by GetBrief is kept, and the detail page is searched only when
                // none was found.
                if (Price.Length == 0)
                {
                    HtmlNode divMainTotalPrice = bodyNode.SelectSingleNode(".//div[@id = \"trMainTotalPrice\"]");
                    if (divMainTotalPrice != null)
                    {
                        HtmlNode spanMainTotalPrice = divMainTotalPrice.SelectSingleNode(".//span[@id = \"spanMainTotalPrice\"]");
                        if (spanMainTotalPrice != null)
                        {
                            _price = spanMainTotalPrice.InnerText;
                        }
                    }
                    else
                    {
                        // The TLTS box is tried only when the total-price div is missing entirely,
                        // not when that div exists without its span.
                        HtmlNode divMainTLTSBoxPrice = bodyNode.SelectSingleNode(".//div[@id = \"trMainTLTSBox\"]");
                        if (divMainTLTSBoxPrice != null)
                        {
                           
                            HtmlNode spanTLTSBoxPrice = divMainTLTSBoxPrice.SelectSingleNode(".//span[@id = \"spanTLTSBoxPrice\"]");
                            if (spanTLTSBoxPrice != null)
                            {
                                _price = spanTLTSBoxPrice.InnerText;
                            }
                        }
                    }
                }

                foreach (HtmlNode div in divs)
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("holder-image"))
                    {
                        foreach (HtmlNode image in div.SelectNodes(".//div").Where(
                            image => image.Attributes.Contains("class") && image.Attributes["class"].Value.Equals("item image")))
                        {
                            HtmlNode anchor = image.SelectSingleNode(".//img");
                            if (anchor != null)
                            {
                                // Uses the deferredsrc attribute when the img has no src.
                                string strImageUri = anchor.Attributes.Contains("src") ? anchor.Attributes["src"].Value : anchor.Attributes["deferredsrc"].Value;
                                _imageUri.Add(strImageUri);
                            }
                        }
                    }
                }

                IEnumerable<HtmlNode> sold = divs.Where(div => div.Id != null && div.Id.Equals("productSoldOutContainer"));
                // Only exactly one sold-out container marks the item as sold out; with none or
                // several, _stock keeps its old value.
                if (sold.Count() == 1)
                {
                    HtmlNode temp = sold.ToArray()[0];
                    Debug.WriteLine(temp.OuterHtml);
                    this._stock = "Sold Out";
                }
                // Reaching this point means the whole page parsed without an exception, and only
                // then does the method return true.
                success = true;
            }

            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }

            return success;
        }

        /// <summary>
        /// Needs exactly one div with the given id. It returns the content attribute of the first
        /// meta inside it, or an empty string otherwise.
        /// </summary>
        private string _GetSummaryMfg(HtmlNodeCollection divs, string aspect)
        {
            HtmlNode[] infoGeneralArray = divs.Where(
                  d => d.Id != null && d.Id.Equals(aspect)).ToArray();
            if (infoGeneralArray.Count() == 1
                       && infoGeneralArray[0].SelectSingleNode(".//meta") != null
                       && infoGeneralArray[0].SelectSingleNode(".//meta").Attributes.Contains("content"))
            {
                return infoGeneralArray[0].SelectSingleNode(".//meta").Attributes["content"].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Takes the text of the last link in the breadcrumb div. For example, links "Home",
        /// "Books" and "Fiction" give "Fiction". If the div holds no links, SelectNodes returns
        /// null, the indexing throws, and RefreshDetails' catch handles it.
        /// </summary>
        private string _GetCategory(HtmlNodeCollection divs, string aspect)
        {
            HtmlNode[] div_array = divs.Where(
                d => d.Id != null && d.Id.Equals(aspect)).ToArray();

            if (div_array.Count() == 1)
            {
                HtmlNodeCollection nodesAnchor = div_array[0].SelectNodes(".//a");
                return nodesAnchor[nodesAnchor.Count - 1].InnerText;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the whole inner text of the single div with that id, label included, so callers
        /// strip the label. With zero or several matches it returns an empty string.
        /// </summary>
        private string _GetSummary(HtmlNodeCollection divs, string aspect)
        {
            HtmlNode[] summary_array = divs.Where(
                        d => d.Id != null && d.Id.Equals(aspect)).ToArray();
            if (summary_array.Count() == 1)
            {
                return summary_array[0].InnerText;
            }
            return string.Empty;
        }

        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            _info["Name"] = _name;
            // The UPC is preferred when it is non-empty; otherwise the ISBN is used.
            _info["Featured Code"] = ((ID[Code.UPC].Length > 0) ? ID[Code.UPC].Trim() : ID[Code.ISBN].Trim());
            _info["URL"] = Uri;

            return base.GetExtendedInfo(out reference);
        }
    }
}
