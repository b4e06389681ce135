/*
 * Checks the res1d network readers that turn result files into GIS feature classes. One repository
 * reads a single file and is keyed by class name; the grouped repository covers a folder tree and
 * is keyed by relative file path plus class name. Passing true to Get adds type-specific
 * attributes such as node type, levels, link cross section and catchment area; without it those
 * attributes are absent. A ";-derived" suffix on the connection string adds derived quantities.
 * Files and times come from Res1DData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using Xunit;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    public class Res1DGisRepositoryTests
    {
        /// <summary>
        /// Joins a feature's Quantities attribute, a sequence of objects, with commas; a feature
        /// with no quantities gives an empty string.
        /// </summary>
        private static string Ids(Feature f) => string.Join(",", ((IEnumerable<object>)f.AttributeValues["Quantities"]).Select(q => q.ToString()));

        [Fact]
        public void Job_GetIdsGetAllAndNodesWithAndWithoutAssociations()
        {
            var repo = new Res1DGisRepository(Res1DData.Network);
            // Class ids come in this fixed order. The network holds 3 nodes, 1 link, 1 structure,
            // 4 grid points and 1 catchment.
            Assert.Equal(new[] { "Node", "Link", "Structure", "GridPoint", "Catchment" }, repo.GetIds());
            Assert.Equal(new[] { 3, 1, 1, 4, 1 }, repo.GetAll().Select(c => c.Features.Count));

            var plain = repo.Get("Node").Single().Features;
            Assert.Equal(new[] { "MH1", "B1", "OUT" }, plain.Select(f => f.AttributeValues["ID"]));
            // Without the associations flag a node has no Type.
            Assert.False(plain[0].AttributeValues.ContainsKey("Type"));
            Assert.Equal(100.0, plain[1].Geometry.Coordinates.Cast<Position>().Single().X);

            var nodes = repo.Get("Node", true).Single().Features;
            // With the flag each node kind gets its own fields: diameter and critical level for a
            // manhole, bottom level for a basin, ground level for an outlet.
            Assert.Equal("Manhole", nodes[0].AttributeValues["Type"]);
            Assert.Equal(1.2, nodes[0].AttributeValues["Diameter"]);
            Assert.Equal(9.5, nodes[0].AttributeValues["CriticalLevel"]);
            Assert.Equal("Basin", nodes[1].AttributeValues["Type"]);
            Assert.Equal(6.5, nodes[1].AttributeValues["BottomLevel"]);
            Assert.Equal("Outlet", nodes[2].AttributeValues["Type"]);
            Assert.Equal(8.0, nodes[2].AttributeValues["GroundLevel"]);
            // The outlet carries no result quantities.
            Assert.Equal("", Ids(nodes[2]));
        }

        [Fact]
        public void Get_ReachesGridPointsAndCatchmentsWithAssociations()
        {
            var repo = new Res1DGisRepository(Res1DData.Network);
            var link = repo.Get("Link", true).Single().Features.Single().AttributeValues;
            // Length and the cross-section fields appear only with the flag, as the next assertion
            // shows for Length.
            Assert.Equal(new object[] { "P1", 100.0, "MH1", "B1", "Circular", 0.5, 7.0, 6.5 },
                new[] { "ID", "Length", "FromNodeID", "ToNodeID", "Type", "Diameter", "UpLevel", "DownLevel" }.Select(k => link[k]));
            Assert.False(repo.Get("Link").Single().Features.Single().AttributeValues.ContainsKey("Length"));

            var weir = repo.Get("Structure", true).Single().Features.Single();
            // ReachType holds the enum value, not its name.
            Assert.Equal(Res1DNetElementType.Weir, weir.AttributeValues["ReachType"]);
            Assert.Equal("OUT", weir.AttributeValues["ToNodeID"]);
            Assert.False(weir.AttributeValues.ContainsKey("Type")); // structures get no cross section
            // Z is read from the weir geometry's last coordinate.
            Assert.Equal(6.0, weir.Geometry.Coordinates.Cast<Position>().Last().Z);

            var points = repo.Get("GridPoint", null, false).Single().Features;
            // The link's grid points come first, at chainage 0, 50 and 100, followed by the weir's
            // point at 5.
            Assert.Equal(new object[] { 0.0, 50.0, 100.0, 5.0 }, points.Select(f => f.AttributeValues["Chainage"]));
            // H points carry WaterLevel and Q points carry Discharge; the weir's point is typed
            // Structure.
            Assert.Equal(new[] { "WaterLevel", "Discharge", "WaterLevel", "Discharge" }, points.Select(Ids));
            Assert.Equal(new object[] { "H", "Q", "H", "Structure" }, points.Select(f => f.AttributeValues["Type"]));
            Assert.Equal(Res1DNetElementType.Weir, points[3].AttributeValues["ReachType"]);

            var catchment = repo.Get("Catchment", true).Single().Features.Single();
            Assert.Equal(5000.0, catchment.AttributeValues["Area"]);
            var ring = ((Polygon)catchment.Geometry).Coordinates.Single();
            // The single ring is closed: five X values, with the first and last both 0.
            Assert.Equal(new[] { 0.0, 100.0, 100.0, 0.0, 0.0 }, ring.Select(p => p.X));
            Assert.False(repo.Get("Catchment").Single().Features.Single().AttributeValues.ContainsKey("Area"));
        }

        [Fact]
        public void Get_HeaderInfo()
        {
            // The derived switch is added after a semicolon. The header covers T0..T2, three
            // steps.
            var header = new Res1DGisRepository(Res1DData.Network + ";-derived").Get("HeaderInfo").Single();
            Assert.Equal(Res1DData.T0, header.Metadata["StartTime"]);
            Assert.Equal(Res1DData.T2, header.Metadata["EndTime"]);
            Assert.Equal(3, header.Metadata["NumOfTimeSteps"]);
            // one sample per element kind: global, first node, first link, first weir, first catchment
            Assert.Equal(new object[] { "Global", "MH1", "P1", "W1", "C1" }, header.Features.Select(f => f.AttributeValues["ID"]));
            Assert.Equal(new object[] { Res1DNetElementType.Global, Res1DNetElementType.Node, Res1DNetElementType.Link, Res1DNetElementType.Weir, Res1DNetElementType.Catchment },
                header.Features.Select(f => f.AttributeValues["ElementType"]));
            // with -derived the header lists the derived items, each with the quantity it derives from
            var node = header.Features[1];
            // Stored WaterLevel comes first, followed by the quantities derived from it.
            Assert.Equal("WaterLevel,Flood,Depth,Water minus Critical Level", Ids(node));
            // IsDerived runs parallel to Quantities: null for a stored quantity, otherwise the
            // quantities it derives from. Index 1, Flood, derives from WaterLevel.
            var derivedFrom = (object[][])node.AttributeValues["IsDerived"];
            Assert.Null(derivedFrom[0]);
            Assert.Equal("WaterLevel", derivedFrom[1].Single().ToString());
        }

        [Fact]
        public void AddDerivedResults_BeforeLoadAndOnSharedCache()
        {
            var repo = new Res1DGisRepository(Res1DData.Network + ";-derived");
            // Called before any Get has loaded the file, yet Depth still appears afterwards.
            repo.AddDerivedResults();
            Assert.Contains("Depth", Ids(repo.Get("Node", true).Single().Features[0]));

            // Two repositories share one cache. The first, without -derived, loads the file; the
            // second must still add Flood even though its result data comes from the cache.
            var cache = new Dictionary<string, LANNOLOR.Mike1D.ResultDataAccess.ResultData>();
            new Res1DGisRepository(Res1DData.Network, cache).GetAll();
            var shared = new Res1DGisRepository(Res1DData.Network + ";-derived", cache);
            shared.AddDerivedResults();
            Assert.Contains("Flood", Ids(shared.Get("Node", true).Single().Features[0]));
        }

        [Theory]
        [InlineData("network.res1d", "Node", true)]
        [InlineData("network.res1d", "Link", true)]
        [InlineData("network.res1d", "Structure", true)]
        [InlineData("network.res1d", "GridPoint", true)]
        [InlineData("network.res1d", "Catchment", true)]
        [InlineData("root/a/x.res1d", "Node", true)]
        [InlineData("root/a/x.res1d", "Link", false)]
        [InlineData("root/a/x.res1d", "Structure", false)]
        [InlineData("root/a/x.res1d", "GridPoint", false)]
        [InlineData("root/a/x.res1d", "Catchment", false)]
        public void Contains_PerClass(string file, string id, bool expected)
        {
            // network.res1d holds all five classes, but root/a/x.res1d holds only nodes, so
            // Contains answers per class, not per file.
            Assert.Equal(expected, new Res1DGisRepository(Path.Combine(Res1DData.Dir, file)).Contains(id));
        }

        [Theory]
        [InlineData("Pipe")]
        [InlineData("node")]
        [InlineData("")]
        public void BadId_Throws(string id)
        {
            // Class names are matched case-sensitively, so "node" fails just as an unknown or
            // empty name does.
            var ex = Assert.Throws<ArgumentException>(() => new Res1DGisRepository(Res1DData.Network).Get(id));
            Assert.StartsWith("Could not parse Gis id string", ex.Message);
        }
    }

    public class Res1DGroupedGisRepositoryTests
    {
        /// <summary>
        /// The optional suffix is appended to the root folder in the connection string.
        /// </summary>
        private static Res1DGroupedGisRepository Repo(string suffix = "") => new Res1DGroupedGisRepository(Res1DData.Root + suffix);

        [Fact]
        public void Job_ListsAndGetsFeatureClassesPerFile()
        {
            var repo = Repo();
            // Ids are the forward-slash relative path, a semicolon, then a class; only the classes
            // present in each file are listed. Sorting is used because the listing order is not
            // asserted.
            var expected = new[] { "a/x.res1d;Node", "b/y.res1d;Catchment" };
            Assert.Equal(expected, repo.GetIds().OrderBy(s => s));
            Assert.Equal(expected, repo.GetFullNames().OrderBy(s => s));
            // Filtering by group keeps only the files under folder "b".
            Assert.Equal(new[] { "b/y.res1d;Catchment" }, repo.GetFullNames("b"));
            Assert.Equal(new[] { "b" }, repo.GetByGroup("b").Select(c => c.Group));
            Assert.Equal(new[] { "a", "b" }, repo.GetAll().Select(c => c.Group).OrderBy(s => s));

            var node = repo.Get("a/x.res1d;Node", true).Single().Features.Single();
            Assert.Equal("N1", node.AttributeValues["ID"]);
            Assert.Equal(5.0, node.AttributeValues["GroundLevel"]);
            var catchment = repo.Get("b/y.res1d;Catchment", null, false).Single().Features.Single();
            // In y.res1d the catchment geometry is a Point, not a polygon.
            Assert.Equal(4.0, ((Point)catchment.Geometry).Coordinates.Single().Y);

            Assert.True(repo.Contains("b/y.res1d;Catchment"));
            Assert.False(repo.Contains("b/y.res1d;Node"));
            // Contains is false both for a class absent from an existing file and for a file that
            // does not exist.
            Assert.False(repo.Contains("b/none.res1d;Node"));
            Assert.True(repo.ContainsGroup("a"));
            Assert.False(repo.ContainsGroup("c"));

            // Folder and file names with spaces appear verbatim in the id and round-trip through
            // Get and Contains.
            var spaced = new Res1DGroupedGisRepository(Res1DData.SpacedRoot());
            var id = spaced.GetFullNames().Single();
            Assert.Equal("old mill/my net.res1d;Node", id);
            Assert.Equal("N1", spaced.Get(id, true).Single().Features.Single().AttributeValues["ID"]);
            Assert.True(spaced.Contains(id));
        }

        [Fact]
        public void RelativeRoot_ListsAndGets()
        {
            // A root given relative to the current directory yields the same ids.
            var repo = new Res1DGroupedGisRepository(Path.GetRelativePath(Environment.CurrentDirectory, Res1DData.Root));
            Assert.Equal(new[] { "a/x.res1d;Node", "b/y.res1d;Catchment" }, repo.GetFullNames().OrderBy(s => s));
            Assert.Equal("N1", repo.Get("a/x.res1d;Node", true).Single().Features.Single().AttributeValues["ID"]);
        }

        [Fact]
        public void Extension_SelectsFiles()
        {
            // The extension after the semicolon may omit the dot; it selects .res11 files instead
            // of .res1d.
            Assert.Equal(new[] { "z.res11;Catchment" }, Repo(";res11").GetIds());
        }

        [Fact]
        public void OutsideRoot_IsEmptyOrRejected()
        {
            var repo = Repo();
            // A "../" path reaches outside the root, so Get and Contains report absence. A ".."
            // group or an absolute path as a group throws instead, and an id without a class fails
            // to parse.
            Assert.False(repo.Get("../network.res1d;Node").HasValue);
            Assert.False(repo.Contains("../network.res1d;Node"));
            Assert.False(repo.ContainsGroup(".."));
            Assert.Throws<ArgumentException>(() => repo.GetByGroup(".."));
            Assert.Throws<ArgumentException>(() => repo.GetFullNames(Res1DData.Dir));
            Assert.StartsWith("Could not parse Gis id string", Assert.Throws<ArgumentException>(() => repo.Get("a/x.res1d")).Message);
        }
    }
}
