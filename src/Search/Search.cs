/*
 * Base for per-site searchers. It holds site settings, the category tree and run state, and offers
 * virtual search operations whose defaults log and return empty results until a subclass overrides
 * them. Categories are kept in _Category by level, index 0 main and index 1 sub; ReadXml or
 * CategoryImport fills them, and the category properties and lookups read them. Progress reaches
 * listeners through the ProgressChanged overloads. Stop sets a volatile flag that jobs poll
 * through IsStopRequested, and NewRequst clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using Velnefen.IO;

namespace Velnefen.Search
{
    /// <summary>
    /// Base class implemented base of E-Commerce web site
    /// web searching.
    /// </summary>
    [XmlRoot("Search", IsNullable = false)]
    public class Search : ISearch, IXmlSerializable
    {
        private static System.Reflection.AssemblyTitleAttribute assemblyTitle;
        public static string TempPath;

        static Search()
        {
            // The executing assembly must carry an AssemblyTitleAttribute; TempPath is the system
            // temp folder plus that title and a trailing backslash, and it is created once per
            // process.
            assemblyTitle = ((System.Reflection.AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyTitleAttribute)));
            TempPath = string.Concat(Path.GetTempPath(), assemblyTitle.Title, @"\");

            if (!Directory.Exists(TempPath))
                Directory.CreateDirectory(TempPath);
        }

        
        /// <summary>
        /// One array per category level. MainCategories and SubCategories tolerate a missing level,
        /// while Category and SubCategory index level 0 directly.
        /// </summary>
        [XmlElement("Category")]
        protected List<SiteCategory[]> _Category = new List<SiteCategory[]>();
        /// <summary>
        /// Starts as Idle; read and written only under _myLock through Status.
        /// </summary>
        private SearchStatus _status = new SearchStatus { Value = SearchStats.Idle };
        

        protected object _myLock = new object();
        private int maxDegreeOfParallelism = 64;
        private string _site = string.Empty;
        private string _xmlName = string.Empty;
        private string _encoding = "UTF-8";
        
        #region >>> Protective Attributes <<<

        private Nation _area = Nation.JP;
        /// <summary>
        /// Store HTML from Web.
        /// </summary>
        protected HtmlDoc htmldoc = new HtmlDoc();

        /// <summary>
        /// Record column order of search result.
        /// </summary>
        protected List<string> _header = new List<string>();

        /// <summary>
        /// Setting and Configuration file.
        /// </summary>
        protected Ini _setting = new Ini(@"./setting.ini");

        /// <summary>
        /// List of category node.
        /// </summary>
        protected XmlDocument _CategoryNodeDoc = new XmlDocument();

        /// <summary>
        /// Last error message.
        /// </summary>
        private string _error = String.Empty;

        /// <summary>
        /// Volatile, so a Stop called from another thread is seen by a job polling IsStopRequested.
        /// </summary>
        private volatile bool _isStopRequested = false;
        #endregion

        public Search()
        {

            _isStopRequested = false;
            
            XmlDeclaration dec = _CategoryNodeDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            _CategoryNodeDoc.AppendChild(dec);
        }

        #region >> Common Methods <<
        /// <summary>
        /// Orders by the name attribute with string CompareTo; a missing name reads as an empty
        /// string and sorts first.
        /// </summary>
        protected int CompareByCategoryName(SiteCategory x, SiteCategory y)
        {
            return x["name"].CompareTo(y["name"]);
        }

        #endregion

        #region >>> Events <<<
        /// <summary>
        /// The public accessors forward to a private event, so listeners are only reached through
        /// the ProgressChanged overloads.
        /// </summary>
        public event EventHandler OnProgressChanged
        {
            add
            {
                ProgressChangedEvent += value;
            }
            remove
            {
                ProgressChangedEvent -= value;
            }
        }
        private event EventHandler ProgressChangedEvent;
        /// <summary>
        /// The overloads differ only in what goes into SearchEventArgs: a percentage alone, a
        /// percentage with a record, or a count with a record with Progress left unset; nothing is
        /// raised without subscribers.
        /// </summary>
        protected void ProgressChanged(double percentage)
        {
            if (ProgressChangedEvent != null)
            {
                SearchEventArgs args = new SearchEventArgs { Progress = percentage, Product = null };
                ProgressChangedEvent(this, args);
            }
        }

        protected void ProgressChanged(double percentage, Record rec)
        {
            if (ProgressChangedEvent != null)
            {
                SearchEventArgs args = new SearchEventArgs { Progress = percentage, Product=rec };
                ProgressChangedEvent(this, args);
            }
        }

        protected void ProgressChanged(int total, Record rec)
        {
            if (ProgressChangedEvent != null)
            {
                SearchEventArgs args = new SearchEventArgs { Count=total, Product = rec };
                ProgressChangedEvent(this, args);
            }   
        }

        protected void ProgressChanged(SearchEventArgs ev)
        {
            if (ProgressChangedEvent != null)
                ProgressChangedEvent(this, ev);
        }

        #endregion
        #region >>> Public Methods <<<

        /// <summary>
        /// Scrapes a category by its url attribute with no practical result limit; the work is done
        /// by the subclass's Do.
        /// </summary>
        public virtual List<Record> Scrap(SiteCategory category)
        {
            return Do(new Condition { Category = category["url"], Limit = Int32.MaxValue });
        }

        /// <summary>
        /// Called at the start of a job so that a Stop from an earlier run does not end the new
        /// one.
        /// </summary>
        protected void NewRequst()
        {
            _isStopRequested = false;
        }
        /// <summary>
        /// Break a running search job.
        /// </summary>
        public void Stop()
        {
            _isStopRequested = true;
        }

        public bool IsStopRequested
        {
            get { return _isStopRequested; }
            protected set { _isStopRequested = value; }
        }

        public string LastErrorMsg
        {
            get { return _error; }
            protected set { _error = value; }
        }
        public List<string> RecordColumn
        {
            get { return _header; }
        }

        /// <summary>
        /// The default returns null, not an empty sequence, so callers must check.
        /// </summary>
        public virtual IEnumerable<SiteCategory> Division(string keywords, Action<double> report)
        {
            return null;
        }

        /// <summary>
        /// Searches the tree under level 0 for the first L0 element whose name matches, and returns
        /// null when none matches; _Category must hold at least one level or the indexing throws.
        /// </summary>
        public virtual IEnumerable<SiteCategory> Category(string name)
        {
            SiteCategory target = SiteCategory.Get(_Category[0], name, "L0");
            if (target == null) return null;
            else return new List<SiteCategory> { target };

        }

        public virtual IEnumerable<SiteCategory> Category(SiteCategory category)
        {
            return new List<SiteCategory>();
        }

        /// <summary>
        /// The same search from level 0, but matching L1 elements, so sub-categories are found as
        /// descendants of main categories.
        /// </summary>
        public virtual IEnumerable<SiteCategory> SubCategory(string name)
        {
            SiteCategory target = SiteCategory.Get(_Category[0], name, "L1");
            if (target == null) return null;
            else return new List<SiteCategory> { target };
        }

        /// <summary>
        /// List top-keyword x search result.
        /// </summary>
        /// <param name="keywords">Query Keywords</param>
        /// <param name="X">Limit to show top-x search results.</param>
        /// <returns>List of search results.</returns>
        public virtual List<Record> TopX(List<string> keywords, int X)
        {
           return Do(new Condition { Keys = keywords, Status= CondStatus.CondKeys, Limit = X });
        }

        /// <summary>
        /// These defaults only write a debug line and return null, 0 or false; subclasses override
        /// them.
        /// </summary>
        public virtual List<Record> Do(Condition cond)
        {
            System.Diagnostics.Debug.WriteLine("<<<<<<<<Implement Api first!>>>>>>>>");
            new NotImplementedException();
            return null;
        }

        public virtual int Do(Condition cond, ref List<string> pages)
        {
            System.Diagnostics.Debug.WriteLine("<<<<<<<<Implement Api first!>>>>>>>>");
            new NotImplementedException();
            return 0;
        }

        public virtual bool DoAsync(Condition cond)
        {
            System.Diagnostics.Debug.WriteLine("<<<<<<<<Implement Api first!>>>>>>>>");
            new NotImplementedException();         
            return false;
        }

        public virtual int GetResultNum(object obj)
        {
            System.Diagnostics.Debug.WriteLine("<<<<<<<<Implement Api first!>>>>>>>>");
            new NotImplementedException(); 
            return 0;
        }

        public virtual bool LoadCategory()
        {
            System.Diagnostics.Debug.WriteLine("<<<<<<<<Implement Api first!>>>>>>>>");
            new NotImplementedException(); 
            return false;
        }

        /// <summary>
        /// Lets the record refresh its own details; prod must not be null.
        /// </summary>
        public virtual bool GetProductDetails(ref Record prod)
        {
            return prod.RefreshDetails();
        }

        
        #endregion


        #region >>> Public Properties <<<
        [XmlAttribute("Site")]
        public virtual string Site
        {
            get { return _site; }
            protected set
            {
                _site = value;
            }
        }
        /// <summary>
        /// Returns a new array copied from level 0, or an empty array when that level is missing or
        /// null, so changing the result leaves _Category untouched.
        /// </summary>
        [XmlAttribute("MainCategories")]
        public SiteCategory[] MainCategories
        {
            get
            {
                List<SiteCategory> l = new List<SiteCategory>();
                if(_Category.Count>0 && _Category[0]!=null)
                {
                    foreach(SiteCategory cat in _Category[0])
                        l.Add(cat);
                }
                return l.ToArray();
            }
        }

        [XmlAttribute("SubCategories")]
        public SiteCategory[] SubCategories
        {
            get
            {
                List<SiteCategory> l = new List<SiteCategory>();
                if (_Category.Count > 1 && _Category[1] != null)
                {
                    foreach (SiteCategory cat in _Category[1])
                        l.Add(cat);
                }
                return l.ToArray();
            }
        }
	    /// <summary>
	    /// Geographical locaion
        /// </summary>
        public virtual Nation Area
        {
            get { return _area; }
            protected set { _area = value; }
        }

        public string Encoding
        {
            get { return _encoding; }
            protected set { _encoding= value; }
        }
        public string Xml
        {
            get { return _xmlName; }
            protected set { _xmlName = value; }
        }
        /// <summary>
        /// Both accessors lock, so threads read and replace the status reference under _myLock.
        /// </summary>
        public SearchStatus Status
        {
            get { lock (_myLock) { return _status; } }
            protected set { lock (_myLock) { _status = value; } }
        }

        public int MaxDegreeOfParallelism
        {
            get { return maxDegreeOfParallelism; }
            protected set { maxDegreeOfParallelism = value; }
        }
        #endregion

        #region >>> Serialize <<<

        #region Enable Deviation
        /// <summary>
        /// Appends two levels instead of replacing them; if _Category is already filled,
        /// MainCategories keeps returning the old level 0.
        /// </summary>
        public void CategoryImport(Search s)
        {

            List<SiteCategory> l = new List<SiteCategory>();
            foreach(SiteCategory cat in s.MainCategories)
                l.Add(cat);
            _Category.Add(l.ToArray());

            List<SiteCategory> l1 = new List<SiteCategory>();
            foreach (SiteCategory cat in s.SubCategories)
                l1.Add(cat);
            _Category.Add(l1.ToArray());
        }
        #endregion

        public XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// Reads what WriteXml produces. Each Deserialize call consumes one L0 element and leaves
        /// the reader on the next node, so the loop runs while that node is another L0. Two levels
        /// are appended on every non-empty read, even when they are empty.
        /// </summary>
        public void ReadXml(XmlReader xml)
        {
            if (xml.IsEmptyElement)
                return; 
            xml.ReadToDescendant("MainCategories");
            // int.Parse throws when Number is missing or not an integer.
            int number = int.Parse(xml.GetAttribute("Number"));
            List<SiteCategory> l = new List<SiteCategory>();
            if (number > 0)
            {
                xml.ReadToFollowing("L0");
                do
                {
                    XmlSerializer r = new XmlSerializer(typeof(XmlElement));
                    XmlElement c = r.Deserialize(xml) as XmlElement;
                    l.Add(new SiteCategory(c));
                } while (xml.Name.Equals("L0"));
            }
            _Category.Add(l.ToArray());


            List<SiteCategory> l1 = new List<SiteCategory>();
            // SubCategories is written only when main categories exist; where it is absent, none
            // are read.
            bool written = xml.ReadToNextSibling("SubCategories");
            xml.MoveToElement();
            number = written ? int.Parse(xml.GetAttribute("Number")) : 0;
            // Sub-categories are read only when level 0 holds main categories and Number is above
            // zero.
            if (MainCategories.Count() > 0 && number > 0)
            {
                xml.ReadToFollowing("L0");
                do
                {
                    XmlSerializer r = new XmlSerializer(typeof(XmlElement));
                    XmlElement c = r.Deserialize(xml) as XmlElement;
                    l1.Add(new SiteCategory(c));
                } while (xml.Name.Equals("L0"));
            }
            _Category.Add(l1.ToArray());
        }

        public void WriteXml(XmlWriter xml)
        {
            // Site goes first as an element with a Url attribute, which ReadXml skips when it
            // moves to MainCategories.
            xml.WriteStartElement("Site");
            xml.WriteAttributeString("Url", Site);
            xml.WriteEndElement();

            // Number tells ReadXml whether to look for L0 entries; each category is serialized
            // with a serializer for its runtime type.
            xml.WriteStartElement("MainCategories");
            xml.WriteAttributeString("Number", MainCategories.Count().ToString());
            foreach (SiteCategory x in MainCategories)
            {
                XmlSerializer ser = new XmlSerializer(x.GetType());
                ser.Serialize(xml, x);
            }
            xml.WriteEndElement();

            // SubCategories is written only when main categories exist, which matches the check in
            // ReadXml.
            if (MainCategories.Count() > 0 && SubCategories != null)
            {
                xml.WriteStartElement("SubCategories");
                xml.WriteAttributeString("Number", SubCategories.Count().ToString());
                if (SubCategories.Count() > 0 )
                {
                    foreach (SiteCategory x in SubCategories)
                    {
                        XmlSerializer ser = new XmlSerializer(x.GetType());
                        ser.Serialize(xml, x);
                    }
                }
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file; the serializer writes a Search root
        /// element and calls WriteXml for its content.
        /// </summary>
        public void CategoryExportXml(string name)
        {

            XmlSerializer ser = new XmlSerializer(typeof(Search));
            using (FileStream fs = new FileStream(name, FileMode.Create))
            {
                ser.Serialize(fs, this);
                fs.Close();
            }
        }

        #endregion
    }
}
