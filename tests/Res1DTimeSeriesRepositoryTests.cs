/*
 * Exercises Res1DTimeSeriesRepository against sample result files under Data/res1d in the test
 * output folder. It covers reading ids, values, metadata and statistics, parsing time series ids
 * and connection strings, adding derived quantities, and writing changes back. Res1DData holds the
 * shared paths, times and ids, and builds input series whose times line up with the file's three
 * steps. Repository ids have the shape quantity;item;unit;type;element, with a trailing chainage
 * for reach-type elements, and connection strings are a file path followed by ;-separated options.
 * Tests that write always work on a copy made by Res1DData.Copy, and most reopen it through a
 * fresh repository so the read-back checks what reached the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Services.TimeSeries;
using Xunit;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    internal static class Res1DData
    {
        /// <summary>
        /// Sample files are looked up relative to AppContext.BaseDirectory, so they must be copied
        /// into the test output folder under Data/res1d.
        /// </summary>
        public static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "Data", "res1d");
        public static readonly string Network = Path.Combine(Dir, "network.res1d");
        public static readonly string Root = Path.Combine(Dir, "root");
        /// <summary>
        /// The sample files hold three time steps ten minutes apart; T1 and T2 are derived from T0
        /// so that Series can rebuild exactly the same times.
        /// </summary>
        public static readonly DateTime T0 = new DateTime(2020, 1, 1, 0, 0, 0), T1 = T0.AddMinutes(10), T2 = T0.AddMinutes(20);

        /// <summary>
        /// WlMH1 is a complete node id, while WlP1 ends in a semicolon so tests append a chainage,
        /// e.g. WlP1 + "100" names the grid point at chainage 100 on P1.
        /// </summary>
        public const string WlMH1 = "WaterLevel;eumIWaterLevel;eumUmeter;Node;MH1";
        public const string WlP1 = "WaterLevel;eumIWaterLevel;eumUmeter;Link;P1;";

        /// <summary>A fresh copy of network.res1d (or the named file in Dir) in its own temp folder.</summary>
        public static string Copy(string source = "network.res1d")
        {
            // A GUID-named folder per call keeps tests from sharing a file; the copy is named
            // network.res1d whatever the source, and the file in Dir is never written.
            var dir = Path.Combine(Path.GetTempPath(), "res1dtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "network.res1d");
            File.Copy(Path.Combine(Dir, source), file);
            return file;
        }

        /// <summary>A temp root folder holding a copy of root/a/x.res1d as "old mill/my net.res1d".</summary>
        public static string SpacedRoot()
        {
            var dir = Path.Combine(Path.GetTempPath(), "res1dtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "old mill"));
            File.Copy(Path.Combine(Root, "a", "x.res1d"), Path.Combine(dir, "old mill", "my net.res1d"));
            return dir;
        }

        public static void AssertValues(ITimeSeriesData<double> data, params double[] expected)
        {
            // Counts are checked first so a missing or extra step fails plainly; values are
            // compared to 5 decimals, which absorbs floating-point error in stored and derived
            // values.
            Assert.Equal(expected.Length, data.Values.Count);
            for (var i = 0; i < expected.Length; i++) Assert.Equal(expected[i], data.Values[i].Value, 5);
        }

        public static TimeSeries<string, double> Series(string id, params double[] values)
        {
            var data = new TimeSeriesData<double>();
            // Value i is placed at T0 + 10·i minutes, so three values land on T0, T1 and T2,
            // matching the file's steps; the id is passed for both of the first two constructor
            // arguments.
            for (var i = 0; i < values.Length; i++) data.Append(T0.AddMinutes(10 * i), values[i]);
            return new TimeSeries<string, double>(id, id, data: data);
        }
    }

    public class Res1DTimeSeriesRepositoryTests
    {
        /// <summary>
        /// The suffix is appended straight to the file path, so it must begin with ';', e.g.
        /// ";-derived:Depth" gives the connection string network.res1d;-derived:Depth.
        /// </summary>
        private static Res1DTimeSeriesRepository Repo(string suffix = "") => new Res1DTimeSeriesRepository(Res1DData.Network + suffix);

        [Fact]
        public void Job_ReadsIdsSeriesValuesAndStatistics()
        {
            // The file yields eight ids in file order: one global item, two node water levels, P1
            // water level at chainages 0 and 100, P1 discharge at 50, weir discharge and catchment
            // runoff.
            var repo = Repo();
            Assert.Equal(new[]
            {
                "TotalRunoff;eumIDischarge;eumUm3PerSec;Global;TotalRunoff", Res1DData.WlMH1,
                "WaterLevel;eumIWaterLevel;eumUmeter;Node;B1", Res1DData.WlP1 + "0", Res1DData.WlP1 + "100",
                "Discharge;eumIDischarge;eumUm3PerSec;Link;P1;50", "Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;5",
                "RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1",
            }, repo.GetIds());

            var ts = repo.Get(Res1DData.WlMH1).Single();
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T1, Res1DData.T2 }, ts.Data.DateTimes);
            Res1DData.AssertValues(ts.Data, 7.5, 8.2, 7.9);
            Assert.Equal("MH1", ts.Metadata["ElementName"]);
            Assert.Equal("100000", ts.Quantity);
            Assert.Equal("1000", ts.Unit);

            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "100").Single(), 7.0, 7.6, 7.4);
            // Only the first series returned, the global TotalRunoff item, is checked for an
            // accumulated data type.
            Assert.Equal(TimeSeriesDataType.Accumulated, repo.GetAll().First().DataType);
            Assert.Equal(8, repo.GetAll().Count());

            // Statistics span all time steps of one id: discharge at P1 chainage 50 is -0.4 at T1
            // and 0.3 at T2 (see the time step server tests), so a sum of 0 means 0.1 at T0.
            var stat = repo.ResultDataStatistics["Discharge;eumIDischarge;eumUm3PerSec;Link;P1;50"];
            Assert.Equal(0.3, stat.Max, 5);
            Assert.Equal(-0.4, stat.Min, 5);
            Assert.Equal(0.0, stat.Sum, 5);
        }

        /// <summary>
        /// Contains must check the element type, the element and, for reaches, that the item has a
        /// grid point at the chainage, not just that the quantity exists somewhere in the file.
        /// </summary>
        [Theory]
        [InlineData("TotalRunoff;eumIDischarge;eumUm3PerSec;Global;TotalRunoff", true)]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Node;B1", true)]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Node;OUT", false)]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Link;P1;100", true)]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Link;P1;50", false)] // a grid point the item does not cover
        [InlineData("Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;5", true)]
        [InlineData("Discharge;eumIDischarge;eumUm3PerSec;Link;W1;5", false)] // W1 is a weir, not a link
        [InlineData("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1", true)]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Catchment;C1", false)]
        public void Contains_PerElementType(string id, bool expected)
        {
            Assert.Equal(expected, Repo().Contains(id));
        }

        [Theory]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Node;N99")]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Link;P9;0")]
        [InlineData("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C9")]
        public void UnknownElement_IsEmpty(string id)
        {
            // An unknown element in a well-formed id gives empty results rather than an error, for
            // both GetValues and Get.
            Assert.False(Repo().GetValues(id).HasValue);
            Assert.False(Repo().Get(id).HasValue);
        }

        [Theory]
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Link;P1")]   // link without chainage
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Node;")]     // empty element id
        [InlineData("WaterLevel;eumIBogus;eumUmeter;Node;MH1")]       // unknown item
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Pipe;P1;0")] // unknown type
        [InlineData("WaterLevel;eumIWaterLevel;eumUmeter;Weir;W1;x")] // chainage not a number
        public void BadId_ThrowsParseError(string id)
        {
            // Each id breaks one parsing rule; all must fail in GetValues with the same
            // ArgumentException message prefix.
            var ex = Assert.Throws<ArgumentException>(() => Repo().GetValues(id));
            Assert.StartsWith("Could not parse time series id string", ex.Message);
        }

        [Fact]
        public void StructureIdWithoutChainage_ParsesBack()
        {
            // A weir id built without a chainage must round-trip through Parse unchanged, though
            // weir ids read from the file carry one.
            var name = new Res1DTimeSeriesId("Discharge", LANNOLOR.Generic.MikeZero.eumItem.eumIDischarge, LANNOLOR.Generic.MikeZero.eumUnit.eumUm3PerSec, Res1DNetElementType.Weir, "W1").Name;
            Assert.Equal(name, Res1DTimeSeriesId.Parse(name).Name);
        }

        /// <summary>
        /// NID, RID and CID pick nodes, reaches (links and weirs) and catchments by id, trimming
        /// spaces; '*' between a quantity filter and an id filter keeps items passing both, so B1
        /// survives but OUT, lacking water level, does not; derived items are listed after the
        /// file's items and filtered too.
        /// </summary>
        [Theory]
        [InlineData(";-filter:Q(1, eumIWaterLevel)", Res1DData.WlMH1 + "|WaterLevel;eumIWaterLevel;eumUmeter;Node;B1|" + Res1DData.WlP1 + "0|" + Res1DData.WlP1 + "100")]
        [InlineData(";-filter:NID(MH1)", Res1DData.WlMH1)]
        [InlineData(";-filter:RID(W1)", "Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;5")]
        [InlineData(";-filter:CID( C1 )", "RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1")]
        [InlineData(";-filter:Q(WaterLevel,eumIWaterLevel)*NID(B1,OUT)", "WaterLevel;eumIWaterLevel;eumUmeter;Node;B1")]
        [InlineData(";.res1d;-derived:Depth;-filter:RID(P1)", "WaterLevel;eumIWaterLevel;eumUmeter;Link;P1;0|WaterLevel;eumIWaterLevel;eumUmeter;Link;P1;100|Discharge;eumIDischarge;eumUm3PerSec;Link;P1;50|Depth;eumIWaterDepth;eumUmeter;Link;P1;0|Depth;eumIWaterDepth;eumUmeter;Link;P1;100")]
        public void ConnectionFilter_SelectsItems(string suffix, string expectedIds)
        {
            Assert.Equal(expectedIds.Split('|'), Repo(suffix).GetIds());
        }

        /// <summary>
        /// P keeps steps inside the period with its ends included, so 00:10 to 00:20 keeps T1 and
        /// T2; I(2) keeps every second step from the first, here T0 and T2; two periods joined by
        /// '*' keep steps in either one, again T0 and T2.
        /// </summary>
        [Theory]
        [InlineData(";-filter:P(2020-01-01 00:10,2020-01-01 00:20)", 1, 8.2, 7.9)]
        [InlineData(";-filter:I(2)", 0, 7.5, 7.9)]
        [InlineData(";-filter:P(2020-01-01 00:00,2020-01-01 00:05)*P(2020-01-01 00:20,2020-01-01 01:00)", 0, 7.5, 7.9)]
        public void ConnectionFilter_SelectsTimeSteps(string suffix, int firstStep, double v0, double v1)
        {
            var data = Repo(suffix).GetValues(Res1DData.WlMH1).Single();
            Assert.Equal(Res1DData.T0.AddMinutes(10 * firstStep), data.DateTimes[0]);
            Res1DData.AssertValues(data, v0, v1);
        }

        /// <summary>
        /// The file has eight ids, so all derived quantities together add 18 items and the three
        /// named ones add 10.
        /// </summary>
        [Theory]
        [InlineData(";-derived", 26)]                     // all six derived quantities
        [InlineData(";-derived:Flood,Depth,Filling", 18)] // only the named ones
        public void Derived_AddsItems(string suffix, int expectedCount)
        {
            Assert.Equal(expectedCount, Repo(suffix).GetIds().Count());
        }

        // Node: Flood = level - ground, Depth = level - bottom (MH1 ground 10, bottom 7; B1 ground 9, bottom 6.5).
        // Pipe P1 (L 100, ground 10 -> 9, bed 7 -> 6.5, circular D 0.5): Flood = level - ground,
        // Depth = level - bed, Filling = Depth / 0.5, all interpolated along the chainage.
        [Theory]
        [InlineData("Flood;eumIWaterLevel;eumUmeter;Node;MH1", -2.5, -1.8, -2.1)]
        [InlineData("Depth;eumIWaterDepth;eumUmeter;Node;MH1", 0.5, 1.2, 0.9)]
        [InlineData("Depth;eumIWaterDepth;eumUmeter;Node;B1", 0.5, 1.1, 0.9)]
        [InlineData("Flood;eumIWaterLevel;eumUmeter;Link;P1;100", -2.0, -1.4, -1.6)]
        [InlineData("Depth;eumIWaterDepth;eumUmeter;Link;P1;100", 0.5, 1.1, 0.9)]
        [InlineData("Filling;eumIItemUndefined;eumUUnitUndefined;Link;P1;0", 1.0, 2.4, 1.8)]
        [InlineData("Filling;eumIItemUndefined;eumUUnitUndefined;Link;P1;100", 1.0, 2.2, 1.8)]
        public void Derived_Values(string id, double v0, double v1, double v2)
        {
            // Worked at T1: MH1 level 8.2 gives Flood 8.2 - 10 = -1.8 and Depth 8.2 - 7 = 1.2; P1
            // at 100 has level 7.6, so Flood 7.6 - 9 = -1.4 and Depth 7.6 - 6.5 = 1.1; at chainage
            // 0 Filling is 1.2 / 0.5 = 2.4.
            Res1DData.AssertValues(Repo(";-derived:Flood,Depth,Filling").GetValues(id).Single(), v0, v1, v2);
        }

        [Fact]
        public void Derived_NaNCriticalLevelAndPlainEndNode()
        {
            var file = Res1DData.Copy();
            // The copy's JSON text is edited in place, turning the critical level into the string
            // "NaN"; at T0 the expected value is level 7.5 minus ground 10 = -2.5.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"criticalLevel\": 9.5", "\"criticalLevel\": \"NaN\""));
            // MH1 without a critical level: its ground level (10) is used, as on the node
            Res1DData.AssertValues(new Res1DTimeSeriesRepository(file + ";-derived").GetValues("Water minus Critical Level;eumIWaterLevel;eumUmeter;Link;P1;0").Single(), -2.5, -1.8, -2.1);

            // MH1 a plain node without levels: the pipe gets no filling, and the file still loads
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"type\": \"Manhole\"", "\"type\": \"Node\""));
            var repo = new Res1DTimeSeriesRepository(file + ";-derived:Filling");
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlMH1).Single(), 7.5, 8.2, 7.9);
            // Checked by prefix, since any derived id for the pipe would begin with the quantity
            // name Filling.
            Assert.DoesNotContain(repo.GetIds(), id => id.StartsWith("Filling"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{0};-filter:I(x)")]
        [InlineData("{0};-filter:Q(WaterLevel,eumINoSuchItem)")]
        [InlineData("{0};-filter:P(yesterday,today)")]
        [InlineData("{0};.res1d;-derived;-filter:I(1);extra")]
        public void MalformedConnectionString_Throws(string format)
        {
            // Cases are an empty string, a non-numeric step interval, an unknown item in a
            // quantity filter, unparseable period dates and an unknown trailing option; each must
            // fail in the constructor with the same message prefix.
            var ex = Assert.Throws<ArgumentException>(() => new Res1DTimeSeriesRepository(string.Format(format, Res1DData.Network)));
            Assert.StartsWith("Could not parse connection string", ex.Message);
        }

        [Fact]
        public void Add_NodeSeriesAndReachSeriesAtNewChainage_ReadBack()
        {
            var file = Res1DData.Copy();
            // OUT exists without items and P1 has a grid point at 50 that its water level item
            // lacks, so both series create new data rather than replacing any.
            new Res1DTimeSeriesRepository(file).Add(new[]
            {
                Res1DData.Series("WaterLevel;eumIWaterLevel;eumUmeter;Node;OUT", 6.1, 6.2, 6.3),
                Res1DData.Series(Res1DData.WlP1 + "50", 7.2, 7.9, 7.6),
            });

            // A fresh repository rereads the file, proving Add wrote it; P1 at 0 and 100 must keep
            // their values after the chainage 50 column is added.
            var repo = new Res1DTimeSeriesRepository(file);
            Res1DData.AssertValues(repo.GetValues("WaterLevel;eumIWaterLevel;eumUmeter;Node;OUT").Single(), 6.1, 6.2, 6.3);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "50").Single(), 7.2, 7.9, 7.6);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "0").Single(), 7.5, 8.2, 7.9);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "100").Single(), 7.0, 7.6, 7.4);

            // errors: the quantity is already on the node; no grid point at the chainage; no such reach
            Assert.Throws<Exception>(() => new Res1DTimeSeriesRepository(file).Add(Res1DData.Series(Res1DData.WlMH1, 1, 2, 3)));
            var ex = Assert.Throws<Exception>(() => new Res1DTimeSeriesRepository(file).Add(Res1DData.Series(Res1DData.WlP1 + "70", 1, 2, 3)));
            Assert.StartsWith("Gridpoint with chainage 70 not found in reach P1", ex.Message);
            ex = Assert.Throws<Exception>(() => new Res1DTimeSeriesRepository(file).Add(Res1DData.Series("Depth;eumIWaterDepth;eumUmeter;Link;P1;70", 1, 2, 3)));
            Assert.StartsWith("Gridpoint with chainage 70 not found in reach P1", ex.Message); // a new quantity too
            // An unknown reach raises NotImplementedException, unlike the plain Exception for a
            // missing grid point.
            Assert.Throws<NotImplementedException>(() => new Res1DTimeSeriesRepository(file).Add(Res1DData.Series(Res1DData.WlP1.Replace("P1", "P9") + "0", 1, 2, 3)));
        }

        [Fact]
        public void Add_TwoQuantitiesToOneNewNodeAndCatchment_MakeOneElementEach()
        {
            var file = Res1DData.Copy();
            // Two quantities each go to the same new node N9 and the same new catchment C9 in one
            // call; reading back the second quantity of each pair after reopening shows both were
            // written.
            new Res1DTimeSeriesRepository(file).Add(new[]
            {
                Res1DData.Series("WaterLevel;eumIWaterLevel;eumUmeter;Node;N9", 1, 2, 3),
                Res1DData.Series("Depth;eumIWaterDepth;eumUmeter;Node;N9", 4, 5, 6),
                Res1DData.Series("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C9", 7, 8, 9),
                Res1DData.Series("Rain;eumIDischarge;eumUm3PerSec;Catchment;C9", 0, 1, 0),
            });

            var repo = new Res1DTimeSeriesRepository(file);
            Res1DData.AssertValues(repo.GetValues("Depth;eumIWaterDepth;eumUmeter;Node;N9").Single(), 4, 5, 6);
            Res1DData.AssertValues(repo.GetValues("Rain;eumIDischarge;eumUm3PerSec;Catchment;C9").Single(), 0, 1, 0);
        }

        [Fact]
        public void Statistics_AfterUpdate_HoldTheNewValuesOnly()
        {
            var repo = new Res1DTimeSeriesRepository(Res1DData.Copy());
            // The original MH1 sum is 7.5 + 8.2 + 7.9 = 23.6; after Update it must be 9.1 + 9.2 +
            // 9.3 = 27.6 with minimum 9.1, so statistics are rebuilt from the new values instead
            // of merged with the old.
            Assert.Equal(23.6, repo.ResultDataStatistics[Res1DData.WlMH1].Sum, 5);
            repo.Update(Res1DData.Series(Res1DData.WlMH1, 9.1, 9.2, 9.3));
            var stat = repo.ResultDataStatistics[Res1DData.WlMH1];
            Assert.Equal(27.6, stat.Sum, 4);
            Assert.Equal(9.1, stat.Min, 5);
        }

        [Fact]
        public void Add_SecondChainage_MergedItemHasOneStepPerTime()
        {
            var file = Res1DData.Copy();
            var cache = new Dictionary<string, LANNOLOR.Mike1D.ResultDataAccess.ResultData>();
            // The dictionary is handed in as the repository's cache of loaded files keyed by path;
            // GetValues runs first so the entry exists to be looked up.
            var repo = new Res1DTimeSeriesRepository(file, cache);
            repo.GetValues(Res1DData.WlP1 + "0");
            var data = cache[file]; // the loaded data the repository shares
            repo.Add(Res1DData.Series(Res1DData.WlP1 + "50", 7.2, 7.9, 7.6));
            // Adding the chainage 50 column must leave the shared in-memory item with one step per
            // time, three here, rather than appending further steps.
            Assert.Equal(3, data.Reaches[0].DataItems.Single(i => i.Quantity.Id == "WaterLevel").NumberOfTimeSteps);
        }

        [Fact]
        public void Update_NodeAndReachSeries_ReadBack()
        {
            var file = Res1DData.Copy();
            // Both series replace existing data in one call; the reopened file must hold the new
            // values and leave P1 at chainage 0 untouched.
            new Res1DTimeSeriesRepository(file).Update(new[]
            {
                Res1DData.Series(Res1DData.WlMH1, 9.1, 9.2, 9.3),
                Res1DData.Series(Res1DData.WlP1 + "100", 6.6, 6.7, 6.8),
            });

            var repo = new Res1DTimeSeriesRepository(file);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlMH1).Single(), 9.1, 9.2, 9.3);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "100").Single(), 6.6, 6.7, 6.8);
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "0").Single(), 7.5, 8.2, 7.9);
            // Update only replaces existing data: a quantity missing on the node is rejected with
            // NotImplementedException and this exact message.
            var ex = Assert.Throws<NotImplementedException>(() => repo.Update(Res1DData.Series("WaterLevel;eumIWaterLevel;eumUmeter;Node;OUT", 1, 2, 3)));
            Assert.Equal("Update time series: Quantity WaterLevel not found on node OUT", ex.Message);
        }

        // reach.res1d: R1 has grid points H, Q, H, Q, H at 0..200; water level at [0, 2, 4], discharge at [1, 3].
        [Fact]
        public void Update_WritesTheColumnOfTheGridPoint()
        {
            var file = Res1DData.Copy("reach.res1d");
            const string wl = "WaterLevel;eumIWaterLevel;eumUmeter;Link;R1;";
            // Chainage 100 is grid point 2 and so the second water level column; chainage 150 is
            // grid point 3 and the second discharge column; each Update opens its own repository.
            new Res1DTimeSeriesRepository(file).Update(Res1DData.Series(wl + "100", 31, 32));
            new Res1DTimeSeriesRepository(file).Update(Res1DData.Series("Discharge;eumIDischarge;eumUm3PerSec;Link;R1;150", 5, 6));

            var repo = new Res1DTimeSeriesRepository(file);
            Res1DData.AssertValues(repo.GetValues(wl + "100").Single(), 31, 32);
            // Chainage 200, the third water level column, keeps its values 12 and 22, so only the
            // targeted column was written.
            Res1DData.AssertValues(repo.GetValues(wl + "200").Single(), 12, 22);
            Res1DData.AssertValues(repo.GetValues("Discharge;eumIDischarge;eumUm3PerSec;Link;R1;150").Single(), 5, 6);
            // Chainage 50 is a discharge grid point, so the water level item has no column there.
            var ex = Assert.Throws<NotImplementedException>(() => repo.Update(Res1DData.Series(wl + "50", 1, 2)));
            Assert.Equal("Update time series: Quantity WaterLevel not found on link R1", ex.Message);
        }

        [Fact]
        public void Remove_NodeAndReachSeries_ReadBack()
        {
            var file = Res1DData.Copy();
            new Res1DTimeSeriesRepository(file).Remove(Res1DData.WlP1 + "50"); // a grid point the item lacks: nothing removed
            new Res1DTimeSeriesRepository(file).Remove(Res1DData.WlP1 + "0");
            new Res1DTimeSeriesRepository(file).Remove("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1");
            new Res1DTimeSeriesRepository(file).Remove("Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;5"); // the item's only grid point

            // Three of eight ids are removed, leaving five; removing chainage 0 from P1's water
            // level item leaves chainage 100 intact.
            var repo = new Res1DTimeSeriesRepository(file);
            Assert.False(repo.Contains(Res1DData.WlP1 + "0"));
            Assert.False(repo.Contains("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1"));
            Assert.False(repo.Contains("Discharge;eumIDischarge;eumUm3PerSec;Weir;W1;5"));
            Res1DData.AssertValues(repo.GetValues(Res1DData.WlP1 + "100").Single(), 7.0, 7.6, 7.4);
            Assert.Equal(5, repo.GetIds().Count());
        }

        [Fact]
        public void TruncateAndAlterTimesteps_WriteCopies()
        {
            var file = Res1DData.Copy();
            var dir = Path.GetDirectoryName(file);
            // Truncate and AlterTimesteps write a new file beside the source under the given name;
            // Truncate(2) keeps T0 and T1.
            new Res1DTimeSeriesRepository(file).Truncate(2, "short.res1d");
            new Res1DTimeSeriesRepository(file).Truncate(5, "none.res1d"); // more steps than the file has: nothing written
            // Only T0 and T2 are kept; the middle step is dropped from every kind of item, not
            // just from reaches.
            new Res1DTimeSeriesRepository(file).AlterTimesteps(new[] { Res1DData.T0, Res1DData.T2 }, "altered.res1d");

            Assert.False(File.Exists(Path.Combine(dir, "none.res1d")));
            var data = new Res1DTimeSeriesRepository(Path.Combine(dir, "short.res1d")).GetValues(Res1DData.WlP1 + "100").Single();
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T1 }, data.DateTimes);
            Res1DData.AssertValues(data, 7.0, 7.6);
            // each kept time keeps its own values, in every kind of item
            var altered = new Res1DTimeSeriesRepository(Path.Combine(dir, "altered.res1d"));
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T2 }, altered.GetValues(Res1DData.WlP1 + "100").Single().DateTimes);
            Res1DData.AssertValues(altered.GetValues(Res1DData.WlP1 + "100").Single(), 7.0, 7.4);
            Res1DData.AssertValues(altered.GetValues(Res1DData.WlMH1).Single(), 7.5, 7.9);
            Res1DData.AssertValues(altered.GetValues("TotalRunoff;eumIDischarge;eumUm3PerSec;Global;TotalRunoff").Single(), 0, 2.5);
            Res1DData.AssertValues(altered.GetValues("RunOff;eumIDischarge;eumUm3PerSec;Catchment;C1").Single(), 0, 0.02);
            // The source file still has all three steps, so neither call changed it.
            Res1DData.AssertValues(new Res1DTimeSeriesRepository(file).GetValues(Res1DData.WlMH1).Single(), 7.5, 8.2, 7.9);
        }
    }
}
