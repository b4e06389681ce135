/*
 * Exercises the dfs2 grid readers through three entry points: a time series repository addressed
 * by id strings of key=value pairs, a time step server that returns one raster per item and time,
 * and a map source that renders a bounding box to a bitmap. Each expected value follows from a
 * cell's value in the grid.dfs2 or utm.dfs2 fixture described below, from the cell's position
 * relative to the origin, or from the palette. Two helpers copy a fixture to a temp folder and
 * then open the copy exclusively, which shows whether a call left a file handle open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.GIS.Maps;
using Xunit;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    // grid.dfs2: LONG/LAT, origin 10E 55N, 3 x 2 cells of 1 degree, delete value -99, steps 00:00 and 01:30.
    // depth step 0: row y=0 [0.5, 1, 2], row y=1 [0.5, 1.5, deleted]; step 1: [10, 11, 12], [13, 14, 15].
    // u/v/dir step 0: cell (0,0) u=1 dir=90 (east), cell (1,0) v=1 (north), else 0.
    public class Dfs2Tests
    {
        /// <summary>
        /// Built from AppContext.BaseDirectory, so the fixture is found beside the test binaries
        /// whatever the current directory is.
        /// </summary>
        private static readonly string File2 = Path.Combine(AppContext.BaseDirectory, "Data", "dfs2", "grid.dfs2");
        private static readonly DateTime T0 = new DateTime(2020, 1, 1), T1 = new DateTime(2020, 1, 1, 1, 30, 0);
        private const string Palette = "0:#0000FF,1:#00FF00,2:#FF0000";
        /// <summary>
        /// ARGB values with full alpha; unchecked is needed because 0xFF... exceeds int.MaxValue.
        /// None (0) is fully transparent, which the map source leaves wherever nothing is drawn.
        /// </summary>
        private const int Blue = unchecked((int)0xFF0000FF), Green = unchecked((int)0xFF00FF00), Red = unchecked((int)0xFFFF0000), None = 0;

        [Fact]
        public void TimeSeriesRepository_GridPointByXY()
        {
            var repo = new Dfs2TimeSeriesRepository(File2);
            // X and Y are zero-based cell indices, so (1,0) is the middle column of the bottom
            // row. Its depth is 1 at 00:00 and 11 at 01:30.
            Assert.Equal("depth", repo.Get("Item=depth;X=1;Y=0").Single().Name);
            var data = repo.GetValues("Item=depth;X=1;Y=0").Single();
            Assert.Equal(new[] { T0, T1 }, data.DateTimes);
            Assert.Equal(new double?[] { 1, 11 }, data.Values);
            Assert.Equal(new[] { T0, T1 }, repo.GetDateTimes("Item=depth;X=1;Y=0").Single());
            // Cell (1,0) is the only cell with v=1 at 00:00; at 01:30 its v is 0.
            Assert.Equal(new double?[] { 1, 0 }, repo.GetValues("Item=v;X=1;Y=0").Single().Values);
        }

        [Fact]
        public void TimeSeriesRepository_LatitudeLongitudeGivesCellFromOrigin()
        {
            // Latitude 56 minus the origin 55, over 1-degree cells, gives row 1, and longitude 10
            // gives column 0. Row y=1 holds 0.5 at 00:00 and 13 at 01:30.
            var data = new Dfs2TimeSeriesRepository(File2).GetValues("Item=depth;Latitude=56;Longitude=10").Single();
            Assert.Equal(new double?[] { 0.5, 13 }, data.Values); // cell (0,1)
        }

        [Theory]
        [InlineData("Item=depth;X=-1;Y=0")]
        [InlineData("Item=depth;X=3;Y=0")]
        [InlineData("Item=nope;X=0;Y=0")]
        public void TimeSeriesRepository_PointOutsideGridOrUnknownItemIsEmpty(string id)
        {
            var repo = new Dfs2TimeSeriesRepository(File2);
            // X=-1 and X=3 lie just outside columns 0..2. Like an unknown item, they give results
            // without HasValue rather than throwing.
            Assert.False(repo.Get(id).HasValue);
            Assert.False(repo.GetValues(id).HasValue);
        }

        [Theory]
        [InlineData("Item=depth;X=1;Y=0")]
        [InlineData("Item=depth;X=-1;Y=0")]
        [InlineData("Item=nope;X=0;Y=0")]
        public void TimeSeriesRepository_CallsReleaseTheFile(string id)
        {
            // Each call gets a fresh copy and a fresh repository, so a handle one call leaves open
            // cannot be blamed on another. The failing ids are included so that the early-return
            // paths are checked too.
            foreach (Action<Dfs2TimeSeriesRepository> call in new Action<Dfs2TimeSeriesRepository>[] { r => r.Get(id), r => r.GetValues(id), r => r.GetDateTimes(id) })
            {
                string file = TempCopy(File2);
                call(new Dfs2TimeSeriesRepository(file));
                AssertReleased(file);
            }
        }

        [Fact]
        public void TimeStepServer_CallsReleaseTheFile()
        {
            // The DateTimes and Items getters count as calls as well; the discard only forces the
            // getter to run.
            foreach (Action<Dfs2TimeStepServer> call in new Action<Dfs2TimeStepServer>[] { s => _ = s.DateTimes, s => _ = s.Items, s => s.Get("depth", T1), s => s.Get("nope", T1) })
            {
                string file = TempCopy(File2);
                call(new Dfs2TimeStepServer(file));
                AssertReleased(file);
            }
        }

        [Fact]
        public void TimeStepServer_DateTimesItemsAndRaster()
        {
            var server = new Dfs2TimeStepServer(File2);
            Assert.Equal(new[] { T0, T1 }, server.DateTimes);
            var items = server.Items.ToList();
            Assert.Equal(new[] { "depth", "u", "v", "dir" }, items.Select(i => i.Id));
            // nx and ny are the column and row counts of the 3 x 2 grid.
            Assert.Equal(3, items[0].Metadata["nx"]);
            Assert.Equal(2, items[0].Metadata["ny"]);
            Assert.Equal("Water Depth", items[0].Metadata["quantity"]);

            // At 01:30 depth runs from 10 to 15, so these are the minimum and maximum.
            var raster = (Raster)server.Get("depth", T1).Single();
            Assert.Equal(new Size(3, 2), raster.Size);
            Assert.Equal(10, raster.MinValue);
            Assert.Equal(15, raster.MaxValue);
            // The far corner is 10 + 3 cells = 13E and 55 + 2 cells = 57N, and GeoCenter is the
            // midpoint (11.5, 56).
            Assert.Equal(13.0, raster.Metadata["x1"]);
            Assert.Equal(57.0, raster.Metadata["y1"]);
            Assert.Equal(new PointF(11.5f, 56f), raster.GeoCenter);
            using var bitmap = raster.ToBitmap();
            // Bitmap row 0 is the northern grid row, so grid row y=0 appears as bitmap row 1. The
            // colour ramp asserted here runs from LightSkyBlue at the minimum to DarkBlue at the
            // maximum.
            Assert.Equal(Color.LightSkyBlue.ToArgb(), bitmap.GetPixel(0, 1).ToArgb()); // cell (0,0) = 10, the minimum
            Assert.Equal(Color.DarkBlue.ToArgb(), bitmap.GetPixel(2, 0).ToArgb());     // cell (2,1) = 15, the maximum
            // At 00:00 only cell (0,0) has a direction, 90; all other cells are 0.
            Assert.Equal(90, ((Raster)server.Get("dir", T0).Single()).MaxValue);
        }

        [Fact]
        public void TimeStepServer_DeleteValueBecomesZero()
        {
            var raster = (Raster)new Dfs2TimeStepServer(File2).Get("depth", T0).Single();
            // The deleted cell (2,1) reads as 0 instead of -99, so the minimum drops from 0.5 to
            // 0. After the row flip that cell is pixel (2,0), and it takes the minimum colour.
            Assert.Equal(0, raster.MinValue);
            Assert.Equal(2, raster.MaxValue);
            using var bitmap = raster.ToBitmap();
            Assert.Equal(Color.LightSkyBlue.ToArgb(), bitmap.GetPixel(2, 0).ToArgb());
        }

        [Fact]
        public void TimeStepServer_UniformStepIsDrawnInOneColour()
        {
            using var bitmap = ((Raster)new Dfs2TimeStepServer(File2).Get("u", T1).Single()).ToBitmap(); // all 0
            // i % 3 and i / 3 walk all six pixels. u is 0 everywhere at 01:30, so the minimum
            // equals the maximum and every pixel must share one colour.
            Assert.Single(Enumerable.Range(0, 6).Select(i => bitmap.GetPixel(i % 3, i / 3).ToArgb()).Distinct());
        }

        // utm.dfs2: UTM-32, origin 9E 56N, 3 x 2 cells of 500 m: the far corner is 1500 m east, 1000 m north.
        [Fact]
        public void TimeStepServer_ProjectedGridCornersAreGeographic()
        {
            var raster = (Raster)new Dfs2TimeStepServer(Path.Combine(AppContext.BaseDirectory, "Data", "dfs2", "utm.dfs2")).Get("depth", T0).Single();
            Assert.Equal(9.0, raster.Metadata["x0"]);
            // At about 56N, 1500 m east is about 0.024 degrees of longitude and 1000 m north is
            // about 0.009 degrees of latitude. These converted values are compared to three
            // decimals.
            Assert.Equal(9.024, (double)raster.Metadata["x1"], 3);
            Assert.Equal(56.009, (double)raster.Metadata["y1"], 3);
            Assert.Equal(9.012, raster.GeoCenter.X, 3);
            Assert.Equal(56.0045, raster.GeoCenter.Y, 3);
        }

        [Theory]
        [InlineData("depth", "2020-01-01T01:00:00")]
        [InlineData("nope", "2020-01-01T00:00:00")]
        public void TimeStepServer_TimeNotInFileOrUnknownItemIsEmpty(string item, string time)
        {
            // The file only has steps at 00:00 and 01:30, so 01:00 gives no raster; the server
            // does not fall back to a neighbouring step.
            Assert.False(new Dfs2TimeStepServer(File2).Get(item, DateTime.Parse(time)).HasValue);
        }

        // 300 x 200 pixels over 10..13E, 55..57N: cell (x, y) is centred near pixel (50 + 100x, 150 - 100y).
        [Theory]
        [InlineData("2020-01-01T00:00:00", Blue, Green, Red, Blue, Green, None)]
        [InlineData("2020-01-01T01:30:00", Red, Red, Red, Red, Red, Red)]
        public void MapSource_LayerInfoAndMapColoursCellsByPalette(string time, int c00, int c10, int c20, int c01, int c11, int c21)
        {
            var source = new Dfs2MapSource(File2, new Parameters());
            var info = source.GetLayerInfo();
            // The layer reports the file's projection string and the grid extent, 10..13E by
            // 55..57N.
            Assert.Equal("LONG/LAT", info.Wkt);
            Assert.Equal(10, info.BoundingBox.Xmin);
            Assert.Equal(55, info.BoundingBox.Ymin);
            Assert.Equal(13, info.BoundingBox.Xmax);
            Assert.Equal(57, info.BoundingBox.Ymax);

            // Item numbers are 1-based positions in the item list (1 depth, 2 u, 3 v, 4 dir). Each
            // cell takes the colour of the highest palette threshold not above its value. At
            // 00:00, 0.5 is blue, 1 and 1.5 are green, 2 is red, and the deleted cell (2,1) stays
            // transparent rather than being read as 0. At 01:30 every value is at least 10, so
            // every cell is red.
            using var map = source.GetMap(MapStyle.Parse(Palette), "EPSG:4326", new BoundingBox(10, 55, 13, 57), 300, 200,
                Parameters.Parse("item=1;timestamp=" + time));
            Assert.Equal(new[] { c00, c10, c20, c01, c11, c21 },
                new[] { (50, 150), (150, 150), (250, 150), (50, 50), (150, 50), (250, 50) }.Select(p => map.GetPixel(p.Item1, p.Item2).ToArgb()));
        }

        [Fact]
        public void MapSource_BoxOutsideDataGivesBlankImage()
        {
            using var map = new Dfs2MapSource(File2, new Parameters()).GetMap(MapStyle.Parse(Palette), "EPSG:4326",
                new BoundingBox(0, 0, 1, 1), 20, 20, Parameters.Parse("item=1"));
            // i % 20 and i / 20 cover all 400 pixels. The box 0..1 does not overlap the grid at
            // all.
            Assert.All(Enumerable.Range(0, 400), i => Assert.Equal(None, map.GetPixel(i % 20, i / 20).ToArgb()));
        }

        [Fact]
        public void MapSource_BoxOnTheLastColumnIsDrawn()
        {
            using var map = new Dfs2MapSource(File2, new Parameters()).GetMap(MapStyle.Parse(Palette), "EPSG:4326",
                new BoundingBox(12.2, 55, 13, 57), 20, 20, Parameters.Parse("item=1;timestamp=2020-01-01T00:00:00"));
            // 20 pixels across 12.2..13 put pixel 10 at 12.6E, in column 2 (12..13E). Pixel row 15
            // of 20, counted down from 57N, is 55.5N, in row 0. The box's east edge is the grid's
            // own east edge.
            Assert.Equal(Red, map.GetPixel(10, 15).ToArgb()); // cell (2,0) = 2
        }

        // Cell (0,0) flows east, so its arrow runs right of the centre (50, 150); cell (1,0) flows north only with u/v.
        [Theory]
        [InlineData("u_item=2;v_item=3", true)]
        [InlineData("speed_item=2;direction_item=4", false)]
        public void MapSource_VectorsPointWithTheFlow(string items, bool northArrow)
        {
            using var map = new Dfs2MapSource(File2, new Parameters()).GetMap(MapStyle.Parse(Palette), "EPSG:4326",
                new BoundingBox(10, 55, 13, 57), 300, 200, Parameters.Parse("vector_mode=only;vector_color=FF00FF;timestamp=2020-01-01T00:00:00;" + items));
            // (90,150) is 40 pixels right of cell (0,0)'s centre and (10,150) is 40 pixels left of
            // it, so only an eastward arrow touches the first.
            Assert.True(Magenta(map, 90, 150));
            Assert.False(Magenta(map, 10, 150));
            // With speed taken from item 2 (u), cell (1,0) has speed 0 and draws no arrow. With
            // u/v its v=1 draws an arrow up to (150,110).
            Assert.Equal(northArrow, Magenta(map, 150, 110));
            // (20,120) lies inside cell (0,0) but away from its arrow.
            Assert.Equal(None, map.GetPixel(20, 120).ToArgb()); // vector only: no fill
        }

        // The cache holds five item/time entries: with depth at 01:30 the oldest of five, loading u and v evicts none it needs.
        [Fact]
        public void MapSource_CachedItemIsKeptWhenVectorItemsAreLoaded()
        {
            var source = new Dfs2MapSource(File2, new Parameters());
            Bitmap Map(string p) => source.GetMap(MapStyle.Parse(Palette), "EPSG:4326", new BoundingBox(10, 55, 13, 57), 300, 200, Parameters.Parse(p));
            // This fills the cache with depth at 01:30, then items 1 to 4 at 00:00. The next line
            // appends the 00:00 timestamp where one is missing and disposes each bitmap.
            foreach (string p in new[] { "item=1;timestamp=2020-01-01T01:30:00", "item=1", "item=2", "item=3", "item=4" })
                Map(p + (p.Contains("timestamp") ? "" : ";timestamp=2020-01-01T00:00:00")).Dispose();
            using var map = Map("item=1;timestamp=2020-01-01T01:30:00;vector_mode=both;u_item=2;v_item=3");
            // Cell (0,0) has depth 10 at 01:30 (red) but 0.5 at 00:00 (blue), so the colour shows
            // which step's depth was drawn.
            Assert.Equal(Red, map.GetPixel(20, 180).ToArgb()); // cell (0,0) = 10
        }

        internal static string TempCopy(string path)
        {
            // A new temp subdirectory per copy keeps the file name and stops an exclusive open
            // from clashing with the shared fixture or with other copies.
            string copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetFileName(path));
            File.Copy(path, copy);
            return copy;
        }

        // Throws IOException while any handle on the file is still open.
        internal static void AssertReleased(string path)
        {
            // Disposed at once so that the check itself leaves no lock behind.
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
        }

        // The arrow is one pixel wide; its row/column depends on how the centre rounds, so look one pixel either side.
        private static bool Magenta(Bitmap map, int x, int y)
        {
            // Range(-1, 3) yields -1, 0 and 1, so the row and the column through the point are
            // checked, but not the diagonals.
            return Enumerable.Range(-1, 3).Any(d => map.GetPixel(x + d, y).ToArgb() == unchecked((int)0xFFFF00FF)
                                                 || map.GetPixel(x, y + d).ToArgb() == unchecked((int)0xFFFF00FF));
        }
    }
}
