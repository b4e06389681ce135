// Stand-in for the maker's 1D result library (generic part): quantities, time value types, file paths.
using System.Collections.Generic;
using LANNOLOR.Generic.MikeZero;

namespace LANNOLOR.Mike1D.Generic
{
    public enum TimeValueType
    {
        Instantaneous,
        Accumulated,
        StepAccumulated,
        MeanStepBackward,
        MeanStepForward,
    }

    public interface IQuantity
    {
        string Id { get; }
        string Description { get; }
        eumQuantity EumQuantity { get; }
        TimeValueType TimeValueType { get; }
    }

    /// <summary>
    /// A result quantity. Two quantities are equal when Id and EUM item agree; the description and
    /// the unit are ignored, so a quantity rebuilt from an id string equals the one in the file.
    /// </summary>
    public class Quantity : IQuantity
    {
        public Quantity(string id, string description, eumItem item, eumUnit unit)
        {
            Id = id;
            Description = description;
            EumQuantity = new eumQuantity(item, unit);
        }

        /// <summary>The string is the quantity Id (as in the connection filter Q(id,item)); the unit is undefined.</summary>
        public Quantity(eumItem item, string id) : this(id, id, item, eumUnit.eumUUnitUndefined) { }

        public static Quantity Create(PredefinedQuantity predefined)
        {
            return PredefinedQuantityData.Table[predefined];
        }

        public string Id { get; }
        public string Description { get; }
        public eumQuantity EumQuantity { get; }
        public TimeValueType TimeValueType { get; internal set; } = TimeValueType.Instantaneous;

        public override bool Equals(object obj)
        {
            return obj is IQuantity q && q.Id == Id && q.EumQuantity.Item == EumQuantity.Item;
        }

        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id;
        }
    }

    public enum PredefinedQuantity
    {
        WaterLevel,
        Discharge,
    }

    public static class PredefinedQuantityData
    {
        public static readonly Dictionary<PredefinedQuantity, Quantity> Table = new Dictionary<PredefinedQuantity, Quantity>
        {
            { PredefinedQuantity.WaterLevel, new Quantity("WaterLevel", "Water level", eumItem.eumIWaterLevel, eumUnit.eumUmeter) },
            { PredefinedQuantity.Discharge, new Quantity("Discharge", "Discharge", eumItem.eumIDischarge, eumUnit.eumUm3PerSec) },
        };
    }

    /// <summary>Collects nothing: load errors are thrown as exceptions.</summary>
    public class Diagnostics
    {
        public Diagnostics(string name)
        {
        }
    }

    /// <summary>
    /// A file path kept as directory plus file name. Setting Path splits it; setting FileName replaces
    /// only the name (a rooted name wins over the directory).
    /// </summary>
    public class FilePath
    {
        private string _directory = "";

        public string Path
        {
            get { return System.IO.Path.Combine(_directory, FileName); }
            set
            {
                _directory = System.IO.Path.GetDirectoryName(value) ?? "";
                FileName = System.IO.Path.GetFileName(value);
            }
        }

        public string FileName { get; set; } = "";

        public string FullFilePath => System.IO.Path.GetFullPath(Path);
    }

    /// <summary>Where result data is read from and saved to. BridgeName (file extension without dot) is kept
    /// but every bridge reads and writes the same JSON layout.</summary>
    public class Connection
    {
        public FilePath FilePath { get; } = new FilePath();
        public string BridgeName { get; set; }
    }
}
