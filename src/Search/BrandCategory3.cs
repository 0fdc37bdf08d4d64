/*
 * A WinForms user control offers three drop-down lists. Brand is filled from Data, Category2 from
 * the selected brand's subcategories, and Category1 from the Categories entry whose name equals
 * the brand. A category selection joins the Category2 "url" with a Category1 path, starts an
 * asynchronous search on the ISearch set through MySearch, gathers distinct products in _list and
 * raises progress and completion events. FetchAll and FetchBranch instead give brands to a
 * BackgroundWorker, which searches every subcategory URL and writes each brand's records to its
 * own CSV file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Velnefen.IO;

namespace Velnefen.Search
{
    public class BrandCategory3 : UserControl
    {
        /// <summary>
        /// イベント通知
        /// </summary>
        public event EventHandler OnFetchCompleted;
        /// <summary>
        /// Declared as a plain EventHandler, so subscribers cast e to SearchEventArgs to read
        /// DataSet.
        /// </summary>
        protected void FetchCompleted(List<Record> data)
        {
            if (OnFetchCompleted != null) OnFetchCompleted(this, new SearchEventArgs() { DataSet = data });
        }
        public event EventHandler OnFetchAllCompleted;
        /// <summary>
        /// ErrMsg is empty unless the background run ended with an exception.
        /// </summary>
        protected void FetchAllCompleted(List<Record> data, string error = "")
        {
            if (OnFetchAllCompleted != null) OnFetchAllCompleted(this, new SearchEventArgs() { DataSet = data, ErrMsg = error });
        }
        /// <summary>
        /// Raised only after a search for the selected category has been accepted.
        /// </summary>
        public delegate void SelectedChangedEventHandler(object sender, BrandCategoryChangedEventArg e);
        public event SelectedChangedEventHandler OnSelectedChanged;
        protected void SelectedChanged(BrandCategoryChangedEventArg e)
        {
            if (OnSelectedChanged != null)
            {
                OnSelectedChanged(this, e);
            }
        }

        /// <summary>
        /// Shared by the interactive search and the background worker, with percentage on a 0 to
        /// 100 scale.
        /// </summary>
        public delegate void ProgressChangedEventHandler(object sender, int percentage);
        public event ProgressChangedEventHandler OnProgressChanged;
        protected void ProgressChanged(int percentage)
        {
            if (OnProgressChanged != null)
            {
                OnProgressChanged(this, percentage);
            }
        }

        private delegate void SetDelegate();

        /// <summary>
        /// data lines up index for index with the Brand items, as Reload builds them in the same
        /// order; data1 is matched to brands by name instead.
        /// </summary>
        ISearch _search; List<SiteCategory> data = new List<SiteCategory>(); List<SiteCategory> data1 = new List<SiteCategory>();

        public BrandCategory3()
        {
            InitializeComponent();
        }

    #region プロパティ
    /// <summary>
    /// ブランド情報
    /// </summary>
        public ISearch MySearch {
            set { _search = value; }
        }

        /// <summary>
        /// ブランド確定？
        /// </summary>
        public bool isFixed
        {
            get
            {
                // Both indexes are looked up positionally, so this only holds while Brand mirrors
                // data and Category2 mirrors the brand's SubCategory list.
                if (Brand.SelectedIndex != -1 &&
                    Category2.SelectedIndex != -1 &&
                    data[Brand.SelectedIndex] != null &&
                    data[Brand.SelectedIndex].SubCategory[Category2.SelectedIndex] != null)
                {
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 選択されたブランド名
        /// </summary>
        public string SelectedBrand
        {
            // Gives null when no brand is selected.
            get { return (string)Brand.SelectedItem; }
        }
        /// <summary>
        ///選択されたカテゴリ名 
        /// </summary>
        public string SelectedCategory
        {
            get { return (string)Category2.SelectedItem; }
        }

        /// <summary>
        /// ブランド情報
        /// </summary>
        public SiteCategory[] Data
        {
            set
            {
                // Assigning this rebuilds the lists and selects the first brand, which cascades
                // into a search, so MySearch should be set before Data.
                data = value.ToList();
                Reload();
            }
        }

        /// <summary>
        /// カテゴリ１情報
        /// </summary>
        public SiteCategory[] Categories
        {
            set
            {
                data1 = value.ToList();
                Category1.Items.Clear();
                // Category1 is filled only when exactly one entry matches the brand name; zero or
                // duplicate matches leave it empty.
                if (data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).ToArray().Count() == 1 )
                foreach( SiteCategory item in data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).ToArray()[0].SubCategory )
                {
                    Category1.Items.Add(item["name"]);
                }
                if (Category1.Items.Count > 0) Category1.SelectedIndex = 0;
            }
        }

    #endregion

        /// <summary>
        /// Category1 is not cleared here; Brand_SelectedIndexChanged rebuilds it.
        /// </summary>
        void Reload()
        {
            Brand.Items.Clear();
            Category2.Items.Clear();
            if (data != null)
            foreach (SiteCategory item in data)
            {
                Brand.Items.Add(item["name"]);
            }
            // Items.Clear leaves the index at -1, so setting 0 always raises
            // Brand_SelectedIndexChanged.
            if (Brand.Items.Count > 0) Brand.SelectedIndex = 0;
        }

        /// <summary>
        /// ブランド選択変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Brand_SelectedIndexChanged(object sender, EventArgs e)
        {
            SiteCategory category = data[Brand.SelectedIndex];
            // カテゴリ２
            Category2.Items.Clear();
            // A null brand entry or one without subcategories leaves Category2 empty and keeps its
            // previous drop-down width.
            if (category != null && category.SubCategory.Count > 0)
            {
                int dropDownWidth = Category2.Width;
                foreach (SiteCategory item in category.SubCategory)
                {
                    Category2.Items.Add(item["name"]);
                    // The drop-down is as wide as the longest name in pixels, and never narrower
                    // than the box.
                    dropDownWidth = Math.Max(dropDownWidth, TextRenderer.MeasureText(item["name"], Category2.Font).Width);
                }
                Category2.DropDownWidth = dropDownWidth;
            }
            // カテゴリ１
            if (data1 != null)
            {
                Category1.Items.Clear();
                if (data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).ToArray().Count() == 1)
                    foreach (SiteCategory item in data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).ToArray()[0].SubCategory)
                    {
                        Category1.Items.Add(item["name"]);
                    }
            }
            // Category1 is selected before Category2. Both lists are wired to
            // Category_SelectedIndexChanged, and Category2 is still empty at this point, so the
            // first call returns false at the Category2 check. Selecting Category2 next then
            // starts the one search, already using the Category1 path.
            if (Category1.Items.Count > 0) Category1.SelectedIndex = 0;
            if (Category2.Items.Count > 0) Category2.SelectedIndex = 0;
        }

        /// <summary>
        /// カテゴリ（結果）の選択変更
        ///    変更を通知する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Category_SelectedIndexChanged(object sender, EventArgs e)
        {
            // 入力を確定とする
            if (FetchSelectedBrandCategory())
            {
                // 更新したカテゴリURLを通知する
                SelectedChanged(new BrandCategoryChangedEventArg()
                {
                    BrandChanged = false,
                    Url = data[Brand.SelectedIndex].SubCategory[Category2.SelectedIndex]["url"] + getCategory1Path()
                });
            }
        }

        /// <summary>
        /// 選択しているブランドカテゴリ１の選択しているパス
        /// </summary>
        /// <returns></returns>
        private string getCategory1Path()
        {
            // Stays empty when there is no category-1 data or no unique entry for the brand, so
            // the URL is then just the Category2 url.
            string path = "";
            if (data1 != null && data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).ToArray().Count() == 1)
            {
                List<SiteCategory> categories1 = data1.Where(d1 => d1["name"].Equals((string)Brand.SelectedItem)).First().SubCategory;
                System.Diagnostics.Debug.WriteLine(categories1.Where(item => item["name"].Equals((string)Category1.SelectedItem)).First()[0]);
                // Column 3 of the matching entry is the path suffix. Category1 items come from
                // this same list, so a match exists whenever Category1 has a selection.
                path = categories1.Where(item => item["name"].Equals((string)Category1.SelectedItem)).First()[3];
            }
            return path;
        }
        /// <summary>
        /// ブランド情報の選択しているカテゴリのアイテム数をイベント通知する
        /// </summary>
        /// <returns>true:調べているのでOK　false:通知先が無いなどでNG</returns>
        public bool FetchSelectedBrandCategory()
        {
            // Handlers are attached before DoAsync so no early progress is lost. They are detached
            // again if the search is refused, or at 100% in search_OnProgressChanged. _list is
            // emptied only once the search is accepted.
            SiteCategory item = data[Brand.SelectedIndex];
            if (Category2.SelectedIndex < 0) return false;

            // 非同期でサーチ
            _search.OnProgressChanged += new EventHandler(search_OnProgressChanged);
            _search.Status.PropertyChanged += new PropertyChangedEventHandler(Status_PropertyChanged);
            bool ret = _search.DoAsync(new Condition()
            {
                Category = item.SubCategory[Category2.SelectedIndex]["url"] + getCategory1Path()
            });
            if (ret)
            {
                _list.Clear();
            }
            else
            {
                _search.OnProgressChanged -= search_OnProgressChanged;
                _search.Status.PropertyChanged -= new PropertyChangedEventHandler(Status_PropertyChanged);
            }
            return ret;
        }
        /// <summary>
        /// 状態変更イベントのコールバック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void search_OnProgressChanged(object sender, EventArgs e)
        {
            ISearch search = (ISearch)sender;
            SearchEventArgs ev = (SearchEventArgs)e;

            // Products are de-duplicated by name, so two records that share a name count once.
            if (ev.Product != null && _list.Where(rec => { return rec.Name.Equals(ev.Product.Name); }).Count() == 0)
            {
                _list.Add(ev.Product);
            }

            // 処理済みが上がってくるので検索総数で再計算して通知
            if (ev.Count != 0)
            {
                // The percentage is the number of distinct products over the reported total. For
                // example, 30 of 120 gives 25. When no total is reported, the search's own
                // Progress is passed through.
                ProgressChanged((int)(100d * _list.Count / ev.Count));
            }
            else
            {
                ProgressChanged((int)ev.Progress);
            }

            // 100%終了したらイベントも止める
            if ((int)ev.Progress == 100)
            {
                ProgressChanged(100);
                search.OnProgressChanged -= search_OnProgressChanged;
                _search.Status.PropertyChanged -= new PropertyChangedEventHandler(Status_PropertyChanged);
                
                FetchCompleted(_list);
            }
        }
       void Status_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SearchStatus status = (SearchStatus)sender;
            if (status.Value == SearchStats.Busy) { }
        }
       public void FetchAll()
       {
           // RunWorkerAsync throws InvalidOperationException if a previous run is still busy.
           WorkerFetchAll.RunWorkerAsync(data);
       }
       public void FetchBranch()
       {
           List<SiteCategory> d = new List<SiteCategory>();
           // Only the selected brand is processed, but through the same CSV and progress path as
           // FetchAll.
           d.Add(data[Brand.SelectedIndex]);
           WorkerFetchAll.RunWorkerAsync(d);
       }

        /// <summary>
        /// バックグランド検索
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkerFetchAll_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            List<SiteCategory> items = e.Argument as List<SiteCategory>;
            // max counts subcategories across all brands, and each finished subcategory is one
            // step. With brands of 3 and 5 subcategories, max is 8 and the first step reports
            // (int)(100 * 1 / 8) = 12.
            int max = 0;
            foreach (SiteCategory item in items)
            {
                max += item.SubCategory.Count;
            }
            worker.ReportProgress(0);
            int index = 0;
            foreach (SiteCategory pair in items)
            {
                // One CSV per brand, named after the brand. Its first row is a 10-column header
                // that the record rows below follow.
                Velnefen.IO.CSV _csv = new Velnefen.IO.CSV(pair["name"] + ".csv", 10, 0);
                _csv.Add(new string[] { "商品ＵＲＬ", "商品カテゴリ", "商品名",  "商品名　日本語", "商品イメージ画像１", "商品イメージ画像２", "商品イメージ画像３", "商品説明文", "商品説明文　日本語", "商品価格" });
                // Subcategories of one brand run in parallel, at most 8 at once, or fewer when the
                // brand has fewer subcategories, and at least one.
                Parallel.ForEach(pair.SubCategory, new ParallelOptions { MaxDegreeOfParallelism=Math.Max(1, Math.Min( pair.SubCategory.Count, 8 )) }, category =>
                {
                    // A category with children is searched through each child's url; a leaf
                    // category is searched through its own url.
                    List<string> urls = new List<string>();
                    if (category.SubCategory.Count > 0)
                    {
                        urls.AddRange(category.SubCategory.Select(item => item["url"]).ToArray());
                    }
                    else
                    {
                        urls.Add(category["url"]);
                    }
                    // The cap comes from the brand's subcategory count, not the URL count. It
                    // cannot be 0 here, because this body only runs for an existing subcategory.
                    Parallel.ForEach(urls, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(pair.SubCategory.Count, 8) }, url =>
                    {
                        // Here the search runs synchronously, once per URL.
                        List<Record> list = _search.Do(new Condition() { Category = url });
                        Trace.WriteLine(String.Format("{0}[{1}]:{2}個 URL:[{3}]", pair["name"], category["name"], list.Count, url));
                        if (list.Count > 0)
                        {
                            Parallel.ForEach(list, new ParallelOptions { MaxDegreeOfParallelism = list.Count }, (rec) =>
                            {
                                // Details are fetched only for records that have neither a
                                // description nor images. Passing by ref lets GetProductDetails
                                // replace rec before it is written.
                                if (rec.Description.Length == 0 && rec.ImageLinks.Count == 0)
                                {
                                    _search.GetProductDetails(ref rec);
                                }
                                // Reserve[0] and Reserve[1] fill the Japanese name and Japanese
                                // description columns, and missing images become null cells
                                // through ElementAtOrDefault.
                                _csv.Add(new string[] { rec.Uri, rec.Category, rec.Name, rec.Reserve[0],
                                    rec.ImageLinks.ElementAtOrDefault(0), rec.ImageLinks.ElementAtOrDefault(1), rec.ImageLinks.ElementAtOrDefault(2),
                                    rec.Description, rec.Reserve[1], rec.Price });
                            });
                        }
                        // Flushed after each URL's records, so partial results reach the file
                        // while other URLs are still running.
                        _csv.flush();
                    });
                    // index is shared by the parallel bodies, so it is raised with Interlocked.
                    Interlocked.Increment(ref index);
                    // BackgroundWorker raises ProgressChanged on the thread that started it, so
                    // WorkerFetchAll_ProgressChanged runs there.
                    worker.ReportProgress((int)(100d * index / max));
                });
            }

        }
        /// <summary>
        /// 進捗状況
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkerFetchAll_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Worker progress is forwarded through the same OnProgressChanged event that the
            // interactive search uses.
            ProgressChanged(e.ProgressPercentage);
        }
        /// <summary>
        /// 検索完了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkerFetchAll_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // ダミーを保存で最後を知らせる
            FetchAllCompleted(new List<Record>(), e.Error == null ? string.Empty : e.Error.GetBaseException().Message);
        }

        /// <summary>
        /// Shared by search_OnProgressChanged and FetchSelectedBrandCategory, and passed out by
        /// reference in FetchCompleted.
        /// </summary>
        List<Record> _list = new List<Record>();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer container along with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.Category2 = new System.Windows.Forms.ComboBox();
            this.Brand = new System.Windows.Forms.ComboBox();
            this.WorkerFetchAll = new System.ComponentModel.BackgroundWorker();
            this.Category1 = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // Category2
            // 
            this.Category2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.Category2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Category2.Font = new System.Drawing.Font("Pericles", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Category2.FormattingEnabled = true;
            this.Category2.Location = new System.Drawing.Point(257, 2);
            this.Category2.Name = "Category2";
            this.Category2.Size = new System.Drawing.Size(169, 24);
            this.Category2.TabIndex = 12;
            this.Category2.SelectedIndexChanged += new System.EventHandler(this.Category_SelectedIndexChanged);
            // 
            // Brand
            // 
            this.Brand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.Brand.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Brand.Font = new System.Drawing.Font("MS UI Gothic", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Brand.FormattingEnabled = true;
            this.Brand.Location = new System.Drawing.Point(4, 4);
            this.Brand.Name = "Brand";
            this.Brand.Size = new System.Drawing.Size(120, 21);
            this.Brand.TabIndex = 13;
            this.Brand.SelectedIndexChanged += new System.EventHandler(this.Brand_SelectedIndexChanged);
            // 
            // WorkerFetchAll
            // 
            this.WorkerFetchAll.WorkerReportsProgress = true;
            this.WorkerFetchAll.DoWork += new System.ComponentModel.DoWorkEventHandler(this.WorkerFetchAll_DoWork);
            this.WorkerFetchAll.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.WorkerFetchAll_ProgressChanged);
            this.WorkerFetchAll.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.WorkerFetchAll_RunWorkerCompleted);
            // 
            // Category1
            // 
            this.Category1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.Category1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Category1.Font = new System.Drawing.Font("ＭＳ Ｐゴシック", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Category1.FormattingEnabled = true;
            this.Category1.Location = new System.Drawing.Point(130, 6);
            this.Category1.Name = "Category1";
            this.Category1.Size = new System.Drawing.Size(120, 19);
            this.Category1.TabIndex = 14;
            this.Category1.SelectedIndexChanged += new System.EventHandler(this.Category_SelectedIndexChanged);
            // 
            // BrandCategory3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.Category1);
            this.Controls.Add(this.Brand);
            this.Controls.Add(this.Category2);
            this.Name = "BrandCategory3";
            this.Size = new System.Drawing.Size(431, 29);
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Category2 holds the brand's subcategories, Category1 the name-matched category-1
        /// entries, and WorkerFetchAll runs FetchAll and FetchBranch.
        /// </summary>
        private ComboBox Category2;
        private ComboBox Brand;
        private BackgroundWorker WorkerFetchAll;
        private ComboBox Category1;
    }
}
