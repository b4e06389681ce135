// Stand-in for the maker's 1D result library (network part): nodes, reaches, grid points, catchments,
// data items and their time data.
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;

namespace LANNOLOR.Mike1D.ResultDataAccess
{
    /// <summary>Node/NodeItem and Reach/ReachItem are the same groups.</summary>
    public enum ItemTypeGroup
    {
        Global = 0,
        Node = 1,
        NodeItem = 1,
        Reach = 2,
        ReachItem = 2,
        Catchment = 3,
    }

    #region Time data and data items

    public interface ITimeData
    {
        int NumberOfElements { get; }
        int NumberOfTimeSteps { get; }
        void Add(float[] oneStep);
        float GetValue(int step, int element);
        void SetValue(int step, int element, float value);
    }

    /// <summary>Time data holding one float[] per time step.</summary>
    public class TimeDataVectorTS : ITimeData
    {
        private readonly List<float[]> _steps = new List<float[]>();
        private readonly int _elements;

        public TimeDataVectorTS(int numberOfElements)
        {
            _elements = numberOfElements;
        }

        /// <summary>Starts with numberOfTimeSteps steps of zeros.</summary>
        public TimeDataVectorTS(int numberOfElements, int numberOfTimeSteps) : this(numberOfElements)
        {
            for (var i = 0; i < numberOfTimeSteps; i++) Add();
        }

        /// <summary>The length of the stored steps, or the declared count while there are none.</summary>
        public int NumberOfElements => _steps.Count > 0 ? _steps[0].Length : _elements;
        public int NumberOfTimeSteps => _steps.Count;

        /// <summary>Appends a step of zeros.</summary>
        public void Add() => _steps.Add(new float[NumberOfElements]);
        public void Add(float[] oneStep) => _steps.Add(oneStep);
        public float GetValue(int step, int element) => _steps[step][element];
        public void SetValue(int step, int element, float value) => _steps[step][element] = value;
    }

    /// <summary>Time data of a single element.</summary>
    public class TimeDataValue : TimeDataVectorTS
    {
        public TimeDataValue(int capacity) : base(1) { }

        public void Add(float value) => Add(new[] { value });
    }

    public interface IDataItem
    {
        IQuantity Quantity { get; }
        ItemTypeGroup ItemTypeGroup { get; }
        int NumberWithinGroup { get; }
        int[] IndexList { get; }
        ITimeData TimeData { get; }
        int NumberOfTimeSteps { get; }
        int NumberOfElements { get; }
        float GetValue(int step, int element);
    }

    public class DataItem : IDataItem
    {
        /// <summary>A vector item (true) starts with an empty TimeDataVectorTS; a scalar item (false) gets its TimeData later.</summary>
        public DataItem(bool vector)
        {
            if (vector) TimeData = new TimeDataVectorTS(0);
        }

        public IQuantity Quantity { get; set; }
        public ItemTypeGroup ItemTypeGroup { get; set; }
        public int NumberWithinGroup { get; set; }
        /// <summary>For reach items: element e lies at GridPoints[IndexList[e]].</summary>
        public int[] IndexList { get; set; }
        public ITimeData TimeData { get; set; }
        public int NumberOfTimeSteps => TimeData?.NumberOfTimeSteps ?? 0;

        public int NumberOfElements
        {
            get
            {
                var n = TimeData?.NumberOfElements ?? 0;
                return n > 0 || IndexList == null ? n : IndexList.Length;
            }
        }

        public float GetValue(int step, int element) => TimeData.GetValue(step, element);
    }

    public interface IDataItems : IList<IDataItem> { }

    public class Res1DDataItems : List<IDataItem>, IDataItems
    {
        internal IDataItem Find(IQuantity quantity) => this.FirstOrDefault(d => d.Quantity.Equals(quantity));
    }

    public class Res1DGlobalData
    {
        public IDataItems DataItems { get; } = new Res1DDataItems();
    }

    #endregion

    #region Nodes

    public interface IRes1DNode
    {
        string Id { get; }
        IDataItems DataItems { get; }
        double XCoordinate { get; }
        double YCoordinate { get; }
        IDataItem GetDataItem(IQuantity quantity);
    }

    public interface IRes1DSewerNode : IRes1DNode
    {
        double GroundLevel { get; }
        double BottomLevel { get; }
        double CriticalLevel { get; }
    }

    public interface IRes1DManhole : IRes1DSewerNode
    {
        double Diameter { get; }
    }

    public interface IRes1DBasin : IRes1DSewerNode { }

    public interface IRes1DOutlet : IRes1DNode
    {
        double GroundLevel { get; }
        double BottomLevel { get; }
    }

    public interface IRes1DNodes : IList<IRes1DNode> { }

    public class Res1DNodes : List<IRes1DNode>, IRes1DNodes { }

    public class Res1DNode : IRes1DNode
    {
        private readonly Res1DDataItems _dataItems = new Res1DDataItems();
        public string Id { get; set; }
        public IDataItems DataItems => _dataItems;
        public double XCoordinate { get; set; }
        public double YCoordinate { get; set; }
        public IDataItem GetDataItem(IQuantity quantity) => _dataItems.Find(quantity);
    }

    public class Res1DSewerNode : Res1DNode, IRes1DSewerNode
    {
        public double GroundLevel { get; set; }
        public double BottomLevel { get; set; }
        public double CriticalLevel { get; set; }
    }

    public class Res1DManhole : Res1DSewerNode, IRes1DManhole
    {
        public double Diameter { get; set; }
    }

    public class Res1DBasin : Res1DSewerNode, IRes1DBasin { }

    public class Res1DOutlet : Res1DNode, IRes1DOutlet
    {
        public double GroundLevel { get; set; }
        public double BottomLevel { get; set; }
    }

    #endregion

    #region Cross sections, structures and grid points

    public interface IRes1DCrossSection
    {
        string ID { get; }
    }

    public interface IRes1DOpenCrossSection : IRes1DCrossSection { }

    public interface IRes1DClosedCrossSection : IRes1DCrossSection
    {
        double Height { get; }
    }

    public interface IRes1DClosedPolygonCrossSection : IRes1DClosedCrossSection { }

    public interface IRes1DCircularCrossSection : IRes1DClosedCrossSection
    {
        double Diameter { get; }
    }

    public interface IRes1DEggshapedCrossSection : IRes1DClosedCrossSection
    {
        double Diameter { get; }
    }

    public interface IRes1DRectangularCrossSection : IRes1DClosedCrossSection
    {
        double Width { get; }
    }

    /// <summary>
    /// A cross section as stored in the file. Type is one of Open, Closed, ClosedPolygon, Circular,
    /// EggShaped or Rectangular; <see cref="Create"/> turns it into the object of that kind.
    /// </summary>
    public class Res1DCrossSection : IRes1DCrossSection
    {
        public string Type { get; set; }
        public string ID { get; set; }
        public double Diameter { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        internal Res1DCrossSection Create()
        {
            Res1DCrossSection cs = Type switch
            {
                "Open" => new OpenCrossSection(),
                "Closed" => new ClosedCrossSection(),
                "ClosedPolygon" => new ClosedPolygonCrossSection(),
                "Circular" => new CircularCrossSection(),
                "EggShaped" => new EggshapedCrossSection(),
                "Rectangular" => new RectangularCrossSection(),
                _ => throw new FormatException("Unknown cross section type '" + Type + "'"),
            };
            cs.Type = Type;
            cs.ID = ID;
            cs.Diameter = Diameter;
            cs.Width = Width;
            // Circular and egg-shaped sections given by their diameter alone take it as height.
            cs.Height = Height == 0 ? Diameter : Height;
            return cs;
        }

        private class OpenCrossSection : Res1DCrossSection, IRes1DOpenCrossSection { }
        private class ClosedCrossSection : Res1DCrossSection, IRes1DClosedCrossSection { }
        private class ClosedPolygonCrossSection : Res1DCrossSection, IRes1DClosedPolygonCrossSection { }
        private class CircularCrossSection : Res1DCrossSection, IRes1DCircularCrossSection { }
        private class EggshapedCrossSection : Res1DCrossSection, IRes1DEggshapedCrossSection { }
        private class RectangularCrossSection : Res1DCrossSection, IRes1DRectangularCrossSection { }
    }

    /// <summary>A structure on a structure grid point; Type is e.g. Pump, Weir, Valve or Orifice.</summary>
    public class Res1DStructure
    {
        public string Type { get; set; }
    }

    public enum GridPointType
    {
        H,
        Q,
        Structure,
    }

    public interface IRes1DGridPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        double Chainage { get; }
    }

    public interface IRes1DHGridPoint : IRes1DGridPoint
    {
        IRes1DCrossSection CrossSection { get; }
    }

    public interface IRes1DStructureGridPoint : IRes1DGridPoint
    {
        List<Res1DStructure> Structures { get; }
    }

    public class Res1DGridPoint : IRes1DGridPoint
    {
        public GridPointType PointType { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Chainage { get; set; }
    }

    public class Res1DHGridPoint : Res1DGridPoint, IRes1DHGridPoint
    {
        public IRes1DCrossSection CrossSection { get; set; }
    }

    public class Res1DStructureGridPoint : Res1DGridPoint, IRes1DStructureGridPoint
    {
        public List<Res1DStructure> Structures { get; } = new List<Res1DStructure>();
    }

    #endregion

    #region Reaches and catchments

    public interface IRes1DReach
    {
        string Id { get; }
        string Name { get; }
        IDataItems DataItems { get; }
        List<IRes1DGridPoint> GridPoints { get; }
        List<ICoordinate> DigiPoints { get; }
        bool IsStructureReach { get; }
        double Length { get; }
        int StartNodeIndex { get; }
        int EndNodeIndex { get; }
        string TopoID { get; }
        IDataItem GetDataItem(IQuantity quantity);
        int GridPointIndexForChainage(double chainage);
    }

    public class Res1DReach : IRes1DReach
    {
        private readonly Res1DDataItems _dataItems = new Res1DDataItems();
        public string Id { get; set; }
        public string Name { get; set; }
        public IDataItems DataItems => _dataItems;
        public List<IRes1DGridPoint> GridPoints { get; } = new List<IRes1DGridPoint>();
        public List<ICoordinate> DigiPoints { get; } = new List<ICoordinate>();
        public bool IsStructureReach => GridPoints.Any(gp => gp is IRes1DStructureGridPoint);
        public double Length { get; set; }
        public int StartNodeIndex { get; set; }
        public int EndNodeIndex { get; set; }
        public string TopoID { get; set; }
        public IDataItem GetDataItem(IQuantity quantity) => _dataItems.Find(quantity);

        /// <summary>Index into GridPoints of the point within 0.01 of the chainage, or -1.</summary>
        public int GridPointIndexForChainage(double chainage)
        {
            return GridPoints.FindIndex(gp => Math.Abs(gp.Chainage - chainage) < 0.01);
        }
    }

    public interface IRes1DCatchment
    {
        string Id { get; }
        IDataItems DataItems { get; }
        IElementDefinitions Shape { get; }
        double Area { get; }
        ICoordinate CenterPoint { get; }
    }

    public class Res1DCatchment : IRes1DCatchment
    {
        public string Id { get; set; }
        public IDataItems DataItems { get; } = new Res1DDataItems();
        public IElementDefinitions Shape { get; set; } = new ElementDefinitions();
        public double Area { get; set; }
        public ICoordinate CenterPoint { get; set; }
    }

    #endregion
}
