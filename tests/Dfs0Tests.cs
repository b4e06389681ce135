/*
 * Exercises the dfs0 time series repositories against sample files. The constructor copies the
 * Data/dfs0 tree into a unique temporary folder and Dispose deletes it, so each test (xUnit builds
 * one instance per test) can write files without touching the originals or other tests. Check
 * compares a result's times and values with expected arrays, Data builds series data from
 * time/value pairs, and Series copies a dfs0 item's times, quantity, unit, type and metadata under
 * a new id and name. Single-file tests use item ids; grouped tests use "relative/path.dfs0;item"
 * ids over the whole folder.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Services;
using LANNOLOR.Services.Provider.MIKE;
using LANNOLOR.Services.TimeSeries;
using Xunit;

// Data/dfs0: equidistant.dfs0 (Level, Rain; 30 min steps), nonequidistant.dfs0 (Flow, Level; hours 0, 1.5, 4),
// sub/gauge.dfs0 (Level; 2 hourly steps). Every test works on a fresh copy of the folder.
public class Dfs0Tests : IDisposable
{
    /// <summary>
    /// Eq steps are 30 minutes apart and NonEq steps fall at 0, 1.5 and 4 hours, so a time placed
    /// between them lands on no step.
    /// </summary>
    static readonly DateTime[] Eq = { new DateTime(2020, 1, 1, 0, 0, 0), new DateTime(2020, 1, 1, 0, 30, 0), new DateTime(2020, 1, 1, 1, 0, 0) };
    static readonly DateTime[] NonEq = { new DateTime(2021, 6, 1, 12, 0, 0), new DateTime(2021, 6, 1, 13, 30, 0), new DateTime(2021, 6, 1, 16, 0, 0) };
    static readonly DateTime[] Gauge = { new DateTime(2022, 3, 1, 0, 0, 0), new DateTime(2022, 3, 1, 1, 0, 0) };

    /// <summary>
    /// A new Guid per instance keeps test instances from sharing a folder; the "N" format gives 32
    /// hex digits with no dashes.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "dfs0-" + Guid.NewGuid().ToString("N"));

    public Dfs0Tests()
    {
        // Relative paths are kept so sub/gauge.dfs0 lands in _dir/sub; the folder is created per
        // file because File.Copy does not create missing folders.
        var source = Path.Combine(AppContext.BaseDirectory, "Data", "dfs0");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_dir, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// The recursive delete also removes what a test created, such as the "old mill" folder or
    /// sub/new.dfs0.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    string F(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Values are compared as double?, so a null entry in the result fails the check; Single throws
    /// on an empty Maybe, so an absent series fails too.
    /// </summary>
    static void Check(Maybe<ITimeSeriesData<double>> values, DateTime[] times, params double[] expected)
    {
        Assert.Equal(times, values.Single().DateTimes);
        Assert.Equal(expected.Select(v => (double?)v), values.Single().Values);
    }

    /// <summary>
    /// Points are appended in the given order with no sorting or duplicate check, so tests can pass
    /// times outside or between steps on purpose.
    /// </summary>
    static TimeSeriesData<double> Data(params (DateTime Time, double Value)[] points)
    {
        var data = new TimeSeriesData<double>();
        foreach (var p in points) data.Append(p.Time, p.Value);
        return data;
    }

    // A series as the host hands it over: times, quantity, unit, type and metadata of a dfs0 item, new id and name.
    TimeSeries<string, double> Series(string id, string name, string file, string item, params double[] values)
    {
        // Without given values the source values are reused, and .Value throws if the file holds a
        // missing value; given values are indexed by step, so there must be at least as many as
        // the item has steps.
        var source = new Dfs0TimeSeriesRepository(F(file)).Get(item).Single();
        var data = Data(source.Data.DateTimes.Select((t, i) => (t, values.Length > 0 ? values[i] : source.Data.Values[i].Value)).ToArray());
        // Group is left null; metadata is copied entry by entry because Metadata has only a
        // getter.
        var series = new TimeSeries<string, double>(id, name, null, data) { Quantity = source.Quantity, Unit = source.Unit, DataType = source.DataType };
        foreach (var entry in source.Metadata) series.Metadata.Add(entry.Key, entry.Value);
        return series;
    }

    [Fact]
    public void Dfs0Repository_ListsReadsAndWritesTheItemsOfOneFile()
    {
        var repo = new Dfs0TimeSeriesRepository(F("equidistant.dfs0"));
        // Default ids take the form itemNo(name:ItemName), numbered from 1; with DefaultLongId
        // set, the eum quantity follows in square brackets.
        Assert.Equal(new[] { "1(name:Level)", "2(name:Rain)" }, repo.GetIds());
        repo.DefaultLongId = true;
        Assert.Equal(new[] { "1(name:Level)[eum:eumIWaterLevel]", "2(name:Rain)[eum:eumIPrecipitationRate]" }, repo.GetIds());
        Assert.True(repo.Contains("2(name:Rain)"));
        Assert.Equal(new[] { "Level", "Rain" }, repo.GetAll().Select(t => t.Name));
        var rain = repo.Get("2(name:Rain)").Single();
        Assert.Equal(("Rain", "100431", "2004", TimeSeriesDataType.StepAccumulated), (rain.Name, rain.Quantity, rain.Unit, rain.DataType));
        Assert.Equal("gauges", rain.Metadata[MetadataFileInfo.FileTitle]);
        Check(rain.Data.ToMaybe(), Eq, 0.25, 0.5, 0);
        // Writing by bare name with one point on the last step changes only that step: Level was
        // 1.5, 2.5, 3.5 (see the SetValues theory) and only 3.5 becomes 9.5.
        repo.SetValues("Level", Data((Eq[2], 9.5)));
        Check(repo.GetValues("1(name:Level)"), Eq, 1.5, 2.5, 9.5);
    }

    [Theory]
    [InlineData("2(name:Rain)", 2, "Rain", null)]
    [InlineData("1(name:Level)[eum:eumIWaterLevel]", 1, "Level", eumItem.eumIWaterLevel)]
    [InlineData("3", 3, null, null)]
    [InlineData("Rain", -1, "Rain", null)]
    public void Parse_ReadsShortLongNumberAndNameIds(string text, int itemNo, string name, eumItem? eum)
    {
        // Cases are a short id, a long id with eum, a bare number with no name, and a bare name,
        // where ItemNo -1 stands for no number; ToString is checked only when number and name were
        // both given.
        var id = Dfs0TimeSeriesRepositoryId.Parse(text);
        Assert.Equal((itemNo, name, eum), (id.ItemNo, id.ItemName, id.EumQuantity?.Item));
        if (itemNo > 0 && name != null) Assert.Equal(text, id.ToString());
    }

    [Theory]
    [InlineData("Level", true)]
    [InlineData("1", true)]
    [InlineData("2(name:Rain)[eum:eumIPrecipitationRate]", true)]
    [InlineData("1(name:Rain)", false)]
    [InlineData("1(name:Level)[eum:eumIPrecipitationRate]", false)]
    [InlineData("2(name:)", true)] // new Dfs0TimeSeriesRepositoryId(2).ToString()
    public void Contains_MatchesEveryPartTheIdGives(string id, bool expected)
    {
        // Every part the id carries must match the item, so a right number with a wrong name, or a
        // right name with a wrong eum type, is not found; an empty name counts as none.
        Assert.Equal(expected, new Dfs0TimeSeriesRepository(F("equidistant.dfs0")).Contains(id));
    }

    [Fact]
    public void GetValues_NonEquidistantAxis_GivesTheStepTimes()
    {
        var repo = new Dfs0TimeSeriesRepository(F("nonequidistant.dfs0"));
        // Flow is reached by bare name and Level by number and name; both must come back on the
        // three irregular times.
        Check(repo.GetValues("Flow"), NonEq, 10, 20, 12.5);
        Check(repo.GetValues("2(name:Level)"), NonEq, 4.5, 5, 4.75);
    }

    [Theory]
    [InlineData("equidistant.dfs0", "Level", 1.5, 3.5)]
    [InlineData("nonequidistant.dfs0", "2(name:Level)", 4.5, 4.75)]
    public void SetValues_WritesOnlyIntoExistingSteps(string file, string id, double first, double last)
    {
        var times = file == "equidistant.dfs0" ? Eq : NonEq;
        var repo = new Dfs0TimeSeriesRepository(F(file));
        // The points fall before the first step, exactly on the second, 15 minutes after it, and
        // after the last. Only the one on a step is written, so equidistant Level 1.5, 2.5, 3.5
        // becomes 1.5, 9.25, 3.5.
        repo.SetValues(id, Data((times[0].AddHours(-1), 8), (times[1], 9.25), (times[1].AddMinutes(15), 8), (times[2].AddHours(1), 8)));
        Check(repo.GetValues(id), times, first, 9.25, last);
    }

    [Fact]
    public void UnknownItem_GivesEmptyResults()
    {
        // An unknown name and a number above the file's two items both give an empty Maybe rather
        // than throwing.
        var repo = new Dfs0TimeSeriesRepository(F("equidistant.dfs0"));
        Assert.False(repo.Get("Nope").HasValue);
        Assert.False(repo.GetValues("3").HasValue);
    }

    [Fact]
    public void MissingFileOrFolder_AndUnparsableId_Throw()
    {
        // Missing files or folders fail in the constructor, an unknown eum name only when an id is
        // parsed; both as ArgumentException.
        Assert.Contains("does not exist", Assert.Throws<ArgumentException>(() => new Dfs0TimeSeriesRepository(F("missing.dfs0"))).Message);
        Assert.Contains("does not exist", Assert.Throws<ArgumentException>(() => new Dfs0GroupedTimeSeriesRepository(F("missing"))).Message);
        var repo = new Dfs0TimeSeriesRepository(F("equidistant.dfs0"));
        Assert.Contains("Could not parse", Assert.Throws<ArgumentException>(() => repo.Get("1(name:Level)[eum:eumINoSuchItem]")).Message);
    }

    [Fact]
    public void GroupedRepository_ServesTheFolderTree()
    {
        // Grouped ids are the file path relative to the root with forward slashes, then ';' and
        // the item name; the names are sorted here so the check does not rest on listing order.
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        Assert.Equal(new[] { "equidistant.dfs0;Level", "equidistant.dfs0;Rain", "nonequidistant.dfs0;Flow", "nonequidistant.dfs0;Level", "sub/gauge.dfs0;Level" },
            repo.GetFullNames().OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "sub/gauge.dfs0;Level" }, repo.GetFullNames("sub"));
        Assert.Equal(5, repo.GetAll().Count());
        var gauge = Assert.Single(repo.GetByGroup("sub"));
        // Name drops the folder part of the id, which Group holds instead.
        Assert.Equal(("sub/gauge.dfs0;Level", "gauge.dfs0;Level", "100000"), (gauge.Id, gauge.Name, gauge.Quantity));
        Assert.True(repo.Contains("sub/gauge.dfs0;Level"));
        Assert.False(repo.Contains("sub/gauge.dfs0;Flow"));
        Assert.True(repo.ContainsGroup("sub"));
        Assert.False(repo.ContainsGroup("none"));
        Check(repo.GetValues("nonequidistant.dfs0;Flow"), NonEq, 10, 20, 12.5);
        // Only the second step is overwritten; the first keeps 7.
        repo.SetValues("sub/gauge.dfs0;Level", Data((Gauge[1], 9.5)));
        Check(repo.GetValues("sub/gauge.dfs0;Level"), Gauge, 7, 9.5);

        // A folder and file made after the repository was built are served by the same object, so
        // its listing is not fixed at construction; spaces in names stay as they are in the id.
        Directory.CreateDirectory(F("old mill"));
        File.Copy(F("sub/gauge.dfs0"), F("old mill/my gauge.dfs0"));
        var spaced = Assert.Single(repo.GetByGroup("old mill"));
        Assert.Equal(("old mill/my gauge.dfs0;Level", "old mill"), (spaced.Id, spaced.Group));
        Assert.Contains(spaced.Id, repo.GetFullNames());
        // The copy was made after the 9.5 write, so it holds 7, 9.5 as well.
        Check(repo.GetValues(spaced.Id), Gauge, 7, 9.5);
        // A root given relative to the working directory lists the same names as the absolute one.
        Assert.Equal(repo.GetFullNames(), new Dfs0GroupedTimeSeriesRepository(Path.GetRelativePath(Environment.CurrentDirectory, _dir)).GetFullNames());
    }

    [Fact]
    public void Add_CreatesANewFile_OrRewritesTheExistingFileWithTheNewItem()
    {
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        // Adding to a file that does not exist creates it, here in sub, on the nonequidistant Flow
        // times.
        repo.Add(Series("sub/new.dfs0;Flow", "Flow", "nonequidistant.dfs0", "Flow"));
        Check(repo.GetValues("sub/new.dfs0;Flow"), NonEq, 10, 20, 12.5);
        // Adding to an existing file appends the item after Level and Rain; the Rain values and
        // its StepAccumulated type, read again below, show the rewrite kept the other items.
        repo.Add(Series("equidistant.dfs0;Extra", "Extra", "equidistant.dfs0", "Level", 6, 7, 8));
        Assert.Equal(new[] { "equidistant.dfs0;Level", "equidistant.dfs0;Rain", "equidistant.dfs0;Extra" }, repo.GetFullNames().Where(n => n.StartsWith("equi")));
        Check(repo.GetValues("equidistant.dfs0;Extra"), Eq, 6, 7, 8);
        Check(repo.GetValues("equidistant.dfs0;Rain"), Eq, 0.25, 0.5, 0);
        Assert.Equal(TimeSeriesDataType.StepAccumulated, new Dfs0TimeSeriesRepository(F("equidistant.dfs0")).Get("Rain").Single().DataType);
    }

    [Fact]
    public void Update_ReplacesOneItemAndKeepsTheOthers()
    {
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        // Replacing Level with 1, 2, 3 leaves Flow at 10, 20, 12.5.
        repo.Update(Series("nonequidistant.dfs0;Level", "Level", "nonequidistant.dfs0", "Level", 1, 2, 3));
        Check(repo.GetValues("nonequidistant.dfs0;Level"), NonEq, 1, 2, 3);
        Check(repo.GetValues("nonequidistant.dfs0;Flow"), NonEq, 10, 20, 12.5);
    }

    [Theory]
    [InlineData("equidistant.dfs0", "Rain")]
    [InlineData("nonequidistant.dfs0", "Flow")]
    public void Update_WritesAMissingValueAsZero_AndKeepsTheOtherItems(string file, string other)
    {
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        // The other item's values are read before the update so they can be compared after the
        // file is rewritten.
        var expected = repo.GetValues(file + ";" + other).Single().Values;
        var level = Series(file + ";Level", "Level", file, "Level", 1, 2, 3);
        // The nulled middle value is read back as 0, giving 1, 0, 3 with no null.
        level.Data.Values[1] = null;
        repo.Update(level);
        Assert.Equal(new double?[] { 1, 0, 3 }, repo.GetValues(file + ";Level").Single().Values);
        Assert.Equal(expected, repo.GetValues(file + ";" + other).Single().Values);
    }

    [Fact]
    public void Remove_KeepsTheOtherItems_AndDeletesTheFileWithItsLastSeries()
    {
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        // Removing one of two items leaves Rain with its values; removing the only item of
        // sub/gauge.dfs0 deletes the file, and sub then lists no names.
        repo.Remove("equidistant.dfs0;Level");
        Assert.Equal(new[] { "equidistant.dfs0;Rain" }, repo.GetFullNames().Where(n => n.StartsWith("equi")));
        Check(repo.GetValues("equidistant.dfs0;Rain"), Eq, 0.25, 0.5, 0);
        repo.Remove("sub/gauge.dfs0;Level");
        Assert.False(File.Exists(F("sub/gauge.dfs0")));
        Assert.Empty(repo.GetFullNames("sub"));
    }

    [Theory]
    [InlineData("../equidistant.dfs0;Level", "outside of folder")]
    [InlineData("missing.dfs0;Level", "does not exist")]
    [InlineData("equidistant.dfs0", "Could not parse")]
    public void GroupedRepository_BadIds_Throw(string id, string message)
    {
        // An id that climbs out of the root with "..", names a missing file, or lacks the ";item"
        // part throws ArgumentException with the given text.
        var repo = new Dfs0GroupedTimeSeriesRepository(_dir);
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => repo.GetValues(id)).Message);
    }
}
