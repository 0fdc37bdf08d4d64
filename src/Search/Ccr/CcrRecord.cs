using System;
using System.Diagnostics;
using System.Linq;
using HtmlAgilityPack;

namespace Velnefen.Search.Ccr
{
    /// <summary>
    /// Record for one CCR product: the listing cell gives its link and title, the product page the
    /// rest, kept in the extended info under the engine's column names.
    /// </summary>
    public class CcrRecord : Record
    {
        /// <summary>
        /// Columns read from the product page's th/td rows, with the label each row carries there;
        /// the others are named on the page as in the column list.
        /// </summary>
        private static readonly string[,] _labels = new string[,] {
            { "アーティスト", "演出者" },
            { "価格", "售價" },
            { "在庫有無", "庫存狀況" },
            { "產品條碼", "產品條碼" },
            { "產品編號", "產品編號" },
            { "發行公司", "發行公司" },
            { "發行日期", "發行日期" },
            { "發行類型", "發行類型" },
            { "內裝片數", "內裝片數" },
            { "專輯簡介", "專輯簡介" },
            { "專輯曲目", "專輯曲目" } };

        public CcrRecord(ISearch engine)
            : base(engine)
        {
        }

        /// <summary>
        /// Reads a listing cell: a td holding div.g_article with the product's link and title.
        /// </summary>
        public override bool GetBrief(HtmlNode node)
        {
            HtmlNodeCollection anchors = node.SelectNodes(".//div[@class = \"g_article\"]//a[@href]");
            if (anchors != null)
            {
                _link = new Uri(new Uri(Engine.Site), HtmlDoc.Decode(anchors[0].Attributes["href"].Value)).AbsoluteUri;
                HtmlNode title = anchors.FirstOrDefault(a => a.InnerText.Trim().Length > 0);
                if (title != null)
                    _name = HtmlDoc.Decode(title.InnerText).Trim();
            }
            return base.GetBrief(node);
        }

        /// <summary>
        /// Fetches the product page: the title in h1, the image in div.goods_pic and each labelled
        /// th/td row.
        /// </summary>
        public override bool RefreshDetails()
        {
            bool success = false;
            try
            {
                HtmlDocument doc = htmldoc.Get(_link);
                HtmlNode body = doc == null ? null : doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNode h1 = body == null ? null : body.SelectSingleNode(".//h1");
                if (h1 == null)
                    throw new Exception("no product page");

                _name = HtmlDoc.Decode(h1.InnerText).Trim();
                HtmlNode img = body.SelectSingleNode(".//div[@class = \"goods_pic\"]//img[@src]");
                if (img != null)
                    _imageUri.Add(new Uri(new Uri(_link), img.Attributes["src"].Value).AbsoluteUri);

                for (int i = 0; i < _labels.GetLength(0); i++)
                {
                    HtmlNode td = body.SelectSingleNode(string.Format(".//tr[th = \"{0}\"]/td", _labels[i, 1]));
                    if (td != null)
                        _info[_labels[i, 0]] = HtmlDoc.Decode(td.InnerText).Trim();
                }
                _price = _info["価格"];
                _stock = _info["在庫有無"];
                _description = _info["專輯簡介"];
                _id[Code.EAN] = _info["產品條碼"];

                _info["タイトル"] = _name;
                _info["画像URL"] = string.Join(" ", _imageUri);
                _info["URL"] = _link;
                success = true;
            }
            catch (Exception e)
            {
                Debug.WriteLine(_link);
                Debug.WriteLine(e.ToString());
            }
            return success;
        }
    }
}
