/*
 * A checkable tree of site categories that records which ones the user has checked. UpdateTree and
 * UpdateSubTree either fetch categories through the ISearch set via MySearch or take them
 * directly. They store the result in _myCategory, clear the selection and rebuild the nodes
 * recursively through DisplayTree, down to the depth held in Level. Checking a node cascades to
 * its children in BeforeCheck. AfterCheck maps the node back to its category by name and level and
 * adds a childless clone to _selected or removes it. Double-clicking a node raises OnFetchStarted
 * with that category's url.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Velnefen.Search
{
    public partial class SubCategory : UserControl
    {
        /// <summary>
        /// Deepest level DisplayTree will fill; children of top-level nodes start at 2, so deeper
        /// lists are dropped.
        /// </summary>
        private int Level = 2;
        private ISearch _search = null;
        private IEnumerable<SiteCategory> _myCategory = null;
        /// <summary>
        /// Checked categories as clones stripped of children, kept unique by their "name" value.
        /// </summary>
        private List<SiteCategory> _selected =  new List<SiteCategory>();
        /// <summary>
        /// Records gathered by _search_OnProgressChanged, kept unique by Name.
        /// </summary>
        private List<Record> _list = new List<Record>();

        public SubCategory()
        {
            InitializeComponent();
            // Replaces the field initializer, so the depth limit in effect is 10.
            Level = 10;
        }

        /// <summary>
        /// Write-only; must be set before UpdateTree(string) or UpdateSubTree, which call into it
        /// with no null check.
        /// </summary>
        public ISearch MySearch
        {
            set
            {
                _search = value;
            }                        
        }

        public void UpdateTree(string tag)
        {
            var categories = _search.Category(tag);

            // A null or empty result returns early, leaving the current tree, _myCategory and the
            // selection untouched.
            if (categories == null || categories.Count() == 0)
            {
                return;
            }
            _myCategory = categories;

            _selected.Clear();
            myTree.Nodes.Clear();
            foreach (var obj in _myCategory)
            {
                // Labels read "name (count)", or just the name when count is empty; GetNodeName
                // strips the bracketed count so the category can be found again by name.
                var str = (obj["count"].Length == 0) ? string.Format("{0}",obj["name"]) : string.Format("{0} ({1})", obj["name"], obj["count"]);
                var n = new TreeNode(str);
                DisplayTree(ref n, obj.SubCategory, 2);
                myTree.Nodes.Add(n);
            }
            myTree.ExpandAll();
        }

        /// <summary>
        /// Same rebuild as UpdateTree(string), but the categories come from _search.SubCategory.
        /// </summary>
        public void UpdateSubTree(string tag)
        {
            var categories = _search.SubCategory(tag);

            if (categories == null || categories.Count() == 0)
            {
                return;
            }
            _myCategory = categories;

            _selected.Clear();
            myTree.Nodes.Clear();
            foreach (var obj in _myCategory)
            {
                var str = (obj["count"].Length == 0) ? string.Format("{0}", obj["name"]) : string.Format("{0} ({1})", obj["name"], obj["count"]);
                var n = new TreeNode(str);
                DisplayTree(ref n, obj.SubCategory, 2);
                myTree.Nodes.Add(n);
            }
            myTree.ExpandAll();
        }

        /// <summary>
        /// Rebuilds from categories already in hand, without going through _search.
        /// </summary>
        public void UpdateTree(IEnumerable<SiteCategory> target)
        {
            if (target == null || target.Count() == 0)
            {
                return;
            }

            _myCategory = target;
            _selected.Clear();
            myTree.Nodes.Clear();
            foreach (var obj in _myCategory )
            {
                var str = ( obj["count"].Length == 0 ) ? string.Format("{0}",obj["name"]) : string.Format("{0} ({1})", obj["name"], obj["count"]);
                var n = new TreeNode(str);
                DisplayTree(ref n, obj.SubCategory, 2);
                myTree.Nodes.Add(n);
            }
            myTree.ExpandAll();
        }
        /// <summary>
        /// Adds one child under node for each entry in list and goes one level deeper for entries
        /// that have child nodes. Once level passes Level nothing is added, so that branch ends
        /// there.
        /// </summary>
        private void DisplayTree(ref TreeNode node, List<SiteCategory> list, int level)
        {
            if (level > Level)
            {
                return;
            }
            foreach (var obj in list)
            {
                var str = (obj["count"].Length == 0) ? string.Format("{0}", obj["name"]) : string.Format("{0} ({1})", obj["name"], obj["count"]);
                var nn = new TreeNode(str);

                if (obj.ChildNodes.Count > 0)
                {
                    DisplayTree(ref nn, obj.SubCategory, level + 1);
                }

                node.Nodes.Add(nn);
            }
        }

        /// <summary>
        /// Turns a label back into a category name: "Books (1,234)" matches "(1,234)" and becomes
        /// "Books". A label with no bracketed count comes back unchanged.
        /// </summary>
        private string GetNodeName(string SelectedNode)
        {
            // Remove the TreeNode count (like this:'(12)')
            Regex regex = new Regex(@"\([0-9,]*\)");
            Match m = regex.Match(SelectedNode);
            string TagName = SelectedNode;
            if (m.Success)
            {
                TagName = TagName.Replace(m.Value, "").Trim();
            }

            return TagName;
        }

        private void myTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Does nothing without a selected node or a loaded category list.
            if ( myTree.SelectedNode == null || _myCategory == null || _myCategory.Count() == 0 )
            {
                return;
            }

            var name = GetNodeName(myTree.SelectedNode.Text);
            var category = SiteCategory.Get(_myCategory, name);
            if ( category != null )
            {
                // OnFetchStarted is raised only for a category found by name, with its "url"
                // value.
                FetchStarted(category["url"]);
            }
        }

        /// <summary>
        /// Returns the internal list itself, so it reflects later check changes.
        /// </summary>
        public IEnumerable<SiteCategory> SelectedCategory 
        { 
            get
            {
                return _selected;
            }
        }

        /// <summary>
        /// e.Node.Checked still holds the old state here, so the children get the new one. Each
        /// assignment raises that child's own BeforeCheck and AfterCheck, so the change runs
        /// through the whole branch and every node updates _selected.
        /// </summary>
        private void myTree_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count == 0)
            {
                return;
            }
            else
            {
                foreach (TreeNode n in e.Node.Nodes)
                {
                    n.Checked = !(e.Node.Checked);
                }
            }
        }

        private void myTree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            string name = GetNodeName(e.Node.Text);
            // Category names must reduce to a number once "L" is removed. With a first root named
            // "L1", a node at TreeNode.Level 2 is looked up as "L3". Any other form makes
            // int.Parse throw.
            int rootLevel = int.Parse(_myCategory.First().Name.Replace("L", ""));
            string level = "L" + (rootLevel + e.Node.Level);
            SiteCategory cate = new SiteCategory(SiteCategory.Get(_myCategory, name, level).Clone());
            // Removes the clone's children from the end until SubCategory is empty, so a selected
            // entry carries no descendants.
            while (cate.SubCategory.Count > 0)
            {
                cate.RemoveChild(cate.ChildNodes[cate.SubCategory.Count-1]);
            }
            if (e.Node.Checked)
            {
                // A checked node is recorded only if it is a leaf or all its direct children are
                // checked. After a click this holds because BeforeCheck checks the children first.
                // An entry with the same "name" is never added twice.
                if (e.Node.Nodes.Count == 0 || (e.Node.Nodes.Count > 0 && e.Node.Nodes.Count == e.Node.Nodes.OfType<TreeNode>().Where(n => n.Checked).Count()))
                {
                    if (!_selected.Exists(item => item["name"].Equals(cate["name"])))
                    {
                        _selected.Add(cate);
                    }
                }
            }
            else
            {
                // Unchecking removes the first entry whose "name" matches, whatever its level.
                var item = _selected.Find(s => s["name"].Equals(cate["name"]));
                if (item != null)
                {
                    _selected.Remove(item);
                }
            }
        }

        /// <summary>
        /// Signature for OnProgressChanged handlers, which receive a whole-number percentage.
        /// </summary>
        public delegate void ProgressChangedEventHandler(object sender, int percentage);
        private event EventHandler FetchCompletedEvent;
        public event EventHandler OnFetchCompleted
        {
            add { this.FetchCompletedEvent += value; }
            remove { this.FetchCompletedEvent -= value; }
        }
        /// <summary>
        /// Passes the records to OnFetchCompleted subscribers in SearchEventArgs.DataSet, if any
        /// are attached.
        /// </summary>
        protected void FetchCompleted(List<Record> data)
        {
            if (FetchCompletedEvent != null)
            {
                FetchCompletedEvent(this, new SearchEventArgs() { DataSet = data });
            }
        }
        private event EventHandler FetchStartedEvent;
        public event EventHandler OnFetchStarted
        {
            add { this.FetchStartedEvent += value; }
            remove { this.FetchStartedEvent -= value; }
        }
        /// <summary>
        /// Passes the chosen category's url to OnFetchStarted subscribers in
        /// SearchEventArgs.ResultUrl.
        /// </summary>
        protected void FetchStarted(string url)
        {
            if (FetchStartedEvent != null)
            {
                FetchStartedEvent(this, new SearchEventArgs() { ResultUrl = url });
            }
        }
        private event ProgressChangedEventHandler ProgressChangedEvent;
        public event ProgressChangedEventHandler OnProgressChanged
        {
            add { this.ProgressChangedEvent += value; }
            remove { this.ProgressChangedEvent -= value; }
        }
        /// <summary>
        /// Forwards a percentage to OnProgressChanged subscribers, if any.
        /// </summary>
        protected void ProgressChanged(int percentage)
        {
            if (ProgressChangedEvent != null)
            {
                ProgressChangedEvent(this, percentage);
            }
        }

        // Not in used
        private void _search_OnProgressChanged(object sender, EventArgs e)
        {
            var search = ( ISearch )sender;
            var ev = ( SearchEventArgs )e;

            // A product is appended only if no collected record has the same Name.
            if (ev.Product != null && _list.Where(rec => rec.Name.Equals(ev.Product.Name)).Count() == 0)
            {
                _list.Add(ev.Product);
            }

            // With a known total, progress is the share collected: 3 records of an ev.Count of 12
            // gives (int)(100.0 * 3 / 12) = 25. Otherwise ev.Progress is passed on unchanged.
            if (ev.Count != 0)
            {
                ProgressChanged((int)(100.0 * _list.Count / ev.Count));
            }
            else
            {
                ProgressChanged((int)ev.Progress);
            }

            // At 100 the handler reports completion, detaches itself from the sender and passes
            // the whole collected list to OnFetchCompleted.
            if ((int)ev.Progress == 100)
            {
                ProgressChanged(100);
                search.OnProgressChanged -= _search_OnProgressChanged;
                FetchCompleted(_list);
            }
        }
    }
}
