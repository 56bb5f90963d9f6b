/*
 * Imports one list's data for a job and reports each step as it goes. Both run methods find the
 * named Status entry with Process set in the shared listNames list and open a file logger for the
 * run. They then have SyncTool produce a view file, optionally delete existing items through
 * CSVImporter, import the view file through CSVImporter, and colour the Status green or red from
 * the returned counts. Every state change mutates that shared Status and pushes the whole list
 * through the notifier. Each run ends by appending the Status to the tenant's job JSON file
 * through WriteToFile.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Serilog;
using TestSyncLibrary;

namespace Calnolio.Synctool.Library
{
    public class ProcessImport
    {
        IConfiguration _configuration;

        /// <summary>
        /// Logs, Views and Jobs all sit under the configured Temp folder, with the tenant appended
        /// as a subfolder when paths are built.
        /// </summary>
        private readonly string _logDirectory;
        private readonly string _viewDirectory;
        private readonly string _jobDirectory;
        private readonly string _connectionString;
        private readonly string _sharePointUrl;
        private readonly string _tenant;
        private readonly string _loggedUserName;

        private readonly INotificationSender _notifier;
        /// <summary>
        /// Path.Combine throws ArgumentNullException if ConfigurationFileLocation:Temp is missing,
        /// so construction fails before any run. No directories are created here; WriteToFile
        /// creates the job folders when it first writes.
        /// </summary>
        public ProcessImport(INotificationSender notifier, IConfiguration config, string connectionString, string sharePointUrl, string tenant, string loggedUserName)
        {
            _configuration = config;
            _notifier = notifier;

            _jobDirectory = Path.Combine(config["ConfigurationFileLocation:Temp"], @"Jobs");

            _logDirectory = Path.Combine(config["ConfigurationFileLocation:Temp"], @"Logs");


            _viewDirectory = Path.Combine(config["ConfigurationFileLocation:Temp"], @"Views");
            _connectionString = connectionString;
            _sharePointUrl = sharePointUrl;
            _tenant = tenant;
            _loggedUserName = loggedUserName;

        }

        /// <summary>
        /// Runs the import for one start point item of listName; startPointID is part of the log
        /// and view file names, and index is stored as CurrentStartPointItemIndex. If no entry has
        /// Process set and a matching Name, the method returns without logging, notifying or
        /// writing. Entries with Process set need a non-null Name, since Equals is called on it.
        /// </summary>
        public async Task ProcessStartPoints(List<Status> listNames, string listName, string viewName, string jobId, bool clearList, int startPointID, int index)
        {
            var logPath = Path.Combine(_logDirectory, _tenant);

            Status? listItem = listNames.Where(obj => obj.Process && obj.Name.Equals(listName)).FirstOrDefault();

            if (listItem != null)
            {
                // Example: list Projects, start point 42, job abc gives
                // Logs/<tenant>/Projects-42-abc.txt, so each start point of a job gets its own log
                // file.
                var logFileName = Path.Combine(logPath, listItem.Name + "-" + startPointID.ToString() + "-" + jobId + ".txt");
                // Verbose level keeps every event, and buffered false writes each one straight to
                // disk. The size limit is 1024*1024*1024 = 1,073,741,824 bytes; with no rolling
                // set, the file sink stops writing past it.
                var logger = new LoggerConfiguration()
                    .WriteTo.File(logFileName, Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, buffered: false)
                    .CreateLogger();


                logger.Information("Processing list {@listItem} for JobID {@jobId} for StartPoint {@jobItemId}", listItem.Name, jobId, startPointID);

                try
                {
                    listItem.StartTime = DateTime.Now;
                    listItem.LoggedUserName = _loggedUserName;
                    listItem.Color = "#59C0ED";  // Blue
                    listItem.Progress = -1;
                    listItem.Message = "Synchronisatiebewerking starten";

                    // The tenant, not jobId, is passed as the notifier's job id, so every
                    // broadcast from this class is keyed by tenant and carries the full listNames
                    // list.
                    await _notifier.SendListStatus(_tenant, listNames);

                    SyncTool st = new SyncTool();

                    // The item's name is looked up with the connection string; it is shown while
                    // the run lasts and cleared again after the job file is written.
                    var jobItemName = st.GetItemName(startPointID, _connectionString);

                    listItem.StartPointItem = startPointID;
                    listItem.StartPointItemName = jobItemName;
                    listItem.CurrentStartPointItemIndex = index;

                    // An empty or null view name skips all file and list work and ends the run
                    // red.
                    if (!string.IsNullOrEmpty(viewName))
                    {
                        listItem.Color = "#59C0ED";  // Blue
                        listItem.Progress = -1;

                        logger.Information("Getting the view");
                        listItem.Message = "Gegevens laden";
                        await _notifier.SendListStatus(_tenant, listNames);

                        SyncTool syncTool = new SyncTool();
                        // The returned filter string is later passed to both DeleteFilterItems and
                        // UpdateRecords. Whether a view was produced is judged only by the view
                        // file's existence below.
                        string filterCondition = syncTool.GetViewTest(startPointID, jobId, _tenant, viewName, listItem.Name, _connectionString, _viewDirectory);

                        logger.Information("Retrived the view");
                        listItem.Message = "Lijst opschonen";
                        listItem.Progress = 0;
                        await _notifier.SendListStatus(_tenant, listNames);

                        // The path must match the file the view step writes: the tenant folder
                        // under Views, with a file named like the log file (Projects-42-abc.txt).
                        var viewFile = Path.Combine(_viewDirectory, _tenant + @"\" + listItem.Name + "-" + startPointID + "-" + jobId + ".txt");
                        bool shouldProcess = true;

                        // As in ProcessLists, deletion waits for the view file; here
                        // DeleteFilterItems gets the view's filter string instead of the fixed
                        // row-limit query.
                        if (clearList && File.Exists(viewFile))
                        {
                            shouldProcess = false;
                            logger.Information("Removing records from sharepoint list");
                            listItem.Message = "Lijst opschonen";
                            await _notifier.SendListStatus(_tenant, listNames);

                            CSVImporter objImport = new CSVImporter(logger, _configuration);
                            await objImport.DeleteFilterItems(_sharePointUrl, listItem.Name, filterCondition);
                            logger.Information("Removed records from sharepoint list");
                            listItem.Message = "Lijst opgeschoond";
                            await _notifier.SendListStatus(_tenant, listNames);
                            shouldProcess = true;
                        }

                        

                        if (shouldProcess && File.Exists(viewFile))
                        {
                            logger.Information("Started importing the view data");
                  
                            CSVImporter objImport = new CSVImporter(logger, _configuration);
                            // UpdateRecords receives the notifier, the shared list and this
                            // Status, so it can update and publish progress while importing. It
                            // returns the total, added and updated counts in that order.
                            var result = await objImport.UpdateRecords(_notifier, listNames, listItem, jobId, _sharePointUrl, listItem.Name, viewFile, filterCondition, _tenant, clearList);

                            int totalRecords = result.Item1;
                            int addedRecords = result.Item2;
                            int updatedRecords = result.Item3;

                            logger.Information("Completed sync operation sucessfully");
                            listItem.Message = "Succesvol gesynchroniseerd";

                            // A run is green only when added plus updated equals total. Example:
                            // total 120 with added 20 and updated 100 gives green [ 120 /  120 ],
                            // while 118 of 120 gives red. Each count is right-aligned to four
                            // characters, and 0 of 0 counts as success.
                            if (addedRecords + updatedRecords == totalRecords)
                            {
                                listItem.Message = $"Succesvol gesynchroniseerd [{addedRecords + updatedRecords,4} / {totalRecords,4} ]";
                                listItem.Color = "green";
                            }
                            else
                            {
                                listItem.Message = $"Geïmporteerd met een fout. Records gesynchroniseerd [{addedRecords + updatedRecords,4} / {totalRecords,4} ]";
                                listItem.Color = "red";
                                listItem.IsErrorOccured = true;
                            }
                        }
                        else
                        {
                            // Reached when the view file is missing after view generation.
                            listItem.Color = "red";
                            listItem.Progress = 100;
                            listItem.IsErrorOccured = true;
                            listItem.Message = "Weergave niet gegenereerd. Controleer de logs op databaseverbinding of fouten in de configuratie";
                            logger.Error("View not generated. Check logs for database connection or error in configuration");
                        }

                        logger.Information("Processing completed");
                        await _notifier.SendListStatus(_tenant, listNames);
                    }
                    else
                    {
                        listItem.Color = "red";
                        listItem.Progress = 100;
                        listItem.IsErrorOccured = true;
                        listItem.Message = "Weergave is niet geconfigureerd voor de lijst.";
                        logger.Error("View is not configured for the list.");
                        await _notifier.SendListStatus(_tenant, listNames);
                    }
                }
                catch (Exception ex)
                {

                    // Any exception from lookup, view generation, deletion, import or notification
                    // turns the Status red with the exception text. No broadcast is sent here; the
                    // failed state goes out in the final broadcast after the job file is written.
                    logger.Error(ex, "Importing failed due to " + ex.Message);
                    listItem.Color = "red";
                    listItem.IsErrorOccured = true;
                    listItem.Progress = 100;
                    listItem.Message = ex.Message;
                }
                finally
                {
                    logger?.Dispose();
                }

                // This code runs outside the try, so an exception from WriteToFile or the final
                // notification reaches the caller.
                listItem.EndTime = DateTime.Now;

                await WriteToFile(listItem, jobId);

                // Cleared only after WriteToFile, so the job file keeps the start point name while
                // the live broadcast below drops it.
                listItem.StartPointItemName = "";
                await _notifier.SendListStatus(_tenant, listNames);
            }

            
        }
        /// <summary>
        /// Runs the import for the whole list. Files are named without a start point id
        /// (Projects-abc.txt for list Projects, job abc), and the view comes from GetView. Deletion
        /// and import use a fixed view query with a 1000 row limit instead of a filter. Matching
        /// and the silent return work as in ProcessStartPoints.
        /// </summary>
        public async Task ProcessLists(List<Status> listNames, string listName, string viewName, string jobId, bool clearList)
        {
            var logPath = Path.Combine(_logDirectory, _tenant);

            Status? listItem = listNames.Where(obj => obj.Process && obj.Name.Equals(listName)).FirstOrDefault();

            if (listItem != null)
            {
                var logFileName = Path.Combine(logPath, listItem.Name + "-" + jobId + ".txt");
                var logger = new LoggerConfiguration()
                    .WriteTo.File(logFileName, Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, buffered: false)
                    .CreateLogger();


                logger.Information("Processing list {@listItem} for JobID {@jobId}", listItem.Name, jobId);

                try
                {
                    listItem.StartTime = DateTime.Now;
                    listItem.LoggedUserName = _loggedUserName;
                    listItem.Color = "#59C0ED";  // Blue
                    listItem.Progress = -1;
                    listItem.Message = "Synchronisatiebewerking starten";
                    logger.Information("Starting the sync operation");
                    await _notifier.SendListStatus(_tenant, listNames);

                    if (!string.IsNullOrEmpty(viewName))
                    {
                        bool shouldProcess = true;
                        if(shouldProcess)
                        {
                            logger.Information("Getting the view");
                            listItem.Message = "Gegevens laden";
                            await _notifier.SendListStatus(_tenant, listNames);

                            SyncTool syncTool = new SyncTool();
                            // GetView's result is not used; success is judged by whether the
                            // expected view file now exists.
                            syncTool.GetView(listItem.Name, viewName, jobId, _tenant, _connectionString, _viewDirectory);
                            // If the file is missing, the message stays at loading data until the
                            // later check turns the run red.
                            if (File.Exists(Path.Combine(_viewDirectory, _tenant + @"\" + listItem.Name + "-" + jobId + ".txt")))
                            {
                                logger.Information("Retrived the view");
                                listItem.Message = "Gegevens ophalen";
                                listItem.Progress = 0;
                                await _notifier.SendListStatus(_tenant, listNames);
                            }
                        }
                        

                        var viewFile = Path.Combine(_viewDirectory, _tenant + @"\" + listItem.Name + "-" + jobId + ".txt");
                        // The clear runs only once the view file exists, so a failed view load
                        // never empties the list.
                        if (clearList && File.Exists(viewFile))
                        {
                            shouldProcess = false;
                            listItem.Message = "Lijst opschonen";
                            await _notifier.SendListStatus(_tenant, listNames);

                            logger.Information("Clearning the sharepoint list");
                            if (clearList)
                            {
                                CSVImporter objImport = new CSVImporter(logger, _configuration);
                                // Unlike ProcessStartPoints, no filter from the view step exists
                                // here, so the fixed row-limit query is passed.
                                await objImport.DeleteFilterItems(_sharePointUrl, listItem.Name, "<View><RowLimit>1000</RowLimit></View>");
                            }
                            logger.Information("Clearned the sharepoint list");
                            listItem.Message = "Lijst opgeschoond";
                            await _notifier.SendListStatus(_tenant, listNames);
                            shouldProcess = true;
                        }
                        if (File.Exists(viewFile))
                        {
                            logger.Information("Started importing the view data");
                            CSVImporter objImport = new CSVImporter(logger, _configuration);
                            // clearList is passed on to UpdateRecords as well as controlling the
                            // delete step above.
                            var result = await objImport.UpdateRecords(_notifier, listNames, listItem, jobId, _sharePointUrl, listItem.Name, viewFile, "<View><RowLimit>1000</RowLimit></View>", _tenant, clearList);

                            int totalRecords = result.Item1;
                            int addedRecords = result.Item2;
                            int updatedRecords = result.Item3;

                            logger.Information("Completed sync operation successfully.");
                            if (addedRecords + updatedRecords == totalRecords)
                            {
                                listItem.Message = $"Succesvol gesynchroniseerd [{addedRecords + updatedRecords,4} / {totalRecords,4} ]";
                                listItem.Color = "green";
                            }
                            else
                            {
                                listItem.Message = $"Geïmporteerd met een fout. Records gesynchroniseerd [{addedRecords + updatedRecords,4} / {totalRecords,4} ]";
                                listItem.Color = "red";
                                listItem.IsErrorOccured = true;
                            }
                        }
                        else
                        {
                            listItem.Color = "red";
                            listItem.Progress = 100;
                            listItem.IsErrorOccured = true;
                            listItem.Message = "Weergave niet gegenereerd. Controleer de logs op databaseverbinding of fouten in de configuratie.";
                            logger.Error("View not generated. Check logs for database connection or error in configuration");
                        }

                        logger.Information("Processing completed");
                        await _notifier.SendListStatus(_tenant, listNames);

                    }
                    else
                    {
                        listItem.Color = "red";
                        listItem.Progress = 100;
                        listItem.IsErrorOccured = true;
                        listItem.Message = "Weergave is niet geconfigureerd voor de lijst.";
                        logger.Error("View is not configured for the list.");
                        await _notifier.SendListStatus(_tenant, listNames);
                    }
                }
                catch (Exception ex)
                {

                    logger.Error(ex, "Importing failed due to " + ex.Message);
                    listItem.Color = "red";
                    listItem.IsErrorOccured = true;
                    listItem.Progress = 100;
                    listItem.Message = ex.Message;
                    // Unlike ProcessStartPoints, the failure is broadcast here. If this
                    // notification throws, the exception leaves after the finally block, skipping
                    // EndTime and WriteToFile.
                    await _notifier.SendListStatus(_tenant, listNames);
                }
                finally
                {
                    logger?.Dispose();
                }

                
                // No broadcast follows the job file write, and StartPointItemName is left as it
                // was.
                listItem.EndTime = DateTime.Now;

                await WriteToFile(listItem, jobId);
            }

            
        }


        /// <summary>
        /// Appends one Status to Jobs/&lt;tenant&gt;/&lt;jobId&gt;.json by reading the whole array,
        /// adding the entry and rewriting the file. Example: after lists A and B finish for job
        /// abc, the file holds [A, B] in completion order. Entries are not de-duplicated, so
        /// running the same list twice in a job gives two entries.
        /// </summary>
        public async Task WriteToFile(Status listItem, string jobId)
        {
            List<Status> statusListNames = new List<Status>();

            var jobPath = Path.Combine(_jobDirectory, _tenant);

            if (!Directory.Exists(_jobDirectory))
            {
                Directory.CreateDirectory(_jobDirectory);
            }

            if (!Directory.Exists(jobPath))
            {
                Directory.CreateDirectory(jobPath);
            }

            var jobFile = Path.Combine(jobPath, jobId + ".json");

            if (!string.IsNullOrEmpty(jobFile) && File.Exists(jobFile))
            {
                // An existing file is read in full; a missing file starts from an empty list.
                statusListNames = JsonSerializer.Deserialize<List<Status>>(File.ReadAllText(jobFile));
            }

            statusListNames.Add(listItem);

            var options = new JsonSerializerOptions { WriteIndented = true };
            using FileStream createStream = File.Create(jobFile);
            await JsonSerializer.SerializeAsync(createStream, statusListNames, options);
            await createStream.FlushAsync();
        }

    }
}
