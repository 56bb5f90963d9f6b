using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Serilog;

namespace TestSyncLibrary
{
    /// <summary>
    /// Reads the tenant's SQLite database: start item names, and a list's view written as a
    /// ';'-separated file (a header line of column names, then a line per row) for CSVImporter.
    /// </summary>
    public class SyncTool
    {
        public string GetItemName(int itemId, string connectionString)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT ItemName FROM Items WHERE ItemId = $itemId";
            command.Parameters.AddWithValue("$itemId", itemId);
            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Writes every row of the view to Views/{tenant}\{listName}-{jobId}.txt, the path that
        /// ProcessImport.ProcessLists checks.
        /// </summary>
        public void GetView(string listName, string viewName, string jobId, string tenant, string connectionString, string viewDirectory)
        {
            var viewFile = Path.Combine(viewDirectory, tenant + @"\" + listName + "-" + jobId + ".txt");
            WriteView(viewFile, connectionString, "SELECT * FROM " + viewName, null);
        }

        /// <summary>
        /// Writes the view's rows of one start item to Views/{tenant}\{listName}-{startPointId}-{jobId}.txt,
        /// the path that ProcessImport.ProcessStartPoints checks, and returns the CAML that limits the
        /// delete and the update to that start item's items.
        /// </summary>
        public string GetViewTest(int startPointId, string jobId, string tenant, string viewName, string listName, string connectionString, string viewDirectory)
        {
            var viewFile = Path.Combine(viewDirectory, tenant + @"\" + listName + "-" + startPointId + "-" + jobId + ".txt");
            WriteView(viewFile, connectionString, "SELECT * FROM " + viewName + " WHERE StartPointID = $startPointId", startPointId);
            return "<View><Query><Where><Eq><FieldRef Name='StartPointID' /><Value Type='Number'>" + startPointId
                + "</Value></Eq></Where></Query><RowLimit>1000</RowLimit></View>";
        }

        /// <summary>
        /// A view with no rows gives an empty file; a database error is logged and gives no file.
        /// </summary>
        private static void WriteView(string viewFile, string connectionString, string sql, int? startPointId)
        {
            try
            {
                var text = new StringBuilder();
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = sql;
                    if (startPointId != null)
                        command.Parameters.AddWithValue("$startPointId", startPointId);
                    using var reader = command.ExecuteReader();
                    var columns = Enumerable.Range(0, reader.FieldCount);
                    while (reader.Read())
                    {
                        if (text.Length == 0)
                            text.AppendLine(string.Join(";", columns.Select(reader.GetName)));
                        text.AppendLine(string.Join(";", columns.Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(viewFile)!);
                File.WriteAllText(viewFile, text.ToString());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "View {ViewFile} not generated: {Message}", viewFile, ex.Message);
            }
        }
    }
}
