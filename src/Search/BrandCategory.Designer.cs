using System;
using System.Threading;
using System.Xml.Serialization;

namespace Velnefen.Search
{
  public partial class BrandCategory
  {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Category = new System.Windows.Forms.ComboBox();
      this.Brand = new System.Windows.Forms.ComboBox();
      this.WorkerFetchAll = new System.ComponentModel.BackgroundWorker();
      this.SuspendLayout();
      // 
      // Category
      // 
      this.Category.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)));
      this.Category.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.Category.Font = new System.Drawing.Font("Pericles", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
      this.Category.FormattingEnabled = true;
      this.Category.Location = new System.Drawing.Point(130, 2);
      this.Category.Name = "Category";
      this.Category.Size = new System.Drawing.Size(169, 24);
      this.Category.TabIndex = 12;
      this.Category.SelectedIndexChanged += new System.EventHandler(this.Category_SelectedIndexChanged);
      // 
      // Brand
      // 
      this.Brand.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)));
      this.Brand.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.Brand.Font = new System.Drawing.Font("MS UI Gothic", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (128)));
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
      // BrandCategory
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.Category);
      this.Controls.Add(this.Brand);
      this.Name = "BrandCategory";
      this.Size = new System.Drawing.Size(302, 29);
      this.ResumeLayout(false);

    }

    #endregion

    private System.Windows.Forms.ComboBox Category;
    private System.Windows.Forms.ComboBox Brand;
    private System.ComponentModel.BackgroundWorker WorkerFetchAll;

    #region Event

    public event EventHandler OnFetchCompleted
    {
      add
      {
        EventHandler handledby, original;
        do
        {
          original = FetchCompletedEvent;
          handledby = (EventHandler)System.Delegate.Combine(original, value);
        }
        while (
        original != System.Threading.Interlocked.CompareExchange(ref FetchCompletedEvent, handledby, original));
      }

      remove
      {
        EventHandler handledby, original;
        do
        {
          original = FetchCompletedEvent;
          handledby = (EventHandler)System.Delegate.Remove(original, value);
        }
        while (
        original != System.Threading.Interlocked.CompareExchange(ref FetchCompletedEvent, handledby, original));
      }
    }

    private event EventHandler FetchCompletedEvent;

    protected void FetchCompleted(System.Collections.Generic.List<Record> data)
    {
      if (FetchCompletedEvent != null)
        FetchCompletedEvent(this, new SearchEventArgs { DataSet = data });
    }

    public event EventHandler OnFetchAllCompleted
    {
      add
      {
        EventHandler handledby, original;
        do
        {
          original = FetchAllCompletedEvent;
          handledby = (EventHandler)System.Delegate.Combine(original, value);
        }
        while (
        original != System.Threading.Interlocked.CompareExchange(ref FetchAllCompletedEvent, handledby, original));
      }

      remove
      {
        EventHandler handledby, original;
        do
        {
          original = FetchAllCompletedEvent;
          handledby = (EventHandler)System.Delegate.Remove(original, value);
        }
        while (
        original != System.Threading.Interlocked.CompareExchange(ref FetchAllCompletedEvent, handledby, original));
      }
    }

    private event EventHandler FetchAllCompletedEvent;

    protected void FetchAllCompleted(System.Collections.Generic.List<Record> data, string error = "")
    {
      if (FetchAllCompletedEvent != null)
        FetchAllCompletedEvent(this, new SearchEventArgs { DataSet = data, ErrMsg = error });
    }

    // Delegate for SelectedChanged events
    public delegate void SelectedChangedEventHandler(
        object sender, BrandCategoryChangedEventArg e);

    public event SelectedChangedEventHandler OnSelectedChanged
    {
      add
      {
        SelectedChangedEventHandler handledby, original;
        do
        {
          original = SelectedChangedEvent;
          handledby = (SelectedChangedEventHandler)System.Delegate.Combine(original, value);
        } while (original != System.Threading.Interlocked.CompareExchange(ref SelectedChangedEvent, handledby, original));
      }

      remove
      {
        SelectedChangedEventHandler handledby, original;
        do
        {
          original = SelectedChangedEvent;
          handledby = (SelectedChangedEventHandler)System.Delegate.Remove(original, value);
        } while (original != System.Threading.Interlocked.CompareExchange(ref SelectedChangedEvent, handledby, original));
      }
    }

    private event SelectedChangedEventHandler SelectedChangedEvent;

    protected void SelectedChanged(BrandCategoryChangedEventArg e)
    {
      if (SelectedChangedEvent != null)
        SelectedChangedEvent(this, e);
    }


    // Delegate for ProgressChanged events
    public delegate void ProgressChangedEventHandler(
        object sender, int percentage);

    public event ProgressChangedEventHandler OnProgressChanged
    {
      add
      {
        ProgressChangedEventHandler handledby, original;
        do
        {
          original = ProgressChangedEvent;
          handledby = (ProgressChangedEventHandler)System.Delegate.Combine(original, value);
        } while (original != System.Threading.Interlocked.CompareExchange(ref ProgressChangedEvent, handledby, original));
      }

      remove
      {
        ProgressChangedEventHandler handledby, original;
        do
        {
          original = ProgressChangedEvent;
          handledby = (ProgressChangedEventHandler)System.Delegate.Remove(original, value);
        } while (original != System.Threading.Interlocked.CompareExchange(ref ProgressChangedEvent, handledby, original));
      }
    }

    private event ProgressChangedEventHandler ProgressChangedEvent;

    protected void ProgressChanged(int percentage)
    {
      if (ProgressChangedEvent != null)
        ProgressChangedEvent(this, percentage);
    }

    #endregion
  }
}
