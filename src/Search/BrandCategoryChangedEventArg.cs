/*
 * Event data for a brand or category selection change: the selected category's url and whether the
 * brand itself changed.
 */
using System;
using System.Xml.Serialization;

namespace Velnefen.Search
{
  public class BrandCategoryChangedEventArg : EventArgs
  {
    private bool brandChanged;
    private string url;

    public string Url 
    {
      get { return url; }
      set { url = value; }
    }

    public bool BrandChanged 
    {
      get { return brandChanged; }
      set { brandChanged = value; }
    }
  }
}
