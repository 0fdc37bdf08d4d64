/*
 * Base record for a search engine's results. It holds identity codes, name, link, price, stock,
 * images and shop data that subclasses fill. Constructing with an engine gives _info one empty
 * entry per column in the engine's RecordColumn. The subclass then overrides GetBrief and
 * RefreshDetails to populate the fields. Static helpers choose local image folders and file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

using HtmlAgilityPack;
using System.Xml;
using System.Diagnostics;
using System.Drawing;

using Velnefen.Search;


namespace Velnefen.Search
{
    [Serializable]
    public class Record : IRecord
    {
        // Required: 記錄擷取自哪個搜尋引擎
        protected ISearch _engine;
        // Optional: 用於翻譯地圖(日文產品過長時怕被遮蔽，提供中文翻譯版本)
        protected Translate.Translator _translator = new Translate.Translator();
        /// <summary>
        /// HtmlDoc object, to request a document with a given url.
        /// </summary>
        protected HtmlDoc htmldoc = new HtmlDoc();
        /// <summary>
        /// Every code type starts out present with an empty value, so reading by any Code key finds
        /// an entry.
        /// </summary>
        protected IDictionary<Code, string> _id = new Dictionary<Code, string>(){{Code.ASIN, String.Empty},
                                                                                {Code.ISBN, String.Empty},
                                                                                {Code.EAN, String.Empty},
                                                                                {Code.UPC, String.Empty},
                                                                                {Code.OTHER, String.Empty}};
        protected string _rank = String.Empty;
        protected string _weight = String.Empty;
        protected string _brand = String.Empty;
        protected string _name = String.Empty;
        protected string _link = String.Empty;
        protected string _price = String.Empty;
        protected string _description = String.Empty;
        protected string _category = String.Empty;
        protected string _associateTag = String.Empty;
        protected List<string> _imageUri = new List<string>();
        protected List<Provider> _shops = new List<Provider>();
        protected ProviderSummary _summary = new ProviderSummary();
        protected string _stock = String.Empty;

        protected IDictionary<String, String> _info = new Dictionary<String, String>();

        /// <summary>
        /// Ten spare text slots, exposed unchanged through Reserve.
        /// </summary>
        protected string[] _reserveInfo = new string[] { String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty };
        protected string _shipping = String.Empty;


        public Record()
        {
            // Forces a full garbage collection each time any Record is constructed, through every
            // constructor chain.
            System.GC.Collect();
        }
        public Record(ISearch engine) : this ()
        {
            _engine = engine;
            // Seeds one empty value for each engine column. A repeated column name would make
            // Dictionary.Add throw.
            foreach (string key in Engine.RecordColumn)
                _info.Add(key, String.Empty);
        }

        public Record(ISearch engine, string url)
            : this(engine)
        {
            this._link = url;
            Debug.WriteLine(_link, "[Record]");
        }
        public string Rank
        {
            get
            {
                return _rank;
            }
        }
        public string Shipping { get { return _shipping; } }
        public string Category {
            get
            {
                return _category;
            }
        }
        public string[] Reserve { get { return _reserveInfo; } }

        public virtual ISearch Engine { get { return _engine; } }
        public virtual IDictionary<Code, String> ID { get { return _id; } }
        public virtual string Brand { get { return _brand; } }
        public virtual string Name { get { return _name; } }
        public virtual string Price { get { return _price; } }
        /// <summary>
        /// Appends the tag as an extra query parameter. For example, link "p?x=1" and tag "t=a"
        /// give "p?x=1&amp;t=a".
        /// </summary>
        public virtual string AssociatedUri { get { return _associateTag.Length == 0 ? _link : _link + '&' + _associateTag; } }
        public virtual string Uri { get { return _link; } }

        public virtual string Stock
        {
            get
            {
                return _stock;
            }
        }   

        // Optional: 
        public virtual string Description { get { return _description; } }
        //List of Image Links
        public virtual List<string> ImageLinks { get { return _imageUri; } }
        //List of Shops
        public virtual List<Provider> ShopList { get { return _shops; } }
        public virtual ProviderSummary Summary { get { return _summary; } }
        public virtual string Weight { get { return _weight; } }

        protected void AddShop(Provider p)
        {
            _shops.Add(p);
        }

        /** 
         * Method: GetExtendedInfo
         * Output: Dict
         * Discription: output the extended info
         */
        public virtual Boolean GetExtendedInfo(out IDictionary<String, String> reference)
        {
            // Hands out the live dictionary, not a copy. It returns true whenever any column keys
            // exist, even if every value is empty.
            reference = _info;
            return _info.Count > 0;

        }

        /** 
         * Method: StockShopInfo
         * Input: string
         * Descriptioon: no implementation in the base record
         * 
        */        
        public virtual void StockShopInfo(string uri, string referer = "")
        {
            return;
        }
        /** 
         * Method: GetBrief
         * Input: Node
         * Descriptioon: no such implementation, work with ScrapForm scrapeNode()
         */        
        public virtual Boolean GetBrief(HtmlNode node)
        {
            // The base version does not read the node. It only reports whether a subclass has
            // already set both name and link.
            if (_name.Length == 0 || _link.Length == 0)
            {
                Debug.WriteLine("[GetBrief:_name]" + _name);
                Debug.WriteLine("[GetBrief:_link]" + _link);
                Debug.WriteLine("[GetBrief:_price]" + _price);
                return false;
            }

            return true;
        }
        public virtual Boolean GetBrief(XmlNode node)
        {
            if (_name.Length == 0 || _link.Length == 0)
            {
                Debug.WriteLine("[GetBrief:_name]" + _name);
                Debug.WriteLine("[GetBrief:_link]" + _link);
                Debug.WriteLine("[GetBrief:_price]" + _price);
                return false;
            }

            return false;
        }
        /** 
         * Method: RefreshDetails
         * Method: 實作各搜尋引擎的抓取頁面的細項商品資訊
         */
        public virtual Boolean RefreshDetails()
        {
            Debug.WriteLine("[Debug:RefreshDetails]");
            // The base record fetches no details and reports failure.
            return false;
        }

        //處理 image 資料夾超過2000筆路徑串接
        public static string GetFilePath(string base_path="./img", int max=2000)
        {
            // The first folder tried is base_path + "1". If ./img1 holds 2000 files and ./img2
            // holds 10, the result is ./img2. A missing folder is created and returned.
            int index = 0;
            string path = base_path + index.ToString();
            string[] entries = null;
            do
            {
                index++;
                path = base_path + index.ToString();
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    break;
                }
                entries = Directory.GetFiles(path);
            } while (entries.Length >= max);
               
            return path;
        }

        public static string ImageLocalPath(string url)
        {

            // The file name is the last URL segment, lowercased, with "%" and "_" removed. For
            // example, ".../Cover_A%20.JPG" becomes "covera20.jpg".
            string[] uris = url.Split('/');
            string base_path = string.Empty;
            string file_name = uris[uris.Length - 1];
            string naming = string.Empty;

            //處理 localfile 不能有 %_
            file_name = file_name.ToLower().Replace("%", "");
            file_name = file_name.Replace("_", "");
            uris = file_name.Split('.');
            // The parts before the last dot are joined without dots, so "a.b.png" gives "ab".
            for (int i = 0; i < uris.Length - 1; i++)
                naming += uris[i];
            // A name with no characters before the extension draws its characters from the
            // extension.
            string letters = naming.Length > 0 ? naming : uris[uris.Length - 1];
            // A new Random is made on each call. Each pass appends one random letter taken from
            // the name.
            Random rd = new Random();

            do
            {
                int index = rd.Next(letters.Length);
                char ch = letters[index];
                naming += ch.ToString();

                // The loop keeps lengthening the name until no such file exists. GetFilePath runs
                // on every pass and may create a folder each time.
                file_name = naming + "." + uris[uris.Length - 1];
                base_path = GetFilePath() + "/" + file_name;
            } while (File.Exists(base_path));
            
            return base_path;

        }
        public Bitmap GetImage(string url)
        {
            Bitmap img = htmldoc.GetImage(url);
            // The URL is recorded only when the image loads, and only once per URL.
            if (img != null && !_imageUri.Contains(url))
                _imageUri.Add(url);
            return img;
        }
    }
}
