/*
 * Provider keeps one offer's id, name, link, price, stock, shipping and condition in protected
 * fields that subclasses fill. It exposes them through get-only properties, most of them virtual
 * so subclasses can override them, and only Level can be set. CompareByPrice gives an
 * ascending-price ordering for sorts. ProviderSummary is a plain holder for new and used offer
 * counts, their lowest price strings, a condition and a link.
 */
using System;
using System.Windows.Forms;
using HtmlAgilityPack;

namespace Velnefen.Search
{
    public class Provider : IProvider
    {
        /// <summary>
        /// Set only by the ISearch constructor; the parameterless constructor leaves Engine null.
        /// </summary>
        protected ISearch _engine = null;
        protected string _id = string.Empty;
        protected string _name = string.Empty;
        protected string _link = string.Empty;
        protected string _price = string.Empty;

        protected string _stock = string.Empty;
        protected string _shipping = string.Empty;
        protected string _condition = string.Empty;

        private int _level = 1;

        public Provider() { }
        public Provider(ISearch engine)
        {
            _engine = engine;
        }

        public virtual ISearch Engine { get { return _engine; } }
        public string Stock { get { return _stock; } }
        public string Shipping { get { return _shipping; } }
        public string ID { get { return _id; } }
        public virtual int Level { get { return _level; } set { _level = value; } }
        public virtual string Name { get { return _name; } }
        public virtual string Price { get { return _price; } }
        public virtual string Uri { get { return _link; } }
        public virtual string Condition { get { return _condition; } }

        /// <summary>
        /// Usable as a Comparison for List.Sort. Each Price string goes through HtmlDoc.ScrapeValue
        /// and then double.Parse, so a price that yields unparseable text throws. For example,
        /// prices scraped to 1200 and 980 return 1, which puts the second provider first.
        /// </summary>
        public static int CompareByPrice(Provider x, Provider y)
        {
            double px = double.Parse(HtmlDoc.ScrapeValue(x.Price));
            double py = double.Parse(HtmlDoc.ScrapeValue(y.Price));
            if (px == py) return 0;
            if (px < py) return -1;
            return 1;
        }
    }

    public class ProviderSummary
    {
        private string new_lowest_price = string.Empty;
        private string used_lowest_price = string.Empty;
        private int new_number = 0;
        private int used_number = 0;
        private string link = string.Empty;
        private string _condition = string.Empty;//new used

        public string UsedCondition { get { return _condition; } set { _condition = value; } }
        public string Url { get { return link; } set { link = value; } }
        public string NewLowestPrice { get { return new_lowest_price; } set { new_lowest_price = value; } }
        public string UsedLowestPrice { get { return used_lowest_price; } set { used_lowest_price = value; } }
        public int NewNumber { get { return new_number; } set { new_number = value; } }
        public int UsedNumber { get { return used_number; } set { used_number = value; } }
    }
}
