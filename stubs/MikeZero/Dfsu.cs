// Stand-in for the maker's DFS file library: dfsu mesh files (a JSON dfs layout with x, y and elementTable).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANNOLOR.Generic.MikeZero.DFS.dfsu
{
    public class DfsuFile
    {
        private readonly DfsFile _dfs;

        private DfsuFile(DfsFile dfs)
        {
            if (dfs.Json.X == null || dfs.Json.Y == null || dfs.Json.ElementTable == null)
                throw new InvalidDataException("A dfsu file needs x, y and elementTable.");
            _dfs = dfs;
            ItemInfo = dfs.ItemInfo.Cast<IDfsSimpleDynamicItemInfo>().ToList();
        }

        public static DfsuFile Open(string fileName) => new DfsuFile(DfsFile.Open(fileName, false));

        public IList<IDfsSimpleDynamicItemInfo> ItemInfo { get; }
        public IDfsProjection Projection => _dfs.FileInfo.Projection;
        public float DeleteValueFloat => _dfs.FileInfo.DeleteValueFloat;
        public DateTime StartDateTime => _dfs.Axis.StartDate;
        public int NumberOfTimeSteps => _dfs.Axis.NumberOfTimeSteps;

        // On a non-equidistant axis: the mean spacing of the stored times.
        public double TimeStepInSeconds
        {
            get
            {
                var a = _dfs.Axis;
                var n = a.NumberOfTimeSteps;
                return a.IsEquidistant ? a.Step * a.Factor : n > 1 ? (a.Times[n - 1] - a.Times[0]) / (n - 1) * a.Factor : 0;
            }
        }

        public DateTime[] GetDateTimes() => _dfs.Axis.GetDateTimes();

        // One value per 0-based element.
        public IDfsItemData ReadItemTimeStep(int itemNumber, int timestepIndex) => _dfs.ReadItemTimeStep(itemNumber, timestepIndex);

        public void Close() => _dfs.Close();

        // Node numbers are 1-based indices into X and Y.
        public int[][] ElementTable => _dfs.Json.ElementTable;
        public int NumberOfElements => ElementTable.Length;
        public int NumberOfNodes => X.Length;
        public double[] X => _dfs.Json.X;
        public double[] Y => _dfs.Json.Y;
    }
}
