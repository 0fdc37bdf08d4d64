using System;
using System.Collections.Generic;

namespace Velnefen.Search
{
    public interface ISearch
    {
        #region >>> Events <<<
        event EventHandler OnProgressChanged;

        #endregion

        #region >>> Public Methods <<<

        /// <summary>
        /// Scrap category recursively.
        /// </summary>
        /// <param name="category">Start category for scrapiing.</param>
        /// <returns>Result of search record list.</returns>
        List<Record> Scrap(SiteCategory category);

        /// <summary>
        /// Break a running search job.
        /// </summary>
        void Stop();

        
        /// <summary>
        /// Text of the most recent failure, or empty when none has occurred.
        /// </summary>
        string LastErrorMsg { get;}

        /// <summary>
        /// Get record column order of search result.
        /// </summary>
        List<string> RecordColumn { get;}

        /// <summary>
        /// Categories matching the keywords; report receives progress as a fraction or percentage
        /// chosen by the implementation.
        /// </summary>
        IEnumerable<SiteCategory> Division(string keywords, Action<double> report);


        IEnumerable<SiteCategory> Category(string name);

        IEnumerable<SiteCategory> Category(SiteCategory category);

        IEnumerable<SiteCategory> SubCategory(string name);

        /// <summary>
        /// List top-keyword x search result.
        /// </summary>
        /// <param name="keywords">Query Keywords</param>
        /// <param name="X">Limit to show top-x search results.</param>
        /// <returns>List of search results.</returns>
        List<Record> TopX(List<string> keywords, int X);


        List<Record> Do(Condition cond);
        
        /// <summary>
        /// Returns a count and fills the page list passed by reference.
        /// </summary>
        int Do(Condition cond, ref List<string> pages);

        /// <summary>
        /// Starts a search without waiting; progress comes through OnProgressChanged.
        /// </summary>
        bool DoAsync(Condition cond);

        /// <summary>
        /// Returns the number of results for the given request object.
        /// </summary>
        int GetResultNum(object obj);

        /// <summary>
        /// Fills the category lists; returns false on failure.
        /// </summary>
        bool LoadCategory();

        /// <summary>
        /// Refreshes the record in place; returns whether details were fetched.
        /// </summary>
        bool GetProductDetails(ref Record prod);

        #endregion

        #region >>> Public Properties <<<
        string Site { get; }

        /// <summary>
        /// E-Commerce web site category of search.
        /// </summary>
        SiteCategory[] MainCategories { get; }
        SiteCategory[] SubCategories { get; }

        /// <summary>
        /// Geographical locaion
        /// </summary>
        Nation Area { get;}

        /// <summary>
        /// Search Encoding.
        /// </summary>
        string Encoding { get; }

        /// <summary>
        /// Xml File Name.
        /// </summary>
        string Xml { get; }

        /// <summary>
        /// Whether a search job is running.
        /// </summary>
        SearchStatus Status { get; }
        #endregion





    }
}
