using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Calnolio.Synctool.Library;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Calnolio.Synctool.Tests
{
    public class CSVImporterTests
    {
        /// <summary>
        /// Keeps each rendered log message so that tests can assert on the log text.
        /// </summary>
        private sealed class RecordingSink : ILogEventSink
        {
            public List<string> Lines { get; } = new List<string>();

            public void Emit(LogEvent logEvent) => Lines.Add(logEvent.RenderMessage());
        }

        /// <summary>
        /// Locks the list file, as a locked item would, once a delete pass has loaded its items.
        /// </summary>
        private sealed class LockingSink : ILogEventSink
        {
            public string? ListFile { get; set; }

            public FileStream? Lock { get; set; }

            public void Emit(LogEvent logEvent)
            {
                // The first "Deleting <number>" line means the pass has already loaded its items.
                // The exclusive FileShare.None handle then makes every later access to the list
                // file fail with an IOException. ??= opens at most one handle until Lock is reset.
                if (ListFile != null && Regex.IsMatch(logEvent.RenderMessage(), @"^Deleting \d"))
                    Lock ??= File.Open(ListFile, FileMode.Open, FileAccess.Read, FileShare.None);
            }
        }

        private static string CsvFile(TestWorld world, params string[] lines)
        {
            // A fresh GUID name keeps the CSV files of different tests in the same Temp folder
            // apart.
            var path = Path.Combine(world.Temp, Guid.NewGuid() + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public async Task ImportCsvToSharePointAsync_AddsEveryRowAndPostsTheBatchesAndSummary()
        {
            var world = new TestWorld();
            world.MakeList("Projects", TestWorld.ProjectFields);
            // A blank line between rows and a last row without its separator are read as well.
            var csv = CsvFile(world, new[] { "Naam;ProjectID" }.Concat(Enumerable.Range(1, 12).Select(i => i == 6 ? "Row 6;6\n" : i == 12 ? "Row 12" : $"Row {i};{i}")).ToArray());

            // Port 0 lets the OS choose a free port. The listener is stopped again so that
            // HttpListener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/notify/";
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            var posts = new List<string>();
            var receiving = Task.Run(async () =>
            {
                // Exactly two posts are expected: one batch message and the summary. WaitAsync
                // below turns a missing post into a failure after ten seconds instead of a hang.
                while (posts.Count < 2)
                {
                    var context = await http.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        posts.Add(await reader.ReadToEndAsync());
                    context.Response.Close();
                }
            });

            var statuses = TestWorld.Statuses("Projects");
            var importer = new CSVImporter(new LoggerConfiguration().CreateLogger(), world.Config);
            await importer.ImportCsvToSharePointAsync(world.Notifier, statuses, statuses[0], "job1", world.SiteUrl, "Projects", csv, world.Tenant, url);
            await receiving.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(Enumerable.Range(1, 12).Select(i => $"Row {i}"), world.Titles("Projects"));
            Assert.Equal(("green", "Succesvol gesynchroniseerd"), (statuses[0].Color, statuses[0].Message));
            // There are 12 rows. One batch message is posted after the first 10 records, then the
            // summary counts all 12 rows as inserts.
            Assert.Equal(new[] { """["Processed 10 records."]""", """{"TotalProcessed":12,"Inserted":12,"Updated":0}""" }, posts);
            Assert.Equal(new[] { "Progtess is 10" }, world.Notifier.Progress);
        }

        [Fact]
        public async Task ImportCsvToSharePointAsync_FailsARowWithAColumnTheListLacksWithoutRetry()
        {
            var world = new TestWorld();
            world.MakeList("Projects", TestWorld.ProjectFields);
            var sink = new RecordingSink();
            var importer = new CSVImporter(new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger(), world.Config);

            var statuses = TestWorld.Statuses("Projects");
            await importer.ImportCsvToSharePointAsync(world.Notifier, statuses, statuses[0], "job1", world.SiteUrl, "Projects",
                CsvFile(world, "Naam;Onbekend", "Alpha;x"), world.Tenant, "");

            Assert.Empty(world.Items("Projects"));
            Assert.Equal(("red", "Import operation failed"), (statuses[0].Color, statuses[0].Message));
            Assert.Single(sink.Lines, line => line.Contains("De kolom 'Onbekend' bestaat niet."));
            // A column that the list lacks makes the row fail at once. No "Retry attempt" line may
            // appear.
            Assert.DoesNotContain(sink.Lines, line => line.Contains("Retry attempt"));
        }

        [Fact]
        public async Task DeleteAllItemsEmptiesTheListAndDeleteFilterItemsOnlyTheMatchesOverPages()
        {
            var world = new TestWorld();
            // Items 3 and 6 (i % 3 == 0) get StartPointID 2 and the other five get 1. With
            // RowLimit 2, the filter pass reads the five matches over three pages: 2, 2 and 1.
            var items = string.Join(",", Enumerable.Range(1, 7).Select(i => $$"""{"ID": {{i}}, "Title": "Item {{i}}", "StartPointID": "{{(i % 3 == 0 ? 2 : 1)}}"}"""));
            world.MakeList("All", TestWorld.ProjectFields, "[" + items + "]");
            world.MakeList("Filtered", TestWorld.ProjectFields, "[" + items + "]");
            var importer = new CSVImporter(new LoggerConfiguration().CreateLogger(), world.Config);

            await importer.DeleteAllItems(world.SiteUrl, "All");
            await importer.DeleteFilterItems(world.SiteUrl, "Filtered",
                "<View><Query><Where><Eq><FieldRef Name='StartPointID' /><Value Type='Number'>1</Value></Eq></Where></Query><RowLimit>2</RowLimit></View>");

            Assert.Empty(world.Items("All"));
            Assert.Equal(new[] { "Item 3", "Item 6" }, world.Titles("Filtered"));

            // Deletes that keep failing end in an error, not in a normal return.
            world.MakeList("Locked", TestWorld.ProjectFields, "[" + items + "]");
            var sink = new LockingSink { ListFile = world.ListFile("Locked") };
            var locked = new CSVImporter(new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger(), world.Config);
            // Every delete fails, so the call must throw rather than return.
            await Assert.ThrowsAnyAsync<IOException>(() => locked.DeleteAllItems(world.SiteUrl, "Locked"));
            sink.Lock!.Dispose();
            // Lock is cleared so that the second pass opens a new lock once it logs its first
            // delete.
            sink.Lock = null;
            await Assert.ThrowsAnyAsync<IOException>(() => locked.DeleteFilterItems(world.SiteUrl, "Locked", "<View><RowLimit>2</RowLimit></View>"));
            // Releasing the handle lets the file be read again. All 7 items survive both failed
            // passes.
            sink.Lock!.Dispose();
            Assert.Equal(7, world.Items("Locked").Count);
        }
    }
}
