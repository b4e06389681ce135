/*
 * Exercises two time-step views of one sample file: Res1DTimeStepServer groups values by item,
 * with ids type;quantity;item;unit, and returns for one time a map from Location to value, while
 * Res1DNetElementTimeStepServer groups them by element, with ids type;element[;chainage], and
 * returns a map keyed by quantity. Both expose the file's times through DateTimes and
 * ContainsDateTime and accept the -derived option. An unknown element, time or grid point yields
 * an empty result, while an unsupported element type or too-short id throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Location = LANNOLOR.Services.Provider.MIKE.Res1DTimeStepData.Location;

namespace LANNOLOR.Services.Provider.MIKE.Tests
{
    public class Res1DTimeStepServerTests
    {
        /// <summary>
        /// Get yields a single result per item and time; LocationData holds one entry per element,
        /// and per grid point for reaches.
        /// </summary>
        private static Dictionary<Location, double> Get(Res1DTimeStepServer server, string id, DateTime time) => server.Get(id, time).Single().Data.LocationData;

        [Fact]
        public void Job_TimesItemsAndValuesPerElementType()
        {
            // Item ids put the element type first, and the file's global item is not among them.
            var server = new Res1DTimeStepServer(Res1DData.Network);
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T1, Res1DData.T2 }, server.DateTimes);
            Assert.Equal(new[]
            {
                "Node;WaterLevel;eumIWaterLevel;eumUmeter", "Link;WaterLevel;eumIWaterLevel;eumUmeter", "Link;Discharge;eumIDischarge;eumUm3PerSec",
                "Weir;Discharge;eumIDischarge;eumUm3PerSec", "Catchment;RunOff;eumIDischarge;eumUm3PerSec",
            }, server.ItemIds);
            Assert.True(server.ContainsDateTime(Res1DData.T1));
            // Times must match exactly; one second off a stored step counts as absent.
            Assert.False(server.ContainsDateTime(Res1DData.T1.AddSeconds(1)));

            var nodes = Get(server, "Node;WaterLevel;eumIWaterLevel;eumUmeter", Res1DData.T2);
            Assert.Equal(new[] { 7.9, 7.4 }, new[] { "MH1", "B1" }.Select(id => Math.Round(nodes[new Location(id, Res1DNetElementType.Node)], 5)));
            var link = Get(server, "Link;WaterLevel;eumIWaterLevel;eumUmeter", Res1DData.T1);
            // Link values are keyed by reach id, type and chainage, so P1 at 0 and at 100 are
            // separate entries.
            Assert.Equal(new[] { 8.2, 7.6 }, new[] { 0.0, 100.0 }.Select(c => Math.Round(link[new Location("P1", Res1DNetElementType.Link, c)], 5)));
            Assert.Equal(0.2, Get(server, "Weir;Discharge;eumIDischarge;eumUm3PerSec", Res1DData.T1)[new Location("W1", Res1DNetElementType.Weir, 5)], 5);
            Assert.Equal(0.05, Get(server, "Catchment;RunOff;eumIDischarge;eumUm3PerSec", Res1DData.T1)[new Location("C1", Res1DNetElementType.Catchment)], 5);

            // Link water level statistics cover both chainages and all steps: the maximum 8.2 is
            // P1 at 0 at T1 and the minimum 7.0 is P1 at 100 at T0.
            var stat = server.ResultDataStatistics["Link;WaterLevel;eumIWaterLevel;eumUmeter"];
            Assert.Equal(8.2, stat.Max, 5);
            Assert.Equal(7.0, stat.Min, 5);
        }

        [Fact]
        public void Get_EmptyOrRejected()
        {
            var server = new Res1DTimeStepServer(Res1DData.Network);
            Assert.False(server.Get("Node;WaterLevel;eumIWaterLevel;eumUmeter", Res1DData.T1.AddMinutes(1)).HasValue); // time not in file
            Assert.False(server.Get("Pump;Discharge;eumIDischarge;eumUm3PerSec", Res1DData.T1).HasValue);              // no such reaches
            Assert.False(server.Get("Node;Discharge;eumIDischarge;eumUm3PerSec", Res1DData.T1).HasValue);              // no node has it
            // A global item has no per-location values and a two-field id lacks item and unit;
            // both throw instead of returning empty.
            Assert.Throws<ArgumentException>(() => server.Get("Global;TotalRunoff;eumIDischarge;eumUm3PerSec", Res1DData.T1));
            Assert.Throws<ArgumentException>(() => server.Get("Node;WaterLevel", Res1DData.T1));
        }

        [Fact]
        public void Derived_DepthAtNodes()
        {
            var server = new Res1DTimeStepServer(Res1DData.Network + ";-derived:Depth");
            Assert.Contains("Node;Depth;eumIWaterDepth;eumUmeter", server.ItemIds);
            // Depth at T1 is level minus bottom: MH1 8.2 - 7 = 1.2 and B1 7.6 - 6.5 = 1.1.
            var depth = Get(server, "Node;Depth;eumIWaterDepth;eumUmeter", Res1DData.T1);
            Assert.Equal(1.2, depth[new Location("MH1", Res1DNetElementType.Node)], 5);
            Assert.Equal(1.1, depth[new Location("B1", Res1DNetElementType.Node)], 5);
        }
    }

    public class Res1DNetElementTimeStepServerTests
    {
        /// <summary>
        /// Rounding to 5 decimals lets whole dictionaries be compared for equality despite
        /// floating-point error.
        /// </summary>
        private static Dictionary<string, double> Get(Res1DNetElementTimeStepServer server, string id, DateTime time) =>
            server.Get(id, time).Single().Data.ToDictionary(kv => kv.Key.Id, kv => Math.Round(kv.Value, 5));

        [Fact]
        public void Job_TimesItemsAndValuesPerElement()
        {
            var server = new Res1DNetElementTimeStepServer(Res1DData.Network);
            Assert.Equal(new[] { Res1DData.T0, Res1DData.T1, Res1DData.T2 }, server.DateTimes);
            // Every element and grid point is listed, including OUT, which has no items, and P1 at
            // 50, which carries only discharge.
            Assert.Equal(new[] { "Node;MH1", "Node;B1", "Node;OUT", "Link;P1;0", "Link;P1;50", "Link;P1;100", "Weir;W1;5", "Catchment;C1" }, server.ItemIds);
            Assert.True(server.ContainsDateTime(Res1DData.T2));
            Assert.False(server.ContainsDateTime(Res1DData.T2.AddMinutes(10)));

            Assert.Equal(new Dictionary<string, double> { ["WaterLevel"] = 8.2 }, Get(server, "Node;MH1", Res1DData.T1));
            Assert.Equal(new Dictionary<string, double> { ["WaterLevel"] = 7.4 }, Get(server, "Link;P1;100", Res1DData.T2));
            Assert.Equal(new Dictionary<string, double> { ["Discharge"] = 0.3 }, Get(server, "Link;P1;50", Res1DData.T2));
            Assert.Equal(new Dictionary<string, double> { ["Discharge"] = 0.2 }, Get(server, "Weir;W1;5", Res1DData.T1));
            Assert.Equal(new Dictionary<string, double> { ["RunOff"] = 0.02 }, Get(server, "Catchment;C1", Res1DData.T2));
            // without a chainage: the first element of each item
            Assert.Equal(new Dictionary<string, double> { ["WaterLevel"] = 8.2, ["Discharge"] = -0.4 }, Get(server, "Link;P1", Res1DData.T1));
            // A trailing empty chainage behaves like no chainage, giving the weir's single grid
            // point.
            Assert.Equal(new Dictionary<string, double> { ["Discharge"] = 0.2 }, Get(server, "Weir;W1;", Res1DData.T1));
        }

        [Fact]
        public void Get_EmptyOrRejected()
        {
            var server = new Res1DNetElementTimeStepServer(Res1DData.Network);
            Assert.False(server.Get("Node;OUT", Res1DData.T1).HasValue);                     // no items
            Assert.False(server.Get("Node;NOPE", Res1DData.T1).HasValue);
            Assert.False(server.Get("Link;P1;70", Res1DData.T1).HasValue);                   // no grid point there
            Assert.False(server.Get("Node;MH1", Res1DData.T1.AddMinutes(5)).HasValue);       // time not in file
            Assert.Throws<ArgumentException>(() => server.Get("Global;TotalRunoff", Res1DData.T1));
        }

        [Fact]
        public void Derived_FloodAndFillingOnPipe()
        {
            var server = new Res1DNetElementTimeStepServer(Res1DData.Network + ";-derived:Flood,Filling");
            // At P1 chainage 0 and T1: Flood 8.2 - 10 = -1.8 and Filling 1.2 / 0.5 = 2.4; node B1
            // gets Flood 7.6 - 9 = -1.4 but no Filling, which applies to the pipe only.
            Assert.Equal(new Dictionary<string, double> { ["WaterLevel"] = 8.2, ["Flood"] = -1.8, ["Filling"] = 2.4 }, Get(server, "Link;P1;0", Res1DData.T1));
            Assert.Equal(new Dictionary<string, double> { ["WaterLevel"] = 7.6, ["Flood"] = -1.4 }, Get(server, "Node;B1", Res1DData.T1));
        }
    }
}
