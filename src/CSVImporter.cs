/*
 * Imports rows from a semicolon-separated file into a SharePoint list and deletes list items,
 * using a certificate-authenticated ClientContext that GetContext creates fresh inside each public
 * method. ImportCsvToSharePointAsync parses the file into dictionaries and inserts each one with
 * retries. UpdateRecords loads the file into a DataTable, matches rows to existing items by a key
 * built from columns whose names contain "ID" or "Id", and updates or adds them. Both report
 * progress by changing a caller-supplied Status object and sending the status list through
 * INotificationSender after each row. DeleteAllItems and DeleteFilterItems remove items in
 * repeated rounds until the list or view is empty.
 */
using Microsoft.SharePoint.Client;
using Serilog.Core;
using System.Data;
using Microsoft.Extensions.Configuration;
using PnP.Framework;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Http;
using Newtonsoft.Json;




namespace Calnolio.Synctool.Library
{

    /// <summary>
    /// Counters, contexts and parsed data are locals of each method, so between calls the instance
    /// carries only the configuration, the logger and the shared HttpClient.
    /// </summary>
    public class CSVImporter
    {
        /// <summary>
        /// GetContext reads the app id, the certificate path and the certificate password from the
        /// SharePointAzureAd section of this configuration.
        /// </summary>
        private IConfiguration _config;
        /// <summary>
        /// Defines how often a notification will be sent during processing.
        /// </summary>
        private const int NotificationBatchSize = 10;
        /// <summary>
        /// Static, so all instances share one HttpClient for the batch and final JSON posts.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private Logger _logger;
        /// <summary>
        /// Only stores both dependencies; no SharePoint connection is made until a public method
        /// calls GetContext.
        /// </summary>
        public CSVImporter(Logger logger, IConfiguration configuration)
        {
            _logger = logger;
            _config = configuration;
        }
        /// <summary>
        /// Each call builds a new certificate-based AuthenticationManager and returns a new context
        /// for siteUrl, which callers dispose through using. The tenant domain comes from the site
        /// host: a host of the form name.sharepoint.com gives the domain name.onmicrosoft.com.
        /// </summary>
        private ClientContext GetContext(string siteUrl)
        {
            _logger.Information("SiteUrl " + siteUrl);
            var tenantId = getTenantId(siteUrl);
            string clientId = _config["SharePointAzureAd:AppId"];
            string certificatePath = _config["SharePointAzureAd:Certificate"];
            string certificatePassword = _config["SharePointAzureAd:CertificatePassword"];

            AuthenticationManager authenticationManager = AuthenticationManager.CreateWithCertificate(
                clientId,
                certificatePath,
                certificatePassword,
                tenantId + ".onmicrosoft.com");

            return authenticationManager.GetContext(siteUrl);
        }

        /// <summary>
        /// Extracts the tenant name: lowercases the URL, removes "-admin" and the http or https
        /// scheme, then keeps everything before ".sharepoint.com". For a host
        /// "name-admin.sharepoint.com" followed by a path, the result is "name". Null or empty
        /// input is returned unchanged.
        /// </summary>
        private string getTenantId(string siteUrl)
        {
            var returnValue = siteUrl;

            if (!string.IsNullOrEmpty(returnValue))
            {
                // Removing "-admin" first lets an admin-centre URL resolve to the same tenant name
                // as its regular sites.
                returnValue = returnValue.ToLower().Replace("-admin", "");
                returnValue = returnValue.ToLower().Replace("https://", "");
                returnValue = returnValue.ToLower().Replace("http://", "");
                // The URL must contain ".sharepoint.com". Otherwise IndexOf returns -1, Substring
                // throws ArgumentOutOfRangeException, and the exception propagates out of
                // GetContext to the public caller.
                int index = returnValue.ToLower().IndexOf(".sharepoint.com");
                returnValue = returnValue.Substring(0, index);
            }

            return returnValue;
        }

        /// <summary>
        /// Inserts every parsed row as a new item and does not look for existing items. Each record
        /// goes through InsertRecord, which makes up to three attempts. After each record the
        /// status object is updated and sent, every tenth record also sends a progress message, and
        /// the loop pauses after every fiftieth record. At the end a final color and message are
        /// set and a result summary is posted to externalApiUrl if one is given. Any exception is
        /// logged and rethrown.
        /// </summary>
        public async Task ImportCsvToSharePointAsync( INotificationSender _notificationSender,
            List<Status> listNames,
            Status listItem,
            string jobId,
            string siteUrl,
            string listName,
            string fileName,
            string _tenant,
            string externalApiUrl)
        {
            try
            {
                using ClientContext context = GetContext(siteUrl);
                // Loading the list and executing before the file is read makes a wrong list title
                // fail before any parsing work is done.
                List list = context.Web.Lists.GetByTitle(listName);
                context.Load(list);
                await context.ExecuteQueryAsync();

                // Parse the CSV file
                var records = ParseCsv(fileName);
                // Divisor for the progress percentage. It is read only inside the loop, which does
                // not run when the file has no records.
                var csvRecordCount = records.Count;
                var insertedCount = 0;
                var processedCount = 0;
                var updatedCount = 0;

                var batchInsertUpdateNotifications = new List<string>();
                // One-based record number, passed to InsertRecord only for its log messages.
                int index = 1;
                foreach (var record in records)
                {
                    // Insert a new record in SharePoint
                    if (InsertRecord(index, context, list, record))
                    {
                        insertedCount++;
                    }
                    // Update the progress
                    processedCount++;
                    listItem.Color = "orange";
                    // For record 3 of 8: 100.0 / 8 = 12.5, and 3 × 12.5 = 37.5, which the cast
                    // truncates to 37. The last record always gives 100.
                    listItem.Progress = (int)(processedCount * (float)(100.0 / csvRecordCount));
                    listItem.Message = $"{processedCount} van {csvRecordCount} items gesynchroniseerd";
                    // Sent after every record. The status object is changed in place and then the
                    // whole listNames collection goes out.
                    await _notificationSender.SendListStatus(_tenant, listNames);

                    // Send notification if needed
                    if (processedCount % NotificationBatchSize == 0)
                    {
                        await  _notificationSender.SendProgress(_tenant, "Progtess is " + processedCount);
                    }

                    // Throttle the loop with a delay (simulating backoff)
                    if (processedCount % 50 == 0)  // Every 50 items, wait 5 seconds
                    {
                        await Task.Delay(5000);
                    }
                    index++;
                    // Batch notification for insert/update counts
                    if (processedCount % NotificationBatchSize == 0)
                    {
                        batchInsertUpdateNotifications.Add($"Processed {insertedCount + updatedCount} records.");
                        await SendBatchNotificationAsync(externalApiUrl, batchInsertUpdateNotifications);
                        batchInsertUpdateNotifications.Clear(); // Clear after sending
                    }
                }
                // Serialized by the final notification as an object with TotalProcessed, Inserted
                // and Updated properties.
                var result = new { TotalProcessed = processedCount, Inserted = insertedCount, Updated = updatedCount };
                // Green only when every processed record counts as inserted or updated. With 10
                // processed and 8 inserted, the status turns red with the "completed with errors"
                // text. With none inserted, it turns red with "Import operation failed".
                if (processedCount== insertedCount+updatedCount)
                {
                    // The final message and color are only set on the object here. No
                    // SendListStatus call follows, so delivering them is up to the caller.
                    listItem.Message = "Succesvol gesynchroniseerd";
                    listItem.Color = "green";
                }
                else
                {
                    listItem.Message = (insertedCount + updatedCount> 0) ? "Imported operation completed with errors": "Import operation failed";
                    listItem.Color = "red";
                }


                if (!string.IsNullOrEmpty(externalApiUrl))
                {
                    await SendFinalNotificationAsync(externalApiUrl, result);
                }


            }
            catch (Exception ex)
            {
                // Logs the message with the exception and rethrows, so a failure anywhere in the
                // import reaches the caller.
                _logger.Error(ex,ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// Synchronizes the file with the list and returns the number of file rows, items added and
        /// items updated. Unless cleanInsert is true, items returned by the CAML view in
        /// filterValue are indexed by key. A file row with a matching key updates that item.
        /// Unmatched rows, and every row in cleanInsert mode, become new items. Each item is saved
        /// with its own ExecuteQuery, and a failure on one row is logged and skipped rather than
        /// stopping the run.
        /// </summary>
        public async Task<(int,int,int)> UpdateRecords(INotificationSender _notificationSender,
            List<Status> listNames,
            Status statusListItem,
            string jobId,
            string siteUrl,
            string listName,
            string fileName,
            string filterValue,
            string _tenant,
            bool cleanInsert=false,
            string externalApiUrl="")
        {
            _logger.Information("Syncing records with site {@siteUrl} for List {@listName}", siteUrl, listName);
            // The key columns and the key-to-item map are filled only when cleanInsert is false.
            // Otherwise both stay empty and every row key is just "KEY".
            List<string> uniqueKeyFields = new List<string>();
            Dictionary<string, ListItem> existingListItemsInSharepoint = new Dictionary<string, ListItem>();
            try
            {
                using ClientContext context = GetContext(siteUrl);
                List list = context.Web.Lists.GetByTitle(listName);
                context.Load(list);
                // The fields are loaded so each column can be checked for a DateTime type when
                // values are written.
                context.Load(list.Fields);
                await context.ExecuteQueryAsync();

                var sharePointFields = list.Fields;


               // Load the CSV file
               string fileContent = System.IO.File.ReadAllText(fileName);

                DataTable table = new DataTable();
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries accepts CRLF or LF
                // endings and drops blank lines. A quoted value containing ';' or a line break is
                // split like any other text.
                var lines = fileContent.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                var itemCount = 0;
                var itemUpdatedCount = 0;
                var itemAddedCount = 0;
                var csvRecordCount = 0;
                if (lines.Length > 0)
                {
                    // first row headers 
                    var headers = lines[0].Split(";".ToCharArray()).Select(cl => new DataColumn(cl));
                    // Header names are used untrimmed, so apart from the first column, which goes
                    // to Title, they must match SharePoint internal field names exactly. Duplicate
                    // header names make AddRange throw, and the outer handler rethrows.
                    table.Columns.AddRange(headers.ToArray());


                    // For each row, populate DataTable with values
                    lines.Skip(1).Select(st => table.Rows.Add(st.Split(";".ToCharArray()))).ToList();

                    List<string> listFields = new List<string>();
                    foreach (DataColumn cl in table.Columns)
                        listFields.Add(cl.ColumnName);
                   
                    if (!cleanInsert)
                    {
                        //Unquie Id Field
                        // Find columns with "ID" or "Id" in the column name
                        //Looping through datatable column names to get key fields
                        foreach (DataColumn column in table.Columns)
                        {
                            // This is a substring match, so "ProjectId", "EmployeeID" and
                            // "Identifier" all qualify. The chosen columns, in header order, form
                            // the composite key for both items and rows.
                            if (column.ColumnName.Contains("ID") || column.ColumnName.Contains("Id"))
                            {
                                uniqueKeyFields.Add(column.ColumnName);
                            }
                        }

                        if (list != null)
                        {
                            // filterValue is the whole ViewXml. Its RowLimit sets the page size,
                            // and its Where clause limits which items can be matched for update.
                            CamlQuery camlQuery = new CamlQuery();
                            camlQuery.ViewXml = filterValue;
                            ListItemCollectionPosition position = null;
                            // get existing items for update purposes.
                            do
                            {
                                // Each pass loads one page and its ListItemCollectionPosition,
                                // which is null after the last page and ends the loop.
                                camlQuery.ListItemCollectionPosition = position;
                                _logger.Information("Query for updating items : " + camlQuery.ViewXml);
                                //get all items in the list
                                ListItemCollection listItems = list.GetItems(camlQuery);
                                context.Load(listItems);
                                context.ExecuteQuery();
                               
                                position = listItems.ListItemCollectionPosition;
                                        foreach (ListItem item in listItems)
                                        {
                                            // An item whose key stays "KEY" has none of the key
                                            // fields among its loaded values and is never indexed.
                                            // When two items share a key, the first one loaded is
                                            // kept.
                                            var key = GetKey(item, uniqueKeyFields);
                                            if (key != "KEY")
                                                if (!existingListItemsInSharepoint.ContainsKey(key))
                                                    existingListItemsInSharepoint.Add(key, item);
                                        }
                            } while (position != null);
                        }// sharepoint list != null
                    }

                    _logger.Information("Updating or Adding items");
                    csvRecordCount = table.Rows.Count;
                    foreach (DataRow row in table.Rows)
                    {
                        try
                        {
                            bool update = false;
                            string message = "";
                            itemCount++;
                            ListItem listItem = null;
                            // With key columns ProjectId and EmployeeID holding 12 and 7, the key
                            // is "KEY-12-7". It matches an item only if SharePoint renders that
                            // item's field values as the same text.
                            var key = GetKey(table, row, uniqueKeyFields);
                            bool addItem = false;
                            _logger.Information("Processing record : " + key + "                                          ");

                            if (!cleanInsert)
                            {
                                // record exist in Sharepoint
                                if (existingListItemsInSharepoint.ContainsKey(key))
                                {
                                    // A matched item is reused. addItem is set in both branches,
                                    // so every row reaches the write block below.
                                    listItem = existingListItemsInSharepoint[key];
                                    addItem = true;
                                    itemUpdatedCount++;
                                    update = true;
                                    message = "Updated - " +itemCount.ToString() + " [ " + listItem.Id + " ] ";
                                }
                            }

                            if (!update)
                            {
                                //  not update mode - just add
                                ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                                // AddItem only queues the new item. It is created on the server
                                // when the ExecuteQuery after Update runs.
                                listItem = list.AddItem(itemCreateInfo);
                                itemAddedCount++;
                                addItem = true;
                                message = "Inserted - " + itemCount.ToString();
                            }
                            //format values not set thru logic above
                            if (listItem != null)
                            {
                                var i = 0;
                                if (addItem)
                                {

                                    // first column of csv is the title of the item by default
                                    try { 
                                        // listFields follows column order, so i counts positions
                                        // and the first column is always written to Title,
                                        // whatever its header.
                                        foreach (var field in listFields)
                                        {

                                            string tempField = field;
                                            tempField = (i == 0) ? "Title" : field;
                                   
                                            bool isDate = false;
                                            // Fields are matched on InternalName with an exact,
                                            // case-sensitive comparison. A column without a
                                            // matching field is still written; it only misses the
                                            // date handling.
                                            Field sharePointField = sharePointFields.FirstOrDefault(obj => obj.InternalName.Equals(tempField));
                                            if (sharePointField != null)
                                            {
                                                isDate = sharePointField.FieldTypeKind.Equals(FieldType.DateTime);
                                            }
                                            // On update, an empty value clears a non-empty field,
                                            // using null for dates and "" otherwise. On insert, an
                                            // empty value leaves the field unset. The comma keeps
                                            // the positions in the log message aligned with the
                                            // columns.
                                            if (row[field].Equals(""))
                                            {
                                                message += ",";
                                                if (update)
                                                {
                                                    if (!string.IsNullOrEmpty(System.Convert.ToString(listItem[tempField])))
                                                    {
                                                        if (isDate)
                                                            listItem[tempField] = null;
                                                        else
                                                            listItem[tempField] = "";
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                // in the case of Date we need to at least write back system culture format
                                                if (isDate)
                                                {
                                                    // Date text is parsed with nl-NL rules only when the
                                                    // thread's UI culture is nl-NL, and with en-US
                                                    // otherwise, so day and month order depends on the
                                                    // machine running the import. Text that cannot be
                                                    // parsed throws FormatException, which the catch
                                                    // below treats as a failed row.
                                                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
                                                    if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "nl-NL")
                                                    {
                                                        culture = new System.Globalization.CultureInfo("nl-NL");
                                                    }
                                                    listItem[tempField] = System.Convert.ToDateTime(row[field], culture);
                                                }
                                                else
                                                    listItem[tempField] = row[field];

                                                message = message + "," + System.Convert.ToString(listItem[tempField]);

                                            }
                                            i++;
                                        }

                                        // Update followed by ExecuteQuery for each row means one
                                        // server round trip per record, and a failure affects only
                                        // that record.
                                        listItem.Update();
                                        context.ExecuteQuery();
                                        _logger.Information(message);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Information(message);
                                        _logger.Error(ex, "Failed to insert/update record.");

                                        // Reverses the increment made when the row was classified,
                                        // so the returned counts include only rows that were
                                        // actually saved.
                                        if (update) itemUpdatedCount--; else itemAddedCount--;
                                    }
                                }

                                statusListItem.Color = "orange";
                                // Uses the same truncating percentage as the insert path; for
                                // example, row 5 of 6 gives 83.
                                statusListItem.Progress = (int)(itemCount * (float)(100.0 / csvRecordCount));
                                statusListItem.Message = $"{itemCount} van {csvRecordCount} items gesynchroniseerd";
                                await _notificationSender.SendListStatus(_tenant, listNames);
                                //send progress
                                if (itemCount % NotificationBatchSize == 0)
                                {
                                    // Sent for rows 10, 20, 30 and so on, alongside the per-row
                                    // status update above.
                                    await _notificationSender.SendProgress(_tenant, "Progtess is " + itemCount);
                                }



                            }// list item != null
                        }
                        catch (Exception ex)
                        {
                            // Catches errors outside the write block, such as key building, then
                            // continues with the next row. The counters are not adjusted here.
                            _logger.Error(ex, "Exception occured");
                        }
                    }

                }// lines lenght - for cevery row
                else
                {
                    // Reached only when the file has no non-empty line at all. A header-only file
                    // takes the branch above with zero rows.
                    _logger.Information("View do not any records. Import not possible");
                    statusListItem.Progress = 100;
                    statusListItem.Message = "Geen records in de weergave.";
                    await _notificationSender.SendListStatus(_tenant, listNames);
                }

               

                if (itemCount > 0)
                {
                    // Sends anything still queued on the context; each row has already executed
                    // its own query.
                    context.ExecuteQuery();
                }
                _logger.Information("New Items Added :  " + itemAddedCount.ToString() + "                                                 ");
                _logger.Information("Updated Items :  " + itemUpdatedCount.ToString()  + "                                                 ");

                // csvRecordCount counts data rows only, not the header line.
                return (csvRecordCount, itemAddedCount,itemUpdatedCount);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the value of the fields used to unquiely identify records in SharePoint which is the concatenation of the field values
        /// </summary>
        /// <param name="listItem"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        private string GetKey(ListItem listItem, List<string> fields)
        {
            // Starts from "KEY" and appends "-value" for each key field found in FieldValues, or a
            // bare "-" when the value is null. A field missing from FieldValues adds nothing, so a
            // missing field and a null field give different keys.
            string key = "KEY";
            foreach (string field in fields)
            {
                if (listItem.FieldValues.ContainsKey(field))
                {
                    if (listItem[field] != null)
                        key = key + "-" + System.Convert.ToString(listItem[field]);
                    else
                        key += "-";
                }
            }
            return key;
        }

        /// <summary>
        /// Row-side counterpart of the item key. "Title" maps to the first column, as in the write
        /// loop. A DBNull cell is not null; Convert.ToString turns it into "", which also appends
        /// "-" and gives the same text as a null item field.
        /// </summary>
        private string GetKey(DataTable table, DataRow row, List<string> fields)
        {
            string key = "KEY";
            foreach (string field in fields)
            {
                string newfield = field;
                if (field.Equals("Title"))
                    newfield = table.Columns[0].ColumnName;
                if (table.Columns.Contains(newfield))
                    if (row[newfield] != null)
                        key = key + "-" + System.Convert.ToString(row[newfield]);
                    else
                        key += "-";
            }
            return key;
        }

        /// <summary>
        /// Deletes every item in the list in rounds, re-reading ItemCount after each round until it
        /// reaches zero.
        /// </summary>
        public async Task DeleteAllItems(string siteUrl, string listName)
        {
            int errorCount = 0;
            // The batch size adapts. Math.Min caps each query at 1000, so the first query asks for
            // 1000. A failure halves the value (1200 to 600, then 300), and each success doubles
            // it again, capped at 1200.
            int query_count = 1200;
            bool repeat = true;
            try
            {
                _logger.Information("Deleting All Item From Site: | List: " + listName);
                using ClientContext cc = GetContext(siteUrl);
                Web web = cc.Web;
                cc.Load(web);
                cc.Site.RootWeb.ListExists(listName);
                List oList = cc.Web.Lists.GetByTitle(listName);
                cc.Load(oList);
                cc.ExecuteQuery();

                cc.Load(oList);
                cc.ExecuteQuery();

                int itemCount = oList.ItemCount;
                int actualCount = itemCount;

                while (repeat)
                {
                    try
                    {
                        // ItemCount is re-read after each round, so the loop ends even when a
                        // round removes fewer items than requested.
                        while (actualCount > 0)
                        {
                            CamlQuery camlQuery = CamlQuery.CreateAllItemsQuery(Math.Min(query_count, 1000));
                            ListItemCollection listItems = oList.GetItems(camlQuery);
                            cc.Load(listItems);
                            cc.ExecuteQuery();
                            _logger.Information("Deleting " + listItems.Count.ToString() + " of " + itemCount.ToString() + " items");
                            itemCount -= listItems.Count;

                            // ToList takes a copy, so queuing DeleteObject never touches the
                            // collection being enumerated.
                            foreach (ListItem listItem in listItems.ToList())
                            {
                                listItem.DeleteObject();
                            }
                            cc.ExecuteQuery();
                            oList = web.Lists.GetByTitle(listName);
                            cc.Load(oList);
                            cc.ExecuteQuery();

                            itemCount = oList.ItemCount;
                            actualCount = itemCount;

                            query_count = Math.Min(query_count * 2, 1200);
                            errorCount = 0;
                        }

                        // Ends the outer loop once the count is zero. After a caught error, repeat
                        // stays true and the inner loop resumes with the smaller batch size.
                        repeat = actualCount != 0;
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        _logger.Error(ex, "Exeception occured while removing all items" + ex.Message);
                        query_count = query_count / 2;
                        // Five consecutive failures end the loop by rethrowing. errorCount
                        // resets after each successful batch, so only an unbroken run of failures
                        // stops it.
                        if (errorCount == 5) throw;
                    }
                }
                _logger.Information("All records deleted ...");
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"Exception occured ..." + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes the items matched by the CAML view in filterValue and reruns the same query
        /// after each round until it returns nothing. filterValue is the full ViewXml, as in
        /// UpdateRecords, so its RowLimit sets how many items are removed per round.
        /// </summary>
        public async Task DeleteFilterItems(string siteUrl, string listName, string filterValue)
        {
            int errorCount = 0;
            int query_count = 1200;
            bool repeat = true;
            try
            {
                _logger.Information("Deleting Items From Site: | List: " + listName + " FilterQuery - " + filterValue);
                using ClientContext cc = GetContext(siteUrl);
                Web web = cc.Web;
                cc.Load(web);
                cc.Site.RootWeb.ListExists(listName);
                List list = cc.Web.Lists.GetByTitle(listName);
                cc.Load(list);
                cc.ExecuteQuery();

                CamlQuery camlQuery = new CamlQuery();
                camlQuery.ViewXml = filterValue;
                _logger.Information("Query for updating items : " + filterValue);
                //get all items in the list
                ListItemCollection listItems = list.GetItems(camlQuery);
                cc.Load(listItems);
                cc.ExecuteQuery();

                // After a caught error, listItems is not reloaded, so the next pass queues deletes
                // for the same previously loaded items.
                while (repeat)
                {
                    _logger.Information("Deleting " + listItems.Count.ToString() + " items");
                    try
                    {
                        foreach (ListItem listItem in listItems.ToList())
                        {
                            listItem.DeleteObject();
                        }
                        cc.ExecuteQuery();
                        listItems = list.GetItems(camlQuery);
                        cc.Load(listItems);
                        cc.ExecuteQuery();
                        repeat = listItems.Count != 0;
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        _logger.Error(ex, "Exeception occured while removing items" + ex.Message);
                        query_count = query_count / 2;
                        // After five failed passes the last error is rethrown, as items may remain.
                        if (errorCount == 5) throw;
                    }
                }
                _logger.Information("Records deleted ...");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occured ..." + ex.Message);
                throw ex;
            }
        }


        private List<Dictionary<string, string>> ParseCsv(string fileName)
        {
            // The file is read fully into memory so the header can be taken by index.
            var records = new List<Dictionary<string, string>>();
            var lines = System.IO.File.ReadLines(fileName).ToList();

            // The first line is the header and is assumed to exist, so an empty file makes
            // lines[0] throw. Headers and values are trimmed here, unlike in UpdateRecords.
            // Blank lines are skipped and a line with fewer values leaves the rest empty.
            var headers = lines[0].Split(';').Select(h => h.Trim()).ToList();
            for (int i = 1; i < lines.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var values = lines[i].Split(';');
                var record = new Dictionary<string, string>();

                // Headers drive the keys, so extra values are ignored and a repeated header keeps
                // the later value. With headers "Title;Code", the line "A;B;C" gives Title=A and
                // Code=B, and the line "A" gives Title=A and Code="".
                for (int j = 0; j < headers.Count; j++)
                {
                    // Trim each value
                    record[headers[j]] = j < values.Length ? values[j].Trim() : "";
                }

                records.Add(record);
            }

            return records;
        }

        /// <summary>
        /// Chooses the CAML value type. A name ending in "ID" (case-sensitive) gets Lookup.
        /// Otherwise, text that DateTime.TryParse accepts under the current culture gets DateTime,
        /// and anything else gets Text. Because the ID check runs first, ("ProjectID", "12") gives
        /// Lookup, and ("Status", "Open") gives Text.
        /// </summary>
        private string BuildCamlCondition(string fieldName, string fieldValue)
        {
            if (fieldName.EndsWith("ID"))
            {
                return $"<Eq><FieldRef Name='{fieldName}' /><Value Type='Lookup'>{fieldValue}</Value></Eq>";
            }
            else if (DateTime.TryParse(fieldValue, out DateTime dateValue))
            {
                return $"<Eq><FieldRef Name='{fieldName}' /><Value Type='DateTime'>{fieldValue}</Value></Eq>";
            }
            else
            {
                return $"<Eq><FieldRef Name='{fieldName}' /><Value Type='Text'>{fieldValue}</Value></Eq>";
            }
        }
        /// <summary>
        /// Builds one Eq condition for every entry of record, joins them with the text " AND ", and
        /// returns true when the query returns at least one item. An empty record produces no
        /// condition and returns false without a server call.
        /// </summary>
        private async Task<bool> CheckIfRecordExistsAsync(ClientContext context, List list, Dictionary<string, string> record)
        {
            // Construct CAML query based on record field values
            List<string> conditions = new List<string>();

            foreach (var field in record)
            {
                conditions.Add(BuildCamlCondition(field.Key, field.Value));
            }

            string queryCondition = string.Join(" AND ", conditions);

            if (!string.IsNullOrEmpty(queryCondition))
            {
                CamlQuery camlQuery = new CamlQuery
                {
                    ViewXml = "<View><Query><Where>" + queryCondition + "</Where></Query></View>"
                };

                ListItemCollection filteredItems = list.GetItems(camlQuery);
                context.Load(filteredItems);
                await context.ExecuteQueryAsync();

                return filteredItems.Count > 0;
            }
            else
            {
                return false; // No condition, treat as insert
            }
        }

        private bool InsertRecord(int recordIndex,ClientContext context, List list, Dictionary<string, string> record)
        {

            // Each pattern is matched case-insensitively against the exception message. A match
            // means a column is missing, which a new attempt would not change, so the loop stops
            // after that attempt.
            List<string> nonRetryableExceptions = new List<string>
             {
                 @"De kolom .+? bestaat niet",   // First pattern for non-existent column error
                 @"Kolom .* niet gevonden",      // Second pattern for column not found error
                 @"Onbekende kolom: .+"          // Third pattern for unknown column error
             };

            int retries = 0;
            bool success = false;
            bool retry = true;

            // At most three attempts, counting only retryable failures. Two failures followed by a
            // success return true with retries at 2. Three failures leave retries at 3 and return
            // false.
            while (!success&retry&&retries<3)
            {
              
                try
                {

                    ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                    // Every attempt adds a fresh item, so a retry does not reuse the item queued
                    // by the failed attempt.
                    ListItem listItem =  list.AddItem(itemCreateInfo);
                    int i = 0;
                    foreach (var field in record)
                    {
                        // first column of csv is the title of the item by default
                        string tempField = (i == 0) ? "Title" : field.Key;
                        listItem[tempField] = field.Value;
                        i++;
                    }

                    listItem.Update();
                    context.ExecuteQuery();
                    success = true;
                }
                catch (Exception ex)
                {
                    foreach (var errorPattern in nonRetryableExceptions)
                    {
                        if (Regex.IsMatch(ex.Message, errorPattern, RegexOptions.IgnoreCase))
                        {
                            retry = false;
                            break;
                        }
                    }

                    if (!retry)
                    {
                        _logger.Error(ex, "Record No. {@recordIndex} failed to insert record " + ex.Message, recordIndex);
                    }
                    else
                    {
                        _logger.Error(ex, "Record No. {@recordIndex} failed to insert record. Retry attempt {@retryCount}",recordIndex, retries);
                        retries++;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Finds the first item on which every field of record matches, using the same condition
        /// building as CheckIfRecordExistsAsync, and overwrites each of its fields. Unlike inserts,
        /// there is no Title mapping: every key is written under its own name. No match, or an
        /// empty record, leaves the list unchanged.
        /// </summary>
        private async Task UpdateRecordAsync(ClientContext context, List list, Dictionary<string, string> record)
        {
            List<string> conditions = new List<string>();

            // Construct CAML query to find the item to update
            foreach (var field in record)
            {
                conditions.Add(BuildCamlCondition(field.Key, field.Value));
            }

            string queryCondition = string.Join(" AND ", conditions);
            if (!string.IsNullOrEmpty(queryCondition))
            {
                CamlQuery camlQuery = new CamlQuery
                {
                    ViewXml = "<View><Query><Where>" + queryCondition + "</Where></Query></View>"
                };

                ListItemCollection filteredItems = list.GetItems(camlQuery);
                context.Load(filteredItems);
                await context.ExecuteQueryAsync();

                ListItem itemToUpdate = filteredItems.FirstOrDefault();
                if (itemToUpdate != null)
                {
                    foreach (var field in record)
                    {
                        itemToUpdate[field.Key] = field.Value;
                    }

                    itemToUpdate.Update();
                    await context.ExecuteQueryAsync();
                }
            }
        }

        /// <summary>
        /// Loads whatever the default all-items query returns, queues a delete for each loaded
        /// item, and sends all the deletes in one ExecuteQuery.
        /// </summary>
        private void ClearSharePointList(ClientContext context, List list)
        {
            // Retrieve all items in the list
            ListItemCollection allItems = list.GetItems(CamlQuery.CreateAllItemsQuery());
            context.Load(allItems);
            context.ExecuteQuery();

            // Delete each item in the list
            for (int i = 0; i < allItems.Count; i++)
            {
                allItems[i].DeleteObject();
            }
            context.ExecuteQuery();
        }

        /// <summary>
        /// Posts the messages as a JSON array to apiUrl. When apiUrl is null or empty, nothing is
        /// sent.
        /// </summary>
        private async Task SendBatchNotificationAsync(string apiUrl, List<string> notifications)
        {
            if (!string.IsNullOrEmpty(apiUrl))
            {
                var json = JsonConvert.SerializeObject(notifications);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                await httpClient.PostAsync(apiUrl, content);
            }
        }

        /// <summary>
        /// Posts the serialized result object as JSON to apiUrl. When apiUrl is null or empty,
        /// nothing is sent.
        /// </summary>
        private async Task SendFinalNotificationAsync(string apiUrl, object result)
        {
            if (!string.IsNullOrEmpty(apiUrl))
            {
                var json = JsonConvert.SerializeObject(result);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                await httpClient.PostAsync(apiUrl, content);
            }
        }
    }
}
