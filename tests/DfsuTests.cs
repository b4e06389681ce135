/*
 * Exercises the dfsu mesh readers: a time series repository that finds an element by id, by UTM
 * metres or by latitude and longitude, and a map source that paints elements with a palette.
 * Element ids are zero-based indices into each step's value list in mesh.dfsu, as described below.
 * File release is checked with the helpers from the dfs2 tests.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.GIS.Maps;
using Xunit;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    // mesh.dfsu: UTM-32, nodes on a 1 km grid from (500000, 6200000); element 0 the quad of the lower left square,
    // 1 the lower right and 2 the upper left triangle of the lower right square, 3 a triangle above element 0;
    // no element in the upper right square. level 12:00 [0.5, 1.5, 2.5, deleted (-99)], 13:00 [1.25, 0.25, 3, 4].
    public class DfsuTests
    {
        private static readonly string FileU = Path.Combine(AppContext.BaseDirectory, "Data", "dfsu", "mesh.dfsu");
        private static readonly DateTime T0 = new DateTime(2021, 6, 1, 12, 0, 0), T1 = new DateTime(2021, 6, 1, 13, 0, 0);
        // The mesh extent in lon/lat (UTM-32 easting 500000 is the 9E meridian).
        private static readonly BoundingBox Extent = new BoundingBox(9, 55.94537084119402, 9.032030083229195, 55.96334398401811);
        /// <summary>
        /// Opaque ARGB colours; None (0) is transparent, where no element is drawn.
        /// </summary>
        private const int Blue = unchecked((int)0xFF0000FF), Green = unchecked((int)0xFF00FF00), Red = unchecked((int)0xFFFF0000), None = 0;

        [Fact]
        public void TimeSeriesRepository_ElementById()
        {
            var repo = new DfsuTimeSeriesRepository(FileU);
            // ElementId=1 is the second value in each step: 1.5 at 12:00 and 0.25 at 13:00.
            Assert.Equal("level", repo.Get("Item=level;ElementId=1").Single().Name);
            var data = repo.GetValues("Item=level;ElementId=1").Single();
            Assert.Equal(new[] { T0, T1 }, data.DateTimes);
            Assert.Equal(new double?[] { 1.5, 0.25 }, data.Values);
            Assert.Equal(new[] { T0, T1 }, repo.GetDateTimes("Item=level;ElementId=1").Single());
        }

        [Theory]
        [InlineData("Item=level;X=501333;Y=6200667", 2.5, 3)]          // element 2, in UTM metres
        [InlineData("Item=level;Latitude=55.95;Longitude=9.008", 0.5, 1.25)] // element 0, about (500500, 6200500)
        public void TimeSeriesRepository_PointFindsItsElement(string id, double v0, double v1)
        {
            // X/Y are UTM metres in the file's projection. (501333, 6200667) lies in the lower
            // right square above its diagonal, which is element 2 (2.5, then 3). The
            // latitude/longitude case lands in element 0 (0.5, then 1.25).
            var repo = new DfsuTimeSeriesRepository(FileU);
            Assert.True(repo.Get(id).HasValue);
            Assert.Equal(new double?[] { v0, v1 }, repo.GetValues(id).Single().Values);
        }

        [Theory]
        [InlineData("Item=level;X=501800;Y=6201800")] // inside the mesh extent, in no element
        [InlineData("Item=nope;ElementId=0")]
        public void TimeSeriesRepository_PointOutsideMeshOrUnknownItemIsEmpty(string id)
        {
            // (501800, 6201800) lies in the upper right square: inside the mesh extent but in no
            // element. Like an unknown item, it gives an empty result rather than an exception.
            var repo = new DfsuTimeSeriesRepository(FileU);
            Assert.False(repo.Get(id).HasValue);
            Assert.False(repo.GetValues(id).HasValue);
        }

        [Theory]
        [InlineData("Item=level;ElementId=1")]
        [InlineData("Item=level;X=501800;Y=6201800")]
        [InlineData("Item=nope;ElementId=0")]
        public void TimeSeriesRepository_CallsReleaseTheFile(string id)
        {
            // The same release check as for dfs2, including a point that hits no element.
            foreach (Action<DfsuTimeSeriesRepository> call in new Action<DfsuTimeSeriesRepository>[] { r => r.Get(id), r => r.GetValues(id), r => r.GetDateTimes(id) })
            {
                string file = Dfs2Tests.TempCopy(FileU);
                call(new DfsuTimeSeriesRepository(file));
                Dfs2Tests.AssertReleased(file);
            }
        }

        [Theory]
        [InlineData("Item=level", "Either X and Y or Latitude and Longitude or ElementId must be provided")]
        [InlineData("Item=level;ElementId=1;X=0;Y=0", "Specify either ElementId or coordinates. Not both.")]
        [InlineData("Item=level;Z=1", "Unknown part of id Z")]
        public void TimeSeriesRepository_BadIdThrows(string id, string message)
        {
            // The message starts by quoting the whole id and ends with the specific reason. The
            // three cases are no location, both kinds of location, and an unrecognised key.
            var e = Assert.Throws<ArgumentException>(() => new DfsuTimeSeriesRepository(FileU).GetValues(id));
            Assert.Contains("Could not parse time series id string '" + id + "'", e.Message);
            Assert.EndsWith(message, e.Message);
        }

        // 200 x 200 pixels over the extent: element 0 near (50, 150), 1 near (167, 167), 2 near (133, 133), 3 near (67, 67).
        [Theory]
        [InlineData("2021-06-01T12:00:00", Blue, Green, Red, None)]
        [InlineData("2021-06-01T13:30:00", Green, Blue, Red, Red)] // between steps: the earlier step
        [InlineData("2030-01-01T00:00:00", Blue, Green, Red, None)] // after the last step: the first step
        public void MapSource_LayerInfoAndMapColoursElementsByPalette(string time, int e0, int e1, int e2, int e3)
        {
            var source = new DfsuMapSource(FileU, new Parameters());
            var info = source.GetLayerInfo();
            // The projection name comes from the file, but the bounding box is in
            // longitude/latitude, here rounded to four decimals.
            Assert.Equal("UTM-32", info.Wkt);
            Assert.Equal(new[] { 9, 55.9454, 9.0320, 55.9633 },
                new[] { info.BoundingBox.Xmin, info.BoundingBox.Ymin, info.BoundingBox.Xmax, info.BoundingBox.Ymax }.Select(v => Math.Round(v, 4)));

            // 200 pixels across about 2 km is roughly 100 pixels per km. At 12:00, 0.5 is blue,
            // 1.5 green, 2.5 red, and the deleted element is transparent. At 13:00, 1.25 is green,
            // 0.25 blue, and 3 and 4 are red. Pixel (170,30) falls in the upper right square,
            // which has no element.
            using var map = source.GetMap(MapStyle.Parse("0:#0000FF,1:#00FF00,2:#FF0000"), "EPSG:4326", Extent, 200, 200,
                Parameters.Parse("item=1;timestamp=" + time));
            Assert.Equal(new[] { e0, e1, e2, e3, None },
                new[] { (50, 150), (167, 167), (133, 133), (67, 67), (170, 30) }.Select(p => map.GetPixel(p.Item1, p.Item2).ToArgb()));
        }

        [Fact]
        public void MapSource_BoxOutsideDataGivesBlankImage()
        {
            // The box 10..11E by 55..56N lies entirely east of the mesh at about 9.0..9.03E.
            using var map = new DfsuMapSource(FileU, new Parameters()).GetMap(MapStyle.Parse("0:#0000FF"), "EPSG:4326",
                new BoundingBox(10, 55, 11, 56), 20, 20, Parameters.Parse("item=1"));
            Assert.All(Enumerable.Range(0, 400), i => Assert.Equal(None, map.GetPixel(i % 20, i / 20).ToArgb()));
        }
    }
}
