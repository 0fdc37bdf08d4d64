/*
 * Holds the settings for one search: a CondStatus starting at CondCategory, a category, an ASin, a
 * result limit starting at 1 and a list of keys.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Velnefen.Search
{
    public class Condition
    {
        private int limit = 1;
        private string category = string.Empty;
        private string asin = string.Empty;
        private CondStatus status = CondStatus.CondCategory;
        private List<string> keys = new List<string>();

        public CondStatus Status { get { return status; } set { status = value; } }
        public string ASin { get { return asin; } set { asin = value; } }
        public string Category { get { return category; } set { category = value; } }
        public int Limit { get { return limit; } set { limit = value; } }
        /// <summary>
        /// The setter stores the given list reference as is, so a null assigned here is what later
        /// readers of Keys get.
        /// </summary>
        public List<string> Keys { get { return keys; } set { keys = value; } }
    }
}
