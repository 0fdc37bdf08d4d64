using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Velnefen.Search
{
    /// <summary>
    /// An XML element holding a category's attributes (such as name and url) with subcategories as
    /// child elements.
    /// </summary>
    public class SiteCategory : XmlElement
    {
        private IDictionary<string, string> _sortByTag = new Dictionary<string, string>();

        /// <summary>
        /// Deep copy of the given node's attributes and children into a new element owned by the
        /// same document.
        /// </summary>
        public SiteCategory(XmlNode ele)
            : base("", ele.Name, "", ele.OwnerDocument)
        {
            foreach (XmlAttribute att in ele.Attributes)
            {
                XmlAttribute newAtt = (XmlAttribute)att.Clone();
                Attributes.Append(newAtt);
            }
            if (null != ele.ChildNodes)
            {
                foreach (XmlNode n in ele.ChildNodes)
                {
                    XmlNode sub = n.Clone();
                    AppendChild(sub);
                }
            }
        }
        public SiteCategory(XmlDocument xml, string name)
            : base("", name, "", xml)
        {
        }
        public string this[string attr]
        {
            // Missing attributes read as an empty string, never null.
            get { if (null != Attributes[attr]) { return Attributes[attr].Value; } else return String.Empty; }
            set
            {
                SetAttribute(attr, value);
            }
        }
        public string this[int attr]
        {
            get { if (null != Attributes[attr]) { return Attributes[attr].Value; } else return String.Empty; }
        }

        private new XmlAttributeCollection Attributes
        {
            get
            {
                return base.Attributes;
            }
        }
        public IDictionary<string, string> SortByTag
        {
            get { return _sortByTag; }
            set { _sortByTag = value; }
        }

        /// <summary>
        /// List of sub-category, is for Auto-generated code use.
        /// </summary>
        public List<SiteCategory> SubCategory
        {
            get
            {
                // Builds fresh copies on every access, so changes to returned items do not affect
                // this element's children. Only child elements are categories; comments and text
                // are passed over.
                List<SiteCategory> _subCategory = new List<SiteCategory>();
                for (XmlNode n = this.FirstChild; n != null; n = n.NextSibling)
                {
                    if (n.NodeType == XmlNodeType.Element)
                    _subCategory.Add(new SiteCategory(n));
                }
                return _subCategory;
            }
        }

        /// <summary>
        /// Tree depth.
        /// </summary>
        public int Depth
        {
            // Leaf is depth 1; each access copies the subtree repeatedly, so cost grows quickly
            // with tree size.
            get
            {
                if (this.SubCategory.Count == 0)
                    return 1;
                else
                    return this.SubCategory.Select(c => c.Depth).Max() + 1;
            }
        }

        /// <summary>
        /// Get first occurrence  of category in level.
        /// </summary>
        /// <param name="cat">Categories to search.</param>
        /// <param name="name">Name to search.</param>
        /// <param name="level">Element name of the level.</param>
        public static SiteCategory Get(IEnumerable<SiteCategory> cat, string name, string level)
        {
            SiteCategory result = null;
            foreach (SiteCategory subcat in cat)
            {
                // Matches both the name attribute and the element name (the level tag); name and
                // level must not be null.
                if (name.Equals(subcat["name"]) && level.Equals(subcat.Name))
                {
                    return subcat;
                }
                if (subcat.ChildNodes.Count > 0)
                {
                    // Depth-first: a child subtree is fully searched before the next sibling.
                    result = Get(subcat.SubCategory, name, level);
                }
                if (result != null) break;
            }
            return result;
        }

        /// <summary>
        /// Get first occurrence  of category in whole tree search.
        /// </summary>
        /// <param name="cat">Categories to search.</param>
        /// <param name="name">Name to search.</param>
        public static SiteCategory Get(IEnumerable<SiteCategory> cat, string name)
        {
            SiteCategory result = null;
            foreach (SiteCategory subcat in cat)
            {
                if (name.Equals(subcat["name"]))
                {
                    return subcat;
                }

                if (subcat.ChildNodes.Count > 0)
                {
                    result = Get(subcat.SubCategory, name);
                }
                if (result != null) break;
            }
            return result;
        }

        /// <summary>
        /// Get category by category url.
        /// </summary>
        /// <param name="cat">List of SiteCategory</param>
        /// <param name="url">Category url</param>
        public static SiteCategory GetByUrl(IEnumerable<SiteCategory> cat, string url)
        {
            SiteCategory result = null;
            foreach (SiteCategory subcat in cat)
            {
                if (url.Equals(subcat["url"]))
                {
                    return subcat;
                }

                if (subcat.ChildNodes.Count > 0)
                {
                    result = GetByUrl(subcat.SubCategory, url);
                }
                if (result != null) break;
            }
            return result;
        }


    }

}
