using Xunit;

namespace Calnolio.Synctool.Tests
{
    public class ProcessImportTests
    {
        [Fact]
        public async Task ProcessLists_AddsThenUpdatesThenClearsAndRecordsTheJob()
        {
            var world = new TestWorld();
            world.MakeList("Projects", TestWorld.ProjectFields, """[{"ID": 1, "Title": "Old", "ProjectID": "99"}]""");

            var statuses = TestWorld.Statuses("Projects");
            // "Old" stays, and the three view rows are appended after it. The counts read synced /
            // total rows, each padded to four characters.
            await world.Import().ProcessLists(statuses, "Projects", "vwProjects", "job1", false);

            Assert.Equal("Succesvol gesynchroniseerd [   3 /    3 ]", statuses[0].Message);
            Assert.Equal("green", statuses[0].Color);
            Assert.Equal(new[] { "Old", "Alpha", "Beta", "Gamma" }, world.Titles("Projects"));
            // Items[1] is Alpha. Its Datum text '2024-03-01' from SQLite is stored as a DateTime.
            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)world.Items("Projects")[1]!["Datum"]!);
            Assert.Equal("Synchronisatiebewerking starten", world.Notifier.Messages[0]);
            Assert.Equal("green", (string?)world.JobFile("job1")[0]!["Color"]);
            Assert.True(File.Exists(Path.Combine(world.Temp, "Logs", world.Tenant, "Projects-job1.txt")));

            // The second run updates the item with ProjectID 1 in place. The list keeps four
            // items, and only Alpha's title changes.
            world.Sql("UPDATE Rows SET Naam = 'Alpha 2' WHERE ProjectID = 1");
            statuses = TestWorld.Statuses("Projects");
            await world.Import().ProcessLists(statuses, "Projects", "vwProjects", "job2", false);
            Assert.Equal(new[] { "Old", "Alpha 2", "Beta", "Gamma" }, world.Titles("Projects"));
            Assert.Equal("Succesvol gesynchroniseerd [   3 /    3 ]", statuses[0].Message);

            // With true, "Old" is removed, since its ProjectID 99 is not in the view. The view
            // rows stay.
            await world.Import().ProcessLists(TestWorld.Statuses("Projects"), "Projects", "vwProjects", "job3", true);
            Assert.Equal(new[] { "Alpha 2", "Beta", "Gamma" }, world.Titles("Projects"));
        }

        [Fact]
        public async Task ProcessStartPoints_SyncsOnlyThatStartItem()
        {
            var world = new TestWorld();
            world.MakeList("Projects", TestWorld.ProjectFields, """
                [{"ID": 1, "Title": "Other", "ProjectID": "9", "StartPointID": "2"},
                 {"ID": 2, "Title": "Stale", "ProjectID": "8", "StartPointID": "1"}]
                """);

            var statuses = TestWorld.Statuses("Projects");
            // Start point 1 selects Alpha and Beta, the rows with StartPointID 1, hence 2 / 2.
            // Gamma (StartPointID 2) is left out.
            await world.Import().ProcessStartPoints(statuses, "Projects", "vwProjects", "job1", false, 1, 0);

            Assert.Equal("Succesvol gesynchroniseerd [   2 /    2 ]", statuses[0].Message);
            Assert.Equal(new[] { "Other", "Stale", "Alpha", "Beta" }, world.Titles("Projects"));
            // The job file records the start item's name from the Items table, while the status
            // keeps it empty.
            Assert.Equal("Project A", (string?)world.JobFile("job1")[0]!["StartPointItemName"]);
            Assert.Equal("", statuses[0].StartPointItemName);

            // Clearing for start point 1 removes only "Stale". "Other" belongs to start point 2
            // and stays.
            await world.Import().ProcessStartPoints(TestWorld.Statuses("Projects"), "Projects", "vwProjects", "job2", true, 1, 0);
            Assert.Equal(new[] { "Other", "Alpha", "Beta" }, world.Titles("Projects"));
        }

        [Fact]
        public async Task ErrorPaths_EndRedWithTheirMessage()
        {
            var world = new TestWorld();
            world.MakeList("Projects", TestWorld.ProjectFields, """[{"ID": 1, "Title": "Keep", "StartPointID": "1"}]""");
            world.MakeList("NoDatum", """[{"InternalName":"Title","FieldTypeKind":"Text"},{"InternalName":"ProjectID","FieldTypeKind":"Number"}]""");

            var noView = TestWorld.Statuses("Projects");
            await world.Import().ProcessLists(noView, "Projects", "", "job1", false);
            Assert.Equal(("red", "Weergave is niet geconfigureerd voor de lijst."), (noView[0].Color, noView[0].Message));

            var missingView = TestWorld.Statuses("Projects");
            await world.Import().ProcessLists(missingView, "Projects", "vwMissing", "job2", true);
            Assert.Equal("red", missingView[0].Color);
            Assert.StartsWith("Weergave niet gegenereerd", missingView[0].Message);
            // A view that does not exist ends the run before anything is cleared, even with true.
            Assert.Equal(new[] { "Keep" }, world.Titles("Projects"));

            var startPoint = TestWorld.Statuses("Projects");
            await world.Import().ProcessStartPoints(startPoint, "Projects", "vwMissing", "job3", true, 1, 0);
            Assert.StartsWith("Weergave niet gegenereerd", startPoint[0].Message);
            Assert.Equal(new[] { "Keep" }, world.Titles("Projects"));

            var missingColumn = TestWorld.Statuses("NoDatum");
            await world.Import().ProcessLists(missingColumn, "NoDatum", "vwProjects", "job4", false);
            Assert.Equal("red", missingColumn[0].Color);
            // The NoDatum list has no Datum field, so all three rows fail and none is added.
            Assert.Equal("Geïmporteerd met een fout. Records gesynchroniseerd [   0 /    3 ]", missingColumn[0].Message);
            Assert.Empty(world.Items("NoDatum"));

            var missingList = TestWorld.Statuses("Nope");
            await world.Import().ProcessLists(missingList, "Nope", "vwProjects", "job5", false);
            // A missing list still ends the run with Progress at 100.
            Assert.Equal(("red", 100), (missingList[0].Color, missingList[0].Progress));
            Assert.Equal($"List 'Nope' does not exist at site with URL '{world.SiteUrl}'.", missingList[0].Message);
        }
    }
}
