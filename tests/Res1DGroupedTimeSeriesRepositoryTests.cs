/*
 * Checks the grouped res1d time series repository, which lists every series in a folder tree under
 * ids of six semicolon-separated fields: relative file path, quantity, item and unit names,
 * element type and element id. Series are grouped by folder and named by their id without the
 * folder; writing throws. The second class checks the connection-string validation shared by the
 * six res1d repository and server classes.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.TimeSeries;
using Xunit;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    public class Res1DGroupedTimeSeriesRepositoryTests
    {
        /// <summary>
        /// Two full ids: a water level at node N1 in folder a, and a run-off at catchment K1 in
        /// folder b.
        /// </summary>
        private const string X = "a/x.res1d;WaterLevel;eumIWaterLevel;eumUmeter;Node;N1";
        private const string Y = "b/y.res1d;RunOff;eumIDischarge;eumUm3PerSec;Catchment;K1";

        [Fact]
        public void Job_ListsGetsAndFindsSeriesInFolderTree()
        {
            var repo = new Res1DGroupedTimeSeriesRepository(Res1DData.Root);
            Assert.Equal(new[] { X, Y }, repo.GetIds().OrderBy(s => s));
            Assert.Equal(new[] { X, Y }, repo.GetFullNames().OrderBy(s => s));
            Assert.Equal(new[] { Y }, repo.GetFullNames("b"));
            Assert.Equal(new[] { "a", "b" }, repo.GetAll().Select(t => t.Group).OrderBy(s => s));
            var a = repo.GetByGroup("a").Single();
            // The name drops the group folder "a/" from the id.
            Assert.Equal("x.res1d;WaterLevel;eumIWaterLevel;eumUmeter;Node;N1", a.Name);
            Res1DData.AssertValues(a.Data, 2, 3);

            var y = repo.Get(Y).Single();
            Assert.Equal("b", y.Group);
            // Two hourly steps from T0.
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T0.AddHours(1) }, y.Data.DateTimes);
            Res1DData.AssertValues(y.Data, 0.5, 0.25);
            Res1DData.AssertValues(repo.GetValues(X).Single(), 2, 3);

            Assert.True(repo.Contains(Y));
            // A different element id or a different folder each make the id unknown.
            Assert.False(repo.Contains(Y.Replace("K1", "K2")));
            Assert.False(repo.Contains(Y.Replace("b/", "a/")));
            Assert.True(repo.ContainsGroup("b"));
            Assert.False(repo.ContainsGroup("c"));

            var spaced = new Res1DGroupedTimeSeriesRepository(Res1DData.SpacedRoot());
            var id = spaced.GetFullNames().Single();
            // The spaced id keeps X's fields, with the folder and file replaced by names
            // containing spaces.
            Assert.Equal("old mill/" + X.Replace("a/x", "my net"), id);
            Assert.Equal("old mill", spaced.GetAll().Single().Group);
            Res1DData.AssertValues(spaced.GetValues(id).Single(), 2, 3);
            Assert.True(spaced.Contains(id));
        }

        [Fact]
        public void RelativeRoot_ListsAndGets()
        {
            var repo = new Res1DGroupedTimeSeriesRepository(Path.GetRelativePath(Environment.CurrentDirectory, Res1DData.Root));
            Assert.Equal(new[] { X, Y }, repo.GetIds().OrderBy(s => s));
            Res1DData.AssertValues(repo.Get(X).Single().Data, 2, 3);
        }

        [Fact]
        public void Extension_SelectsFiles()
        {
            // Here the extension is given with its dot.
            Assert.Equal(new[] { "z.res11;RunOff;eumIDischarge;eumUm3PerSec;Catchment;K1" },
                new Res1DGroupedTimeSeriesRepository(Res1DData.Root + ";.res11").GetFullNames());
        }

        [Fact]
        public void OutsideRootBadIdAndSetValues()
        {
            var repo = new Res1DGroupedTimeSeriesRepository(Res1DData.Root);
            const string outside = "../network.res1d;WaterLevel;eumIWaterLevel;eumUmeter;Node;MH1";
            // Ids outside the root, and an unknown node N99, read as absent rather than throwing.
            Assert.False(repo.Contains(outside));
            Assert.False(repo.GetValues(outside).HasValue);
            Assert.False(repo.Get(outside).HasValue);
            Assert.False(repo.GetValues(X.Replace("N1", "N99")).HasValue);
            Assert.False(repo.ContainsGroup(".."));
            Assert.Throws<ArgumentException>(() => repo.GetByGroup(".."));
            Assert.Throws<ArgumentException>(() => repo.GetFullNames(Res1DData.Dir));
            // A link id of this shape fails to parse, while the weir id on the next line parses
            // and is only reported absent.
            Assert.StartsWith("Could not parse time series id string", Assert.Throws<ArgumentException>(() => repo.GetValues("a/x.res1d;WaterLevel;eumIWaterLevel;eumUmeter;Link;P1")).Message);
            Assert.False(repo.Contains("a/x.res1d;Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;")); // a weir id without chainage parses
            // The repository is read-only: SetValues throws.
            Assert.Throws<NotImplementedException>(() => repo.SetValues(X, new TimeSeriesData<double>()));
        }
    }

    public class Res1DConnectionCheckTests
    {
        /// <summary>
        /// Maps a short code to one of the six classes; any other code, such as "GGIS", gives the
        /// grouped GIS repository.
        /// </summary>
        private static object Create(string cls, string conn)
        {
            switch (cls)
            {
                case "TS": return new Res1DTimeSeriesRepository(conn);
                case "GIS": return new Res1DGisRepository(conn);
                case "TSS": return new Res1DTimeStepServer(conn);
                case "NETS": return new Res1DNetElementTimeStepServer(conn);
                case "GTS": return new Res1DGroupedTimeSeriesRepository(conn);
                default: return new Res1DGroupedGisRepository(conn);
            }
        }

        // File classes need an existing file, grouped classes an existing folder; both reject other extensions.
        [Theory]
        [InlineData("TS", false)]
        [InlineData("GIS", false)]
        [InlineData("TSS", false)]
        [InlineData("NETS", false)]
        [InlineData("GTS", true)]
        [InlineData("GGIS", true)]
        public void FileFolderMismatchAndUnsupportedExtension(string cls, bool grouped)
        {
            // A Guid in "N" format, 32 hex digits with no dashes, gives each run its own folder.
            var dir = Path.Combine(Path.GetTempPath(), "res1dtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var txt = Path.Combine(dir, "r.txt");
            // The .txt file exists, so its rejection comes from the extension and not from a
            // missing file.
            File.WriteAllText(txt, "{}");

            // Each class gets the wrong kind of path: file classes a folder, grouped classes a
            // file. The file message shows the folder path with a trailing separator.
            var wrong = grouped ? Res1DData.Network : Res1DData.Root;
            var ex = Assert.Throws<ArgumentException>(() => Create(cls, wrong));
            Assert.Equal(grouped ? $"Folder '{wrong}' does not exist." : $"File '{wrong}{Path.DirectorySeparatorChar}' does not exist.", ex.Message);
            Assert.Throws<ArgumentException>(() => Create(cls, grouped ? Path.Combine(dir, "missing") : Path.Combine(dir, "missing.res1d")));

            // Grouped classes take the extension after a semicolon; file classes take it from the
            // file name.
            var unsupported = grouped ? dir + ";.txt" : txt;
            Assert.Equal("File format '.txt' is not supported.", Assert.Throws<NotSupportedException>(() => Create(cls, unsupported)).Message);
            // ".RES1D" in upper case is accepted, and file classes are given the real network
            // file.
            Assert.NotNull(Create(cls, grouped ? dir + ";.RES1D" : Res1DData.Network)); // extension case is ignored
        }
    }
}
