/*
 * Reads one product from a Rakuten Japan search result and its product page. GetBrief takes the
 * name, link and price from a result node and stores an English translation of the Japanese name
 * in slot 0 of _reserveInfo. RefreshDetails then loads the page at _link, so it needs GetBrief to
 * have run first. From that page it reads the description (translated into slot 1), thumbnail
 * image links, the item id and the shop_bid value. GetExtendedInfo hands the _info dictionary,
 * filled by both steps, to the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Velnefen.Search;
using HtmlAgilityPack;

namespace Velnefen.Search.Rakuten
{
    internal class RakutenJpRecord : Record
    {
        private string _shop_bid = string.Empty;

        public RakutenJpRecord(ISearch engine)
            : base(engine)
        {
            // Three slots: slot 0 takes the translated name and slot 1 the translated description;
            // slot 2 is never written in this class.
            _reserveInfo = new string[3];
        }

        public RakutenJpRecord(ISearch engine, string category)
            : this(engine)
        {
            _category = category;
        }

        public override bool GetBrief(HtmlNode node)
        {
            // Without this text div no field is set here, and the result rests on the base call
            // alone.
            HtmlNode itemText = node.SelectSingleNode(".//div[@class = \"rsrSResultItemTxt\"]");
            if (itemText != null)
            {
                HtmlNode anchorProduct = itemText.SelectSingleNode(".//a[@href]");
                if (anchorProduct != null)
                {
                    // The name and URL go both into their fields and into _info under the keys
                    // GetExtendedInfo exposes.
                    _info["Name"] = _name = anchorProduct.InnerText.Trim();
                    _info["URL"] = _link = anchorProduct.Attributes["href"].Value;
                }
                // The price is searched from the whole result node, not just the text div.
                HtmlNode priceParagraph = node.SelectSingleNode(".//p[@class = \"price\"]");
                if (priceParagraph != null)
                {
                    anchorProduct = priceParagraph.SelectSingleNode(".//a[@href]");
                    // Strips the yen sign so only the number remains; a price paragraph with no
                    // link gives its own text.
                    _price = HtmlDoc.Decode((anchorProduct ?? priceParagraph).InnerText).Replace("円", "").Trim();
                }
                // Runs whenever the text div exists, even when no product link was found.
                _reserveInfo[0] = _translator.TranslateText(Name, "ja", "en");
            }
            return base.GetBrief(node);
        }

        public override bool RefreshDetails()
        {
            bool success = false;
            // A local copy is passed by ref, so _link itself cannot be changed by the fetch.
            string uri = _link;
            try
            {
                HtmlDocument htmldoc = this.htmldoc.Get(ref uri, Engine.Encoding);
                if (htmldoc == null || htmldoc.DocumentNode == null)
                {
                    // An empty exception sends control to the catch, so the method returns false.
                    throw new Exception();
                }
                // A page with no head or body throws here and also ends in the catch with false.
                HtmlNode htmlHead = htmldoc.DocumentNode.SelectSingleNode("//html[1]//head");
                HtmlNode metaDesc = htmlHead.SelectSingleNode(".//meta[@name = \"description\"]");
                if (metaDesc != null && metaDesc.Attributes.Contains("content"))
                {
                    _description = HtmlDoc.Decode(metaDesc.Attributes["content"].Value.Trim());
                    _reserveInfo[1] = _translator.TranslateText(_description, "ja", "en");
                }

                HtmlNode htmlBody = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNodeCollection anchors = htmlBody.SelectNodes(".//a[@href]");
                foreach (HtmlNode anchor in anchors)
                {
                    if (anchor.Attributes["href"].Value.StartsWith("http://thumbnail")
                       && anchor.ParentNode != null
                       && anchor.ParentNode.Name.Equals("td")
                       && anchor.ChildNodes.FindFirst("img") != null)
                    {
                        _imageUri.Add(anchor.Attributes["href"].Value);
                    }
                }
                // Success is set before the item_id and shop_bid lookups, so a page without those
                // inputs still counts as loaded.
                success = true;
                HtmlNode inputItemId = htmlBody.SelectSingleNode(".//input[@name = \"item_id\"]");
                if (inputItemId != null && inputItemId.Attributes.Contains("value"))
                {
                    // The item id is kept both as the OTHER code and as the "Featured Code" entry.
                    _info["Featured Code"] = _id[Code.OTHER] = inputItemId.Attributes["value"].Value;
                }
                HtmlNode inputShopBid = htmlBody.SelectSingleNode(".//input[@name = \"shop_bid\"]");
                if (inputShopBid != null && inputShopBid.Attributes.Contains("value"))
                {
                    _shop_bid = inputShopBid.Attributes["value"].Value;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(_link);
                Debug.WriteLine(ex.ToString());
            }
            return success;
        }

        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            // The base call gets reference as an out argument and must assign it again before
            // returning.
            reference = _info;
            return base.GetExtendedInfo(out reference);
        }

    }
}
