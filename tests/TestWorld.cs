/*
 * Builds an isolated environment for one test: a fresh temp folder holding a seeded SQLite
 * database, a random tenant name, and JSON list files under a stub root shared by the process.
 * ProcessImport is built from this object's notifier, configuration, connection string, site URL
 * and tenant. A test arranges lists with MakeList, runs the import, then reads the results back
 * through Items, Titles and JobFile. RecordingNotifier keeps every status message and progress
 * text it is handed.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Calnolio.Synctool.Library;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Calnolio.Synctool.Tests
{
    /// <summary>
    /// One test's tenant: a SQLite database, a stand-in site of its own and a Temp folder.
    /// </summary>
    public sealed class TestWorld
    {
        /// <summary>
        /// All tests share this one folder; each test's files stay apart because they sit under its
        /// own tenant host folder.
        /// </summary>
        public static readonly string StubRoot = Directory.CreateTempSubdirectory("sharepoint-stub").FullName;

        /// <summary>
        /// A module initializer runs when the assembly loads, so the variable is set before any
        /// test builds an import that could read it.
        /// </summary>
        [ModuleInitializer]
        internal static void PointStandInAtStubRoot() => Environment.SetEnvironmentVariable("SHAREPOINT_STUB_DIR", StubRoot);

        /// <summary>
        /// Raw JSON for MakeList's fields argument, giving each field's internal name and kind.
        /// </summary>
        public const string ProjectFields = """
            [{"InternalName":"Title","FieldTypeKind":"Text"},{"InternalName":"ProjectID","FieldTypeKind":"Number"},
             {"InternalName":"Datum","FieldTypeKind":"DateTime"},{"InternalName":"StartPointID","FieldTypeKind":"Number"}]
            """;

        public TestWorld()
        {
            // Temp is already set here because property initializers run before the constructor
            // body.
            Config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["ConfigurationFileLocation:Temp"] = Temp })
                .Build();
            // Gamma has a NULL Datum, StartPointID 2 and ProjectID 3, which has no matching Items
            // row.
            Sql("""
                CREATE TABLE Items (ItemId INTEGER, ItemName TEXT, MetaItemId INTEGER);
                INSERT INTO Items VALUES (1, 'Project A', 1), (2, 'Project B', 1);
                CREATE TABLE Rows (Naam TEXT, ProjectID INTEGER, Datum TEXT, StartPointID INTEGER);
                INSERT INTO Rows VALUES ('Alpha', 1, '2024-03-01', 1), ('Beta', 2, '2024-03-02', 1), ('Gamma', 3, NULL, 2);
                CREATE VIEW vwProjects AS SELECT * FROM Rows;
                """);
        }

        public string Temp { get; } = Directory.CreateTempSubdirectory("synctool").FullName;

        /// <summary>
        /// Gives "t" plus the first 12 hex digits of a GUID, 13 characters in all.
        /// </summary>
        public string Tenant { get; } = "t" + Guid.NewGuid().ToString("N")[..12];

        public string SiteUrl => $"https://{Tenant}.sharepoint.com/sites/sync";

        /// <summary>
        /// SQLite creates this file the first time Sql opens the connection.
        /// </summary>
        public string Connection => "Data Source=" + Path.Combine(Temp, "tenant.db");

        public IConfiguration Config { get; }

        public RecordingNotifier Notifier { get; } = new RecordingNotifier();

        public ProcessImport Import() => new ProcessImport(Notifier, Config, Connection, SiteUrl, Tenant, "tester");

        public static List<Status> Statuses(string listName) => new List<Status> { new Status { Name = listName, Process = true } };

        public void Sql(string sql)
        {
            using var connection = new SqliteConnection(Connection);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// For tenant "tabc" and title "P", this gives
        /// StubRoot/tabc.sharepoint.com/sites/sync/P.json, the same host and path as SiteUrl.
        /// </summary>
        public string ListFile(string title) => Path.Combine(StubRoot, Tenant + ".sharepoint.com", "sites", "sync", title + ".json");

        public void MakeList(string title, string fields, string items = "[]")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ListFile(title))!);
            // The $$ raw string keeps single braces literal, so fields and items are pasted in as
            // raw JSON text.
            File.WriteAllText(ListFile(title), $$"""{"Fields": {{fields}}, "Items": {{items}}}""");
        }

        public JsonArray Items(string title) => JsonNode.Parse(File.ReadAllText(ListFile(title)))!["Items"]!.AsArray();

        /// <summary>
        /// An item with no Title gives a null entry.
        /// </summary>
        public List<string?> Titles(string title) => Items(title).Select(item => (string?)item!["Title"]).ToList();

        public JsonArray JobFile(string jobId) => JsonNode.Parse(File.ReadAllText(Path.Combine(Temp, "Jobs", Tenant, jobId + ".json")))!.AsArray();
    }

    /// <summary>
    /// The caller's part: records every status change and progress message it is handed.
    /// </summary>
    public sealed class RecordingNotifier : INotificationSender
    {
        public List<string> Messages { get; } = new List<string>();

        public List<string> Progress { get; } = new List<string>();

        public Task SendListStatus(string jobId, List<Status> statusListNames)
        {
            // The lock allows calls to arrive concurrently; a null Message is recorded as an empty
            // string.
            lock (Messages)
                Messages.AddRange(statusListNames.Select(status => status.Message ?? ""));
            return Task.CompletedTask;
        }

        public Task SendProgress(string jobId, string message)
        {
            lock (Progress)
                Progress.Add(message);
            return Task.CompletedTask;
        }
    }
}
