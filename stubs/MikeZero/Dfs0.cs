// Stand-in for the maker's DFS file library: the dfs0 helper that writes a table of values step by step.
using System;

namespace LANNOLOR.Generic.MikeZero.DFS.dfs0
{
    public static class Dfs0Util
    {
        // data[step, item]; the times are kept only by non-equidistant axes.
        public static void WriteDfs0DataDouble(IDfsFile file, double[] times, double[,] data)
        {
            if (data.GetLength(0) != times.Length || data.GetLength(1) != file.ItemInfo.Count)
                throw new ArgumentException("data needs one row per time and one column per item.", nameof(data));
            for (var i = 0; i < times.Length; i++)
                for (var j = 0; j < data.GetLength(1); j++)
                    file.WriteItemTimeStepNext(times[i], new[] { data[i, j] });
        }
    }
}
