// Stand-in for the maker's DFS file library: dfs2 grid files (a JSON dfs layout with a spatialAxis).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANNOLOR.Generic.MikeZero.DFS.dfs123
{
    public class Dfs123File
    {
        internal readonly DfsFile Dfs;

        internal Dfs123File(DfsFile dfs)
        {
            Dfs = dfs;
            ItemInfo = dfs.ItemInfo.Cast<IDfsSimpleDynamicItemInfo>().ToList();
            SpatialAxis = dfs.Json.SpatialAxis ?? throw new InvalidDataException("The file has no spatialAxis.");
        }

        public IDfsFileInfo FileInfo => Dfs.FileInfo;
        public IList<IDfsSimpleDynamicItemInfo> ItemInfo { get; }
        public IDfsSpatialAxis SpatialAxis { get; }

        // Item data implement IDfsItemData2D<float> for Float items, laid out x fastest.
        public IDfsItemData ReadItemTimeStep(int itemNumber, int timestepIndex) => Dfs.ReadItemTimeStep(itemNumber, timestepIndex);

        public void Close() => Dfs.Close();
    }

    public class Dfs2File : Dfs123File
    {
        internal Dfs2File(DfsFile dfs) : base(dfs) { }
    }

    public static class Dfs2Util
    {
        // Values of the 0-based cell (x, y) as [time step, item index]; null for a cell outside the grid.
        public static float[,] ReadFloatTimeSeriesByPoint(Dfs2File file, int x, int y)
        {
            var axis = (IDfsAxisEqD2)file.SpatialAxis;
            if (x < 0 || y < 0 || x >= axis.XCount || y >= axis.YCount)
                return null;
            var steps = file.FileInfo.TimeAxis.NumberOfTimeSteps;
            var items = file.ItemInfo.Count;
            var res = new float[steps, items];
            for (var t = 0; t < steps; t++)
                for (var i = 0; i < items; i++)
                    res[t, i] = Convert.ToSingle(file.Dfs.Steps[t][i].GetValue(x + y * axis.XCount));
            return res;
        }
    }
}
