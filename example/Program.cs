// A caller of the library: loads an engine's category tree, then lists a category's products.
//   mono Example.exe <rakuten|rakutenjp|ccr|wristwatch> <category url>
using System;
using System.Collections.Generic;
using Velnefen.Search;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // engine stays null unless there are exactly two arguments and the first names one of
            // the four engines. The empty string used otherwise matches no case, so a wrong count
            // also ends at the usage message.
            Search engine = null;
            switch (args.Length == 2 ? args[0] : "")
            {
                case "rakuten": engine = new Velnefen.Search.Rakuten.Rakuten(); break;
                case "rakutenjp": engine = new Velnefen.Search.Rakuten.RakutenJp(); break;
                case "ccr": engine = new Velnefen.Search.Ccr.Ccr(); break;
                case "wristwatch": engine = new Velnefen.Search.Wristwatch.Wristwatch(); break;
            }
            if (engine == null)
            {
                Console.Error.WriteLine("usage: mono Example.exe <rakuten|rakutenjp|ccr|wristwatch> <category url>");
                return 2;
            }

            // The bool from LoadCategory is not used, and the category listing prints whatever
            // lists the engine holds afterward.
            engine.LoadCategory();
            Console.WriteLine("Categories of {0}:", engine.Site);
            Print(engine.MainCategories, 1);
            Print(engine.SubCategories, 1);

            Console.WriteLine("Products of {0}:", args[1]);
            // Do returns the records for the category url given as the second argument, and each
            // record's extended info is printed key by key under its name.
            foreach (Record record in engine.Do(new Condition { Category = args[1] }))
            {
                IDictionary<string, string> info;
                record.GetExtendedInfo(out info);
                Console.WriteLine("- {0}", record.Name);
                foreach (KeyValuePair<string, string> pair in info)
                    Console.WriteLine("    {0}: {1}", pair.Key, pair.Value);
                Console.WriteLine("    translated name: {0}", record.Reserve[0]);
            }
            return 0;
        }

        private static void Print(IEnumerable<SiteCategory> categories, int depth)
        {
            foreach (SiteCategory category in categories)
            {
                // The count appears in parentheses only when the attribute is non-empty. An absent
                // attribute reads as an empty string.
                string count = category["count"].Length > 0 ? " (" + category["count"] + ")" : "";
                // Indentation is two spaces per depth, so main categories at depth 1 get two
                // spaces and their children four, as the recursion below descends.
                Console.WriteLine("{0}{1}{2} {3}", new string(' ', depth * 2), category["name"], count, category["url"]);
                Print(category.SubCategory, depth + 1);
            }
        }
    }
}
