/*
 * Keeps a temporary Access database in the search temp folder and pages query results into a
 * ListView. DbConnection must run first: it creates the database file when MDB.isValid fails and
 * stores the connection string in ListRecordDbGlobVar.ConStr, which ExecSQLQry then uses.
 * ExecSQLQry fills one shared DataTable. FillLsvData computes page bounds from NRPP and Page and
 * writes TotalRec, TotalPages, RecStart and RecEnd back into the same static class for callers to
 * read.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;
using Velnefen.Search;
using ADOX;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace Velnefen.Search.Base

{
    /// <summary>
    /// Shared state of the record database and its paging.
    /// </summary>
    public class ListRecordDbGlobVar
    {

        /// <summary>
        /// Set by DbConnection and read by ExecSQLQry, so DbConnection has to run before any query.
        /// </summary>
        public static string ConStr;
        /// <summary>
        /// A single table reused by every ExecSQLQry call, so a table returned earlier changes when
        /// the next query runs.
        /// </summary>
        public static DataTable sqlDataTable = new DataTable();
        public static int TotalRec;
        /// <summary>
        /// Records per page; must be above zero before FillLsvData, which divides by it.
        /// </summary>
        public static int NRPP;
        public static int Page;
        public static int TotalPages;
        /// <summary>
        /// RecStart and RecEnd are one-based, inclusive bounds of the page shown; page 3 of 25 rows
        /// at 10 per page gives 21 and 25.
        /// </summary>
        public static int RecStart;
        public static int RecEnd;

    }
    public class ListRecordDb
    {
        /// <summary>
        /// Reading Search.TempPath runs the Search static constructor, which creates the folder
        /// before this path is used.
        /// </summary>
        private static string dbPath = Search.TempPath + "temp.mdb";
        private static MDB _db = new MDB(dbPath);

        /// <summary>
        /// Returns true only when a connection to the file opens; any exception, including one from
        /// Create, goes to debug output and gives false.
        /// </summary>
        public static bool DbConnection()
        {
            bool conn = false;
            try
            {
                if (!_db.isValid())
                    _db.Create();
                ListRecordDbGlobVar.ConStr = _db.ConnectString;
                OleDbConnection myConnection = new OleDbConnection(ListRecordDbGlobVar.ConStr);
                myConnection.Open();
                conn = true;
                myConnection.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                conn = false;
            }
            return conn;
        }
        /// <summary>
        /// Runs the query on its own connection; on error the message goes to debug output and the
        /// shared table is returned as it stands.
        /// </summary>
        public static DataTable ExecSQLQry(string SQLQuery)
        {
            try
            {
                OleDbConnection conn = new OleDbConnection(ListRecordDbGlobVar.ConStr);
                OleDbDataAdapter adaptar = new OleDbDataAdapter(SQLQuery, conn);
                OleDbCommandBuilder cmdbd = new OleDbCommandBuilder(adaptar);
                // Reset drops both rows and columns, so a query with a different shape does not
                // inherit the previous schema.
                ListRecordDbGlobVar.sqlDataTable.Reset();
                adaptar.Fill(ListRecordDbGlobVar.sqlDataTable);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error : " + ex.ToString());
            }
            return ListRecordDbGlobVar.sqlDataTable;
        }
        /// <summary>
        /// Fill the ListView with the current page of records.
        /// </summary>
        /// <param name="sqlData">The specify DataTable object for filled.</param>
        /// <param name="lvList">The fill target of ListView.</param>
        /// <param name="imageID">Def Icon ID.</param>
        public static void FillLsvData(DataTable sqlData, ListView lvList, int imageID)
        {
            int i = 0, j = 0, k = 0;
            lvList.Clear();

            // 25 rows with NRPP 10 give 2 full pages plus one partial page, so TotalPages is 3.
            ListRecordDbGlobVar.TotalRec = sqlData.Rows.Count;
            ListRecordDbGlobVar.TotalPages = ListRecordDbGlobVar.TotalRec / ListRecordDbGlobVar.NRPP;
            if (ListRecordDbGlobVar.TotalRec % ListRecordDbGlobVar.NRPP > 0)
                ListRecordDbGlobVar.TotalPages++;

            //ColHeader
            for (i = 0; i <= sqlData.Columns.Count - 1; i++)
                lvList.Columns.Add(sqlData.Columns[i].ColumnName);

            // Zero-based row range [RecStart, RecEnd) for the page; page 3 at 10 per page covers
            // rows 20 to 29.
            int RecStart = (ListRecordDbGlobVar.Page - 1) * ListRecordDbGlobVar.NRPP;
            int RecEnd = ListRecordDbGlobVar.Page * ListRecordDbGlobVar.NRPP;

            ListRecordDbGlobVar.RecStart = RecStart + 1;
            if (RecEnd > ListRecordDbGlobVar.TotalRec)
                ListRecordDbGlobVar.RecEnd = ListRecordDbGlobVar.TotalRec;
            else
                ListRecordDbGlobVar.RecEnd = RecEnd;

            // The break cuts a partial last page at TotalRec, so for page 3 of 25 rows only rows
            // 20 to 24 are added; a page past TotalPages adds none.
            for (i = RecStart; i < RecEnd; i++)
            {
                if (i >= ListRecordDbGlobVar.TotalRec)
                    break;

                // The first column becomes the item text with the given image index; the other
                // columns become sub-items, with DBNull shown as empty text.
                lvList.Items.Add(sqlData.Rows[i][0].ToString(), imageID);
                for (j = 1; j <= sqlData.Columns.Count - 1; j++)
                {
                    if(!Convert.IsDBNull(sqlData.Rows[i][j]))
                        lvList.Items[k].SubItems.Add(sqlData.Rows[i][j].ToString());
                    else
                        lvList.Items[k].SubItems.Add("");
                }
                // k counts items added in this call; the list was cleared, so k matches the item's
                // position in Items.
                k++;
            }
            for (i = 0; i <= sqlData.Columns.Count - 1; i++)
            {
                // Each column gets an equal share of the list width less 8; a width of 800 over 4
                // columns gives 192, which takes the header-size branch. In both branches
                // AutoResize sets the final width.
                int w = lvList.Width / sqlData.Columns.Count - 8;
                if (w > 1450)
                {
                    lvList.Columns[i].Width = w;
                    lvList.Columns[i].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                }
                else
                {
                    lvList.Columns[i].Width = 2000;
                    lvList.Columns[i].AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
                }
            }
        }

    }

    /// <summary>
    /// Wraps the path of one Access database file: it checks that the file opens, creates it
    /// through ADOX and builds its OLE DB connection string.
    /// </summary>
    public class MDB
    {
        private readonly string path;
        /// <summary>
        /// Construct with database file path.
        /// </summary>
        /// <param name="path">Path of database file as ODJC datasource.</param>
        public MDB(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Create a Access database(*.mdb)
        /// </summary>
        public bool Create()
        {
            var cat = new ADOX.CatalogClass();
            try
            {
                // Any existing file is deleted first, so Create starts an empty database; only COM
                // errors are caught here, so a failed delete reaches the caller.
                if (File.Exists(path))
                    File.Delete(path);
                cat.Create(ConnectString);
                // The catalog's connection here, and the catalog in finally, are released until
                // their reference count reaches zero.
                FinalReleaseComObject(cat.ActiveConnection);
                return true;
            }
            catch (COMException ex)
            {
                Debug.WriteLine(ex.ToString());
                return false;
            }
            finally
            {
                FinalReleaseComObject(cat);
            }
        }

        /// <summary>
        /// Returns false when the file is missing or fails to open; a failed open also shows the
        /// exception in a message box.
        /// </summary>
        public bool isValid()
        {
            bool conn = false;
            if (!File.Exists(path))
                return false;
            else
            {
                try
                {
                    OleDbConnection myConnection = new OleDbConnection(this.ConnectString);
                    myConnection.Open();
                    conn = true;
                    myConnection.Close();
                }
                catch (Exception ex)
                {
                    conn = false;
                    MessageBox.Show("Error : " + ex.ToString());
                }
                return conn;
            }
        }
        /// <summary>
        /// Force release COM cursor.
        /// </summary>
        /// <param name="obj">Object type usually</param>
        private static void FinalReleaseComObject(object obj)
        {
            while (Marshal.ReleaseComObject(obj) > 0) ;
        }
        public string ConnectString
        {
            // The ACE OLE DB provider with the file path as data source; Create passes the same
            // string to ADOX.
            get { return String.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0}", path); }
        }

    }
}
