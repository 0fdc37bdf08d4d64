/*
 * Shows a brand drop-down and a dependent category drop-down built from a list of SiteCategory
 * trees, and runs product searches through a supplied ISearch. Choosing a brand refills the
 * categories, and choosing a category raises OnSelectedChanged with that category's url. A
 * single-category fetch runs asynchronously on the search, collecting unique records from its
 * progress events until progress reaches 100, then raises OnFetchCompleted. FetchAll and
 * FetchBranch instead run a background worker that searches every category of the given brands in
 * parallel, writes one CSV per brand, reports progress by finished categories and ends with
 * OnFetchAllCompleted.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Velnefen.IO;

namespace Velnefen.Search
{
  public partial class BrandCategory : System.Windows.Forms.UserControl
  {
    #region Private 
    private delegate void SetDelegate();

    /// <summary>
    /// Brand trees in display order; entry i matches item i of the Brand box, and each brand's
    /// SubCategory order matches the Category box items.
    /// </summary>
    System.Collections.Generic.List<SiteCategory> data = new System.Collections.Generic.List<SiteCategory>();

    private ISearch _search;
    /// <summary>
    /// Records gathered for the current single-category fetch; the same instance is handed to
    /// OnFetchCompleted and is cleared when the next request is accepted.
    /// </summary>
    private System.Collections.Generic.List<Record> _list = new System.Collections.Generic.List<Record>();
    #endregion
    #region ROM

    public BrandCategory()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Write-only; it must be set before any fetch, since every fetch calls into it.
    /// </summary>
    public ISearch MySearch
    {
      set { _search = value; }
    }

    /// <summary>
    /// True only when both a brand and a category are selected and both matching entries in data
    /// are non-null.
    /// </summary>
    public bool isFixed
    {
      get
      {
        if (this.Brand.SelectedIndex != -1
          && this.Category.SelectedIndex != -1
          && this.data[this.Brand.SelectedIndex] != null
          && this.data[this.Brand.SelectedIndex].SubCategory[this.Category.SelectedIndex]!=null)
        {
          return true;
        }
        return false;
      }
    }

    public string SelectedBrand
    {
      get { return (string)Brand.SelectedItem;}
    }

    public string SelectedCategory
    {
      get { return (string)Category.SelectedItem; }
    }

    public SiteCategory[] Data
    {
      set 
      { 
        // A null value makes ToList throw before the drop-downs are rebuilt.
        this.data = value.ToList<SiteCategory>();
        Reload();
      }
    }

    #endregion

    /// <summary>  実装
    /// 
    /// </summary>
    void Reload()
    {
      this.Brand.Items.Clear();
      this.Category.Items.Clear();

      foreach (SiteCategory item in this.data)
      {
        this.Brand.Items.Add(item["name"]);
      }
      if (this.Brand.Items.Count > 0)
      {
       // Selecting the first brand raises Brand_SelectedIndexChanged, which fills the categories
       // and selects the first, which in turn raises OnSelectedChanged.
       this.Brand.SelectedIndex = 0;
      }
    }

    private void Brand_SelectedIndexChanged(object sender, EventArgs e)
    {
      SiteCategory category = this.data[this.Brand.SelectedIndex];

      this.Category.Items.Clear();
      // A brand with no subcategories leaves the Category box empty with no selection.
      if (category != null && category.SubCategory.Count > 0)
      {
        // Width of the longest category name, in pixels, and never less than the box itself.
        int max = this.Category.Width;
        foreach (SiteCategory item in category.SubCategory)
        {
          this.Category.Items.Add(item["name"]);
          max = Math.Max(max, System.Windows.Forms.TextRenderer.MeasureText(item["name"], this.Category.Font).Width);
        }
        this.Category.SelectedIndex = 0;
        this.Category.DropDownWidth =  max;
      }

    }

    private void Category_SelectedIndexChanged(object sender, EventArgs e)
    {
      // BrandChanged is always false here; the url is found through both combo indexes into data.
      SelectedChanged(new BrandCategoryChangedEventArg()
      {
        BrandChanged = false,
        Url = this.data[this.Brand.SelectedIndex].SubCategory[this.Category.SelectedIndex]["url"]
      });
    }

    public void FetchSelectedBrandCategory()
    {
      SiteCategory category = data[this.Brand.SelectedIndex];
      // These handlers are added on every call and removed when progress reaches 100, or at once
      // when the search refuses the request.
      _search.OnProgressChanged += new EventHandler(search_OnProgressChanged);
      _search.Status.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Status_PropertyChanged);

      // True means the request was accepted, so earlier results are dropped; on false the handlers
      // just attached are detached again, which works because delegate removal matches by target
      // and method, not by instance.
      if (_search.DoAsync(new Condition
      {
        Category = category.SubCategory[this.Category.SelectedIndex]["url"],
      }))
      {
        _list.Clear();
      }
      else
      {
        _search.OnProgressChanged -= new EventHandler(search_OnProgressChanged);
        _search.Status.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Status_PropertyChanged);
      }
    }

    private void search_OnProgressChanged(object sender, EventArgs e)
    {
      ISearch search = (ISearch)sender;
      SearchEventArgs ev = (SearchEventArgs)e;

      if (ev.Product != null)
      {
        // 検索結果が返却された時
        if (_list.Where(rec => rec.Name.Equals(ev.Product.Name)).Count() == 0)
        {
          this._list.Add(ev.Product);
        }
      }

      // With no total, the search's own percentage is passed on; with a total, progress is the
      // share of unique records collected, so 30 of 120 gives 25.
      if (ev.Count == 0)
      {
        ProgressChanged((int)ev.Progress);
      }
      else
      {
        ProgressChanged((int)(100d * this._list.Count / ev.Count));
      }

      // 終了時
      if ((int)ev.Progress == 100)
      {
        ProgressChanged(100);
        // Detaching before OnFetchCompleted means a completion handler that starts another fetch
        // keeps the handlers it attaches.
        search.OnProgressChanged -= new EventHandler(search_OnProgressChanged);
        this._search.Status.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Status_PropertyChanged);

        FetchCompleted(this._list);
      }
    }

    private void Status_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      SearchStatus status = (SearchStatus)sender;
      if (status.Value == SearchStats.Busy)
      {
      }
    }

    public void FetchAll()
    {
      // BackgroundWorker throws InvalidOperationException if an earlier run is still busy.
      this.WorkerFetchAll.RunWorkerAsync(this.data);
    }

    public void FetchBranch()
    {
      System.Collections.Generic.List<SiteCategory> list = new System.Collections.Generic.List<SiteCategory>();
      // Only the selected brand is searched, through the same worker path as FetchAll.
      list.Add(this.data[this.Brand.SelectedIndex]);

      this.WorkerFetchAll.RunWorkerAsync(list);
    }

    private void WorkerFetchAll_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      var worker = sender as System.ComponentModel.BackgroundWorker;
      var data = e.Argument as System.Collections.Generic.List<SiteCategory>;
      // Total number of categories over all brands, used as the progress denominator.
      int max = 0;

      // 最大値を求める
      foreach (var brand in data)
      {
        max += brand.SubCategory.Count;
      }

      // 初期化
      worker.ReportProgress(0);

      // Counts finished categories across all brands: with brands of 3 and 5 categories max is 8,
      // and the fourth finished category reports 50.
      int index = 0;
      foreach (var pair in data)
      {
        // One CSV per brand, named after the brand; the header lists ten columns in the order each
        // record row is written.
        CSV _csv = new CSV(pair["name"]+".csv",10,0);
        _csv.Add(new string[]{
          "商品ＵＲＬ",
          "商品カテゴリ",
          "商品名",
          "商品名\u3000日本語",
          "商品イメージ画像１",
          "商品イメージ画像２",
          "商品イメージ画像３",
          "商品説明文",
          "商品説明文\u3000日本語",
          "商品価格"
        });

        // Up to eight categories of a brand are searched at once; Math.Max keeps the degree at
        // least 1 for a brand with no categories, since ParallelOptions rejects 0.
        var categoryOptions = new ParallelOptions
        {
          MaxDegreeOfParallelism = Math.Max(1, Math.Min(pair.SubCategory.Count, 8))
        };
        Parallel.ForEach(pair.SubCategory, categoryOptions, category => 
        {
          var items = new System.Collections.Generic.List<string>();
          // A category with children is searched through each child's url; a leaf is searched
          // through its own url.
          if (category.SubCategory.Count > 0)
          {
            items.AddRange(category.SubCategory.Select(item=>item["url"]).ToArray());
          }
          else
          {
            items.Add(category["url"]);
          }

          // URLを検索
          var urlOptions = new ParallelOptions
          {
            MaxDegreeOfParallelism = Math.Min(pair.SubCategory.Count, 8)
          };
          Parallel.ForEach(items, urlOptions, url =>
          {
            System.Collections.Generic.List<Record> ret = this._search.Do(
              new Condition  {Category = url,});

            Trace.WriteLine(string.Format("{0}[{1}]:{2}個 URL:[{3}]", pair["name"], category["name"], ret.Count, url));
            if (ret.Count > 0)
            {
              // Each record gets its own task; records lacking both a description and images first
              // have their details filled in by reference.
              Parallel.ForEach(ret, new ParallelOptions { MaxDegreeOfParallelism = ret.Count }, rec =>
              {
                if (rec.Description.Length == 0 && rec.ImageLinks.Count == 0)
                {
                  this._search.GetProductDetails(ref rec);
                }
                _csv.Add(new string[] { rec.Uri, rec.Category, rec.Name, rec.Reserve[0],
                  rec.ImageLinks.ElementAtOrDefault(0), rec.ImageLinks.ElementAtOrDefault(1), rec.ImageLinks.ElementAtOrDefault(2),
                  rec.Description, rec.Reserve[1], rec.Price });
              });
            }
            // Written out per url, so a brand's file grows while that brand is still being
            // searched.
            _csv.flush();
          });

          // Interlocked because categories finish on parallel threads.
          Interlocked.Increment(ref index);
          worker.ReportProgress((int)(100d * index / max));
        });
      }
    }

    /// <summary>
    /// BackgroundWorker raises this on the thread that started it when that thread has a
    /// synchronization context, so OnProgressChanged subscribers can update controls.
    /// </summary>
    private void WorkerFetchAll_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
    {
      ProgressChanged(e.ProgressPercentage);
    }

    /// <summary>
    /// GetBaseException gives the message of the innermost exception rather than of a wrapper.
    /// </summary>
    private void WorkerFetchAll_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
      // The completion event always carries an empty list, and the worker's error, if any.
      FetchAllCompleted(new System.Collections.Generic.List<Record>(), e.Error == null ? string.Empty : e.Error.GetBaseException().Message);
    }
  }
}
