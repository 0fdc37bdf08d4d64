/*
 * A Windows Forms control that lets the user pick a brand and then one of its subcategories from
 * two linked drop-downs, filled from a list of SiteCategory trees, and runs searches through an
 * injected ISearch. Setting Data refills the brand list and selects the first brand, which in turn
 * refills the category list. Picking a category raises OnSelectedChanged with that subcategory's
 * url. FetchSelectedBrandCategory runs one asynchronous search and collects its records into a
 * shared list until the search reports 100 percent, then raises OnFetchCompleted. FetchAll and
 * FetchBranch hand brands to a background worker that searches every subcategory in parallel,
 * writes each brand's records to its own CSV file, reports progress and then raises
 * OnFetchAllCompleted. MySearch and Data must both be set before any fetch.
 */
namespace Velnefen.Search
{
    using Velnefen.IO;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public class BrandCategory2 : UserControl
    {
        private event EventHandler FetchCompletedEvent;
        private event EventHandler FetchAllCompletedEvent;
        /// <summary>
        /// The brand trees in display order. Index i of the Brand box is data[i], and index j of
        /// the Category box is the selected brand's SubCategory[j], because both boxes are filled
        /// in list order.
        /// </summary>
        private System.Collections.Generic.List<SiteCategory> data = new System.Collections.Generic.List<SiteCategory>();
        /// <summary>
        /// Records gathered by the running FetchSelectedBrandCategory. It is cleared when a new
        /// request is accepted and is handed to OnFetchCompleted subscribers as the same instance,
        /// so a subscriber that keeps it should copy it.
        /// </summary>
        private System.Collections.Generic.List<Record> _list = new System.Collections.Generic.List<Record>();
        private IContainer components = null;
        private ComboBox Category;
        private ComboBox Brand;
        /// <summary>
        /// Runs FetchAll and FetchBranch off the UI thread. It accepts one run at a time, so
        /// starting either while it is busy throws InvalidOperationException.
        /// </summary>
        private BackgroundWorker WorkerFetchAll;
        private ISearch _search;
        public event BrandCategory2.ProgressChangedEventHandler OnProgressChanged;
        public event BrandCategory2.SelectedChangedEventHandler OnSelectedChanged;

        public BrandCategory2()
        {
            this.InitializeComponent();
        }

        public ISearch MySearch
        {
            set
            {
                this._search = value;
            }
        }

        /// <summary>
        /// True only when a brand and a category are selected and the matching data entries are
        /// non-null, which is when a subcategory url can be looked up.
        /// </summary>
        public bool isFixed
        {
            get
            {
                if ((((this.Brand.SelectedIndex != -1) && (this.Category.SelectedIndex != -1)) && (this.data[this.Brand.SelectedIndex] != null)) && (this.data[this.Brand.SelectedIndex].SubCategory[this.Category.SelectedIndex] != null))
                {
                    return true;
                }
                return false;
            }
        }

        public string SelectedBrand
        {
            get
            {
                return (string)this.Brand.SelectedItem;
            }
        }

        public string SelectedCategory
        {
            get
            {
                return (string)this.Category.SelectedItem;
            }
        }

        /// <summary>
        /// Copies the array into a new list and rebuilds both boxes. Selecting brand 0 there fills
        /// the category box but selects no category, so OnSelectedChanged waits until the user
        /// picks one.
        /// </summary>
        public SiteCategory[] Data
        {
            set
            {
                this.data = value.ToList<SiteCategory>();
                this.Reload();
            }
        }

        /// <summary>
        /// Public add/remove wrappers over the private FetchAllCompletedEvent and
        /// FetchCompletedEvent fields, which the protected raise methods invoke.
        /// </summary>
        public event EventHandler OnFetchAllCompleted
        {
            add
            {
                this.FetchAllCompletedEvent += value;
            }
            remove
            {
                this.FetchAllCompletedEvent -= value;
            }
        }

        public event EventHandler OnFetchCompleted
        {
            add
            {
                this.FetchCompletedEvent += value;
            }
            remove
            {
                this.FetchCompletedEvent -= value;
            }
        }

        /// <summary>
        /// Refills the category box from the newly selected brand's subcategories, leaving it with
        /// no selection. DropDownWidth is set to the character count of the longest name. A brand
        /// change raises no OnSelectedChanged by itself.
        /// </summary>
        private void Brand_SelectedIndexChanged(object sender, EventArgs e)
        {
            SiteCategory category = this.data[this.Brand.SelectedIndex];
            this.Category.Items.Clear();
            if ((category != null) && (0 < category.SubCategory.Count))
            {
                int max = 0;
                foreach (SiteCategory subCategory in category.SubCategory)
                {
                    this.Category.Items.Add(subCategory["name"]);
                    max = (max > subCategory["name"].Length) ? max : subCategory["name"].Length;
                }
                this.Category.DropDownWidth = max;
            }
        }

        /// <summary>
        /// Reports the chosen subcategory's url with BrandChanged false.
        /// </summary>
        private void Category_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.SelectedChanged(new BrandCategoryChangedEventArg
            {
                BrandChanged = false,
                Url = this.data[this.Brand.SelectedIndex].SubCategory[this.Category.SelectedIndex]["url"]
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Searches every brand in data on the worker thread, and each brand gets its own CSV file.
        /// </summary>
        public void FetchAll()
        {
            this.WorkerFetchAll.RunWorkerAsync(this.data);
        }

        /// <summary>
        /// Wraps only the selected brand in a one-item list, so the worker path writes just that
        /// brand's file. A brand must be selected.
        /// </summary>
        public void FetchBranch()
        {
            System.Collections.Generic.List<SiteCategory> argument = new System.Collections.Generic.List<SiteCategory>();
            argument.Add(this.data[this.Brand.SelectedIndex]);
            this.WorkerFetchAll.RunWorkerAsync(argument);
        }

        /// <summary>
        /// Starts one asynchronous search for the selected subcategory's url. Results arrive later
        /// through search_OnProgressChanged and OnFetchCompleted. Both a brand and a category must
        /// be selected.
        /// </summary>
        public void FetchSelectedBrandCategory()
        {
            SiteCategory category = this.data[this.Brand.SelectedIndex];
            // Both handlers are attached per fetch and detached in search_OnProgressChanged when
            // progress reaches 100, or at once when the search refuses the request, so each fetch
            // leaves none behind.
            this._search.OnProgressChanged += new EventHandler(this.search_OnProgressChanged);
            this._search.Status.PropertyChanged += new PropertyChangedEventHandler(this.Status_PropertyChanged);
            if (this._search.DoAsync(new Condition
            {
                Category = category.SubCategory[this.Category.SelectedIndex]["url"]
            }))
            {
                // The list is cleared only once DoAsync accepts the request, so a refused request
                // leaves the previous results intact.
                this._list.Clear();
            }
            else
            {
                this._search.OnProgressChanged -= new EventHandler(this.search_OnProgressChanged);
                this._search.Status.PropertyChanged -= new PropertyChangedEventHandler(this.Status_PropertyChanged);
            }
        }

        /// <summary>
        /// Raises OnFetchAllCompleted with the records and an error message, which is empty when
        /// the run succeeded.
        /// </summary>
        protected void FetchAllCompleted(List<Record> data, string error = "")
        {
            if (this.FetchAllCompletedEvent != null)
            {
                this.FetchAllCompletedEvent(this, new SearchEventArgs()
                {
                    DataSet = data,
                    ErrMsg = error
                });
            }
        }

        protected void FetchCompleted(List<Record> data)
        {
            if (this.FetchCompletedEvent != null)
            {
                this.FetchCompletedEvent(this, new SearchEventArgs
                {
                    DataSet = data
                });
            }
        }

        /// <summary>
        /// Builds both combo boxes as DropDownList, so the user can only pick one of the added
        /// names and a selected index always points into data. It also turns on
        /// WorkerReportsProgress, without which ReportProgress in the worker throws.
        /// </summary>
        private void InitializeComponent()
        {
            this.Category = new ComboBox();
            this.Brand = new ComboBox();
            this.WorkerFetchAll = new BackgroundWorker();
            base.SuspendLayout();
            this.Category.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Top;
            this.Category.DropDownStyle = ComboBoxStyle.DropDownList;
            this.Category.Font = new Font("Pericles", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Category.FormattingEnabled = true;
            this.Category.Location = new Point(130, 2);
            this.Category.Name = "Category";
            this.Category.Size = new Size(169, 24);
            this.Category.TabIndex = 12;
            this.Category.SelectedIndexChanged += new EventHandler(this.Category_SelectedIndexChanged);
            this.Brand.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Top;
            this.Brand.DropDownStyle = ComboBoxStyle.DropDownList;
            this.Brand.Font = new Font("MS UI Gothic", 10f, FontStyle.Bold, GraphicsUnit.Point, 128);
            this.Brand.FormattingEnabled = true;
            this.Brand.Location = new Point(4, 4);
            this.Brand.Name = "Brand";
            this.Brand.Size = new Size(120, 21);
            this.Brand.TabIndex = 13;
            this.Brand.SelectedIndexChanged += new EventHandler(this.Brand_SelectedIndexChanged);
            this.WorkerFetchAll.WorkerReportsProgress = true;
            this.WorkerFetchAll.DoWork += new DoWorkEventHandler(this.WorkerFetchAll_DoWork);
            this.WorkerFetchAll.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.WorkerFetchAll_ProgressChanged);
            this.WorkerFetchAll.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerFetchAll_RunWorkerCompleted);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.Controls.Add(this.Category);
            base.Controls.Add(this.Brand);
            base.Name = "BrandCategory";
            base.Size = new Size(302, 29);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Clearing both boxes first keeps them from holding names from a previous data list.
        /// </summary>
        private void Reload()
        {
            this.Brand.Items.Clear();
            this.Category.Items.Clear();
            foreach (SiteCategory category in this.data)
            {
                this.Brand.Items.Add(category["name"]);
            }
            if (0 < this.Brand.Items.Count)
            {
                this.Brand.SelectedIndex = 0;
            }
        }

        protected void ProgressChanged(int percentage)
        {
            if (this.OnProgressChanged != null)
            {
                this.OnProgressChanged(this, percentage);
            }
        }

        protected void SelectedChanged(BrandCategoryChangedEventArg e)
        {
            if (this.OnSelectedChanged != null)
            {
                this.OnSelectedChanged(this, e);
            }
        }

        /// <summary>
        /// Collects each product the search reports and turns progress into a percentage. With a
        /// known total Count, it uses the share of records collected, e.g. 30 of 120 gives 25. With
        /// Count 0, it uses the search's own Progress value.
        /// </summary>
        private void search_OnProgressChanged(object sender, EventArgs e)
        {
            ISearch search = (ISearch)sender;
            SearchEventArgs ev = (SearchEventArgs)e;
            // Exceptions from collecting, reporting or subscribers are written to debug output
            // instead of reaching the search that raised the event.
            try
            {
                if (ev.Product != null)
                {
                    this._list.Add(ev.Product);
                }
                if (ev.Count == 0)
                {
                    this.ProgressChanged((int)ev.Progress);
                }
                else
                {
                    this.ProgressChanged((int)(100.0 * this._list.Count / ev.Count));
                }
                // The final report is forced to 100 even when the record ratio falls short, e.g.
                // 119 of 120 gives 99. Both handlers are then detached before OnFetchCompleted, so
                // later events from this search no longer add to _list.
                if ((int)ev.Progress == 100)
                {
                    this.ProgressChanged(100);
                    search.OnProgressChanged -= new EventHandler(this.search_OnProgressChanged);
                    this._search.Status.PropertyChanged -= new PropertyChangedEventHandler(this.Status_PropertyChanged);
                    this.FetchCompleted(this._list);
                }
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception.ToString());
            }
        }

        private void Status_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SearchStatus status = (SearchStatus)sender;
            if (status.Value == SearchStats.Busy)
            {
            }
        }

        /// <summary>
        /// Runs on the worker thread. max counts the subcategories of all brands, and index counts
        /// finished ones across all brands without reset. For example, brands with 3 and 5
        /// subcategories give max 8, and the fourth finished subcategory reports 50.
        /// </summary>
        private void WorkerFetchAll_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            System.Collections.Generic.List<SiteCategory> brands = e.Argument as System.Collections.Generic.List<SiteCategory>;
            int max = 0;
            foreach (SiteCategory category in brands)
            {
                max += category.SubCategory.Count;
            }
            worker.ReportProgress(0);
            int index = 0;
            foreach (SiteCategory brand in brands)
            {
                // One file per brand, named after the brand, with the search's RecordColumn list
                // written as the header row.
                CSV csv = new CSV(brand["name"] + ".csv", this._search.RecordColumn.Count, 0);
                csv.Add(this._search.RecordColumn.ToArray());
                // Writes each product the search reports as a row of its extended-info values and
                // flushes after every row.
                EventHandler handler = delegate (object source, EventArgs eventArgs) {
                    SearchEventArgs args = eventArgs as SearchEventArgs;
                    if (args.Product != null)
                    {
                        Record product = args.Product;
                        IDictionary<string, string> dictionary;
                        product.GetExtendedInfo(out dictionary);
                        csv.Add(dictionary.Values.ToArray<string>());
                        csv.flush();
                    }
                };
                // The handler is attached for this brand only and detached after its parallel loop
                // finishes or fails, so rows from one brand never reach another brand's file.
                this._search.OnProgressChanged += handler;
                try
                {
                // Up to 8 subcategories are searched at once. Math.Max keeps the degree at least
                // 1, because ParallelOptions rejects 0.
                Parallel.ForEach<SiteCategory>(brand.SubCategory, new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Math.Min(brand.SubCategory.Count, 8))
                }, delegate (SiteCategory category, ParallelLoopState loopState) {
                    // A subcategory with children is searched through each child's url, and a leaf
                    // is searched through its own url.
                    List<string> list = new List<string>();
                    if (0 < category.SubCategory.Count)
                    {
                        list.AddRange(from item in category.SubCategory select item["url"]);
                    }
                    else
                    {
                        list.Add(category["url"]);
                    }
                    ParallelOptions parallelOptions = new ParallelOptions {
                        MaxDegreeOfParallelism = Math.Min(brand.SubCategory.Count, 8)
                    };
                    // Each url is searched synchronously with Do. The trace line gives brand,
                    // subcategory, result count and url.
                    Parallel.ForEach<string>(list, parallelOptions, delegate (string url) {
                        List<Record> searchResults = this._search.Do(new Condition {
                            Category = url
                        });
                        Trace.WriteLine(string.Format("{0}[{1}]:{2}個 URL:[{3}]", brand["name"], category["name"], searchResults.Count, url));
                        // The count guard keeps MaxDegreeOfParallelism at least 1, since an empty
                        // result would otherwise set it to 0.
                        if (searchResults.Count > 0)
                        {
                            ParallelOptions options = new ParallelOptions {
                                MaxDegreeOfParallelism = searchResults.Count
                            };
                            Parallel.ForEach<Record>(searchResults, options, delegate (Record rec) {
                                // Only records with no description and no image links get a
                                // separate details lookup.
                                if (((rec.Description.Length == 0) && (rec.ImageLinks.Count == 0)))
                                {
                                    this._search.GetProductDetails(ref rec);
                                }
                            });
                        }
                    });
                    // Interlocked, because parallel bodies finish concurrently; the percentage is
                    // taken against the shared total max.
                    Interlocked.Increment(ref index);
                    worker.ReportProgress((int)(100.0 * index / max));
                });
                }
                finally
                {
                this._search.OnProgressChanged -= handler;
                }
            }
        }

        /// <summary>
        /// BackgroundWorker raises this through the synchronization context captured when the run
        /// started, so OnProgressChanged subscribers get values from 0 to 100 on that thread.
        /// </summary>
        private void WorkerFetchAll_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.ProgressChanged(e.ProgressPercentage);
        }

        /// <summary>
        /// GetBaseException unwraps the AggregateException that Parallel.ForEach throws, so the
        /// message comes from the innermost exception.
        /// </summary>
        private void WorkerFetchAll_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The completion event always carries an empty list, because the records have already
            // gone to the per-brand files, and the worker's error, if any.
            this.FetchAllCompleted(new List<Record>(), e.Error == null ? string.Empty : e.Error.GetBaseException().Message);
        }

        public delegate void ProgressChangedEventHandler(object sender, int percentage);

        public delegate void SelectedChangedEventHandler(object sender, BrandCategoryChangedEventArg e);

        private delegate void SetDelegate();
    }
}
