// Stand-in for the maker's 1D result library (result data part): loading and saving result files,
// load filters and element search. Every result file kind (.res1d, .res11, .prf, .crf) is the same JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;

namespace LANNOLOR.Mike1D.ResultDataAccess
{
    public interface IResultData
    {
        Res1DGlobalData GlobalData { get; }
        IRes1DNodes Nodes { get; }
        List<IRes1DReach> Reaches { get; }
        List<IRes1DCatchment> Catchments { get; }
    }

    public class ResultDataParameters
    {
        /// <summary>Applied by Load and LoadHeader; null loads everything.</summary>
        public Filter Filter { get; set; }
    }

    public class ResultBridge
    {
        /// <summary>Number of time steps in the file, before filtering.</summary>
        public int NumberOfTimeSteps { get; internal set; }
    }

    public class ResultData : IResultData
    {
        public Connection Connection { get; } = new Connection();
        public ResultDataParameters Parameters { get; } = new ResultDataParameters();
        public ResultBridge Bridge { get; } = new ResultBridge();
        public Res1DGlobalData GlobalData { get; } = new Res1DGlobalData();
        public IRes1DNodes Nodes { get; } = new Res1DNodes();
        public List<IRes1DReach> Reaches { get; } = new List<IRes1DReach>();
        public List<IRes1DCatchment> Catchments { get; } = new List<IRes1DCatchment>();
        /// <summary>The global data items.</summary>
        public IEnumerable<IDataItem> DataItems => GlobalData.DataItems;
        public List<IQuantity> Quantities { get; } = new List<IQuantity>();
        public List<DateTime> TimesList { get; } = new List<DateTime>();
        public int NumberOfTimeSteps => TimesList.Count;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double DeleteValue { get; set; } = -1e-35;

        /// <summary>Reads network, times and values (as far as the filter admits).</summary>
        public void Load(Diagnostics diagnostics) => ResultFile.Read(this, true);

        /// <summary>Reads network, times and item layouts; every item gets empty time data.</summary>
        public void LoadHeader(Diagnostics diagnostics) => ResultFile.Read(this, false);

        /// <summary>Writes TimesList.Count steps of every item to Connection.FilePath.</summary>
        public void Save() => ResultFile.Write(this);

        /// <summary>Rebuilds Quantities (distinct) from the items of global data, nodes, reaches and catchments.</summary>
        public void GenerateDerivedProperties()
        {
            Quantities.Clear();
            var owners = new[] { GlobalData.DataItems }.Concat(Nodes.Select(n => n.DataItems))
                .Concat(Reaches.Select(r => r.DataItems)).Concat(Catchments.Select(c => c.DataItems));
            foreach (var item in owners.SelectMany(items => items))
            {
                if (!Quantities.Contains(item.Quantity)) Quantities.Add(item.Quantity);
            }
        }
    }

    public class Period
    {
        public Period(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
    }

    /// <summary>
    /// Load filter: time steps inside any period (bounds inclusive; no period means all), then every
    /// LoadStep-th of those; data items accepted by all added item filters.
    /// </summary>
    public class Filter
    {
        private readonly List<DataItemFilter> _itemFilters = new List<DataItemFilter>();
        public List<Period> Periods { get; } = new List<Period>();
        public int LoadStep { get; set; }

        public void AddDataItemFilter(DataItemFilter filter) => _itemFilters.Add(filter);

        internal List<int> SelectSteps(IList<DateTime> times)
        {
            var steps = Enumerable.Range(0, times.Count)
                .Where(i => Periods.Count == 0 || Periods.Any(p => p.StartTime <= times[i] && times[i] <= p.EndTime));
            return (LoadStep > 1 ? steps.Where((s, k) => k % LoadStep == 0) : steps).ToList();
        }

        internal bool Accepts(ItemTypeGroup group, string ownerId, IQuantity quantity)
        {
            return _itemFilters.All(f => f.Accepts(group, ownerId, quantity));
        }
    }

    public abstract class DataItemFilter
    {
        internal abstract bool Accepts(ItemTypeGroup group, string ownerId, IQuantity quantity);
    }

    /// <summary>Accepts items whose quantity has the eum item of one in the list.</summary>
    public class DataItemFilterQuantity : DataItemFilter
    {
        public List<IQuantity> Quantities { get; } = new List<IQuantity>();

        internal override bool Accepts(ItemTypeGroup group, string ownerId, IQuantity quantity) => Quantities.Any(q => q.EumQuantity.Item == quantity.EumQuantity.Item);
    }

    /// <summary>Accepts node, reach and catchment items whose owner id is listed; global items are not accepted.</summary>
    public class DataItemFilterName : DataItemFilter
    {
        public DataItemFilterName(ResultData resultData) { }

        public List<string> Nodes { get; } = new List<string>();
        public List<string> Reaches { get; } = new List<string>();
        public List<string> Catchments { get; } = new List<string>();

        internal override bool Accepts(ItemTypeGroup group, string ownerId, IQuantity quantity)
        {
            switch (group)
            {
                case ItemTypeGroup.Node: return Nodes.Contains(ownerId);
                case ItemTypeGroup.Reach: return Reaches.Contains(ownerId);
                case ItemTypeGroup.Catchment: return Catchments.Contains(ownerId);
                default: return false;
            }
        }
    }

    /// <summary>Finds elements by exact id.</summary>
    public class ResultDataSearch
    {
        private readonly ResultData _resultData;

        public ResultDataSearch(ResultData resultData)
        {
            _resultData = resultData;
        }

        public IRes1DNode FindNode(string id) => _resultData.Nodes.FirstOrDefault(n => n.Id == id);
        public IList<IRes1DReach> FindReaches(string id) => _resultData.Reaches.Where(r => r.Id == id).ToList();
        public IRes1DCatchment FindCatchment(string id) => _resultData.Catchments.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>The JSON result file layout and its reading and writing.</summary>
    internal static class ResultFile
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() },
        };

        private class FileDto
        {
            public double DeleteValue = -1e-35;
            public List<DateTime> Times = new List<DateTime>();
            public List<ItemDto> GlobalItems = new List<ItemDto>();
            public List<NodeDto> Nodes = new List<NodeDto>();
            public List<ReachDto> Reaches = new List<ReachDto>();
            public List<CatchmentDto> Catchments = new List<CatchmentDto>();
        }

        private class QuantityDto
        {
            public string Id, Description;
            public eumItem Item;
            public eumUnit Unit;
            public TimeValueType TimeValueType = TimeValueType.Instantaneous;
        }

        /// <summary>Values: one number per step (single element) or one array per step.</summary>
        private class ItemDto
        {
            public QuantityDto Quantity;
            public int[] IndexList;
            public List<object> Values = new List<object>();
        }

        private class NodeDto
        {
            public string Id, Type;
            public double X, Y, GroundLevel, BottomLevel, CriticalLevel, Diameter;
            public List<ItemDto> Items = new List<ItemDto>();
        }

        private class GridPointDto
        {
            public GridPointType Type;
            public double Chainage, X, Y, Z;
            public Res1DCrossSection CrossSection;
            public List<Res1DStructure> Structures;
        }

        private class ReachDto
        {
            public string Id, Name, StartNode, EndNode, TopoId;
            public double Length;
            public List<GridPointDto> GridPoints = new List<GridPointDto>();
            public List<double[]> DigiPoints = new List<double[]>();
            public List<ItemDto> Items = new List<ItemDto>();
        }

        private class CatchmentDto
        {
            public string Id;
            public double Area;
            public double[] Center;
            public ElementGeometry Geometry;
            public List<List<double[]>> Shape = new List<List<double[]>>();
            public List<ItemDto> Items = new List<ItemDto>();
        }

        public static void Read(ResultData rd, bool withValues)
        {
            var file = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(rd.Connection.FilePath.FullFilePath), Options);
            var filter = rd.Parameters.Filter ?? new Filter();
            var steps = filter.SelectSteps(file.Times);
            rd.Bridge.NumberOfTimeSteps = file.Times.Count;
            rd.DeleteValue = file.DeleteValue;
            rd.TimesList.AddRange(steps.Select(s => file.Times[s]));
            rd.StartTime = rd.TimesList.FirstOrDefault();
            rd.EndTime = rd.TimesList.LastOrDefault();

            void AddItems(List<ItemDto> dtos, IDataItems target, ItemTypeGroup group, string ownerId, int ownerIndex)
            {
                foreach (var dto in dtos)
                {
                    var item = ReadItem(dto, group, ownerIndex, withValues ? steps : new List<int>());
                    if (filter.Accepts(group, ownerId, item.Quantity)) target.Add(item);
                }
            }

            AddItems(file.GlobalItems, rd.GlobalData.DataItems, ItemTypeGroup.Global, null, 0);
            foreach (var n in file.Nodes)
            {
                Res1DNode node;
                switch (n.Type ?? "Node")
                {
                    case "Node": node = new Res1DNode(); break;
                    case "Manhole": node = new Res1DManhole { Diameter = n.Diameter }; break;
                    case "Basin": node = new Res1DBasin(); break;
                    case "Outlet": node = new Res1DOutlet { GroundLevel = n.GroundLevel, BottomLevel = n.BottomLevel }; break;
                    default: throw new FormatException("Unknown node type '" + n.Type + "'");
                }
                if (node is Res1DSewerNode sewer)
                {
                    sewer.GroundLevel = n.GroundLevel;
                    sewer.BottomLevel = n.BottomLevel;
                    sewer.CriticalLevel = n.CriticalLevel;
                }
                node.Id = n.Id;
                node.XCoordinate = n.X;
                node.YCoordinate = n.Y;
                AddItems(n.Items, node.DataItems, ItemTypeGroup.Node, n.Id, rd.Nodes.Count);
                rd.Nodes.Add(node);
            }
            foreach (var r in file.Reaches)
            {
                var reach = new Res1DReach
                {
                    Id = r.Id, Name = r.Name ?? r.Id, Length = r.Length, TopoID = r.TopoId,
                    StartNodeIndex = NodeIndex(rd, r.StartNode), EndNodeIndex = NodeIndex(rd, r.EndNode),
                };
                foreach (var g in r.GridPoints)
                {
                    Res1DGridPoint gp = g.Type == GridPointType.H ? new Res1DHGridPoint { CrossSection = g.CrossSection?.Create() }
                        : g.Type == GridPointType.Structure ? new Res1DStructureGridPoint() : new Res1DGridPoint();
                    if (gp is Res1DStructureGridPoint sgp) sgp.Structures.AddRange(g.Structures ?? new List<Res1DStructure>());
                    gp.PointType = g.Type;
                    gp.Chainage = g.Chainage;
                    gp.X = g.X;
                    gp.Y = g.Y;
                    gp.Z = g.Z;
                    reach.GridPoints.Add(gp);
                }
                // A digi point without a level gets NaN.
                reach.DigiPoints.AddRange(r.DigiPoints.Select(p => Coord(p, double.NaN)));
                AddItems(r.Items, reach.DataItems, ItemTypeGroup.Reach, r.Id, rd.Reaches.Count);
                rd.Reaches.Add(reach);
            }
            foreach (var c in file.Catchments)
            {
                var shape = new ElementDefinitions { ElmtGeometry = c.Geometry };
                foreach (var part in c.Shape)
                {
                    var element = new ShapeElement();
                    element.Vertices.AddRange(part.Select(p => Coord(p, 0)));
                    shape.Add(element);
                }
                var catchment = new Res1DCatchment
                {
                    Id = c.Id, Area = c.Area, Shape = shape, CenterPoint = c.Center == null ? null : Coord(c.Center, 0),
                };
                AddItems(c.Items, catchment.DataItems, ItemTypeGroup.Catchment, c.Id, rd.Catchments.Count);
                rd.Catchments.Add(catchment);
            }
            rd.GenerateDerivedProperties();
        }

        private static int NodeIndex(ResultData rd, string id) => ((List<IRes1DNode>)rd.Nodes).FindIndex(n => n.Id == id);

        private static ICoordinate Coord(double[] p, double defaultZ) => new Coordinate(p[0], p[1], p.Length > 2 ? p[2] : defaultZ);

        /// <summary>Builds an item with the values of the given file steps (steps beyond the item's values are skipped).</summary>
        private static DataItem ReadItem(ItemDto dto, ItemTypeGroup group, int ownerIndex, List<int> steps)
        {
            var q = dto.Quantity;
            var quantity = new Quantity(q.Id, q.Description ?? q.Id, q.Item, q.Unit) { TimeValueType = q.TimeValueType };
            var values = dto.Values.Cast<JsonElement>().ToList();
            var vector = values.Count > 0 ? values[0].ValueKind == JsonValueKind.Array : dto.IndexList != null;
            var item = new DataItem(vector) { Quantity = quantity, ItemTypeGroup = group, NumberWithinGroup = ownerIndex, IndexList = dto.IndexList };
            if (!vector)
            {
                var timeData = new TimeDataValue(steps.Count);
                foreach (var s in steps.Where(s => s < values.Count)) timeData.Add(values[s].Deserialize<float>(Options));
                item.TimeData = timeData;
                return item;
            }
            var n = dto.IndexList?.Length ?? (values.Count > 0 ? values[0].GetArrayLength() : 0);
            // A reach item given without an index list has one element per grid point, in order.
            if (item.IndexList == null && group == ItemTypeGroup.Reach) item.IndexList = Enumerable.Range(0, n).ToArray();
            var vectorData = new TimeDataVectorTS(n);
            foreach (var s in steps.Where(s => s < values.Count)) vectorData.Add(values[s].Deserialize<float[]>(Options));
            item.TimeData = vectorData;
            return item;
        }

        public static void Write(ResultData rd)
        {
            var nodes = rd.Nodes;
            string NodeId(int i) => i >= 0 && i < nodes.Count ? nodes[i].Id : null;
            var file = new FileDto
            {
                DeleteValue = rd.DeleteValue,
                Times = rd.TimesList.Select(t => DateTime.SpecifyKind(t, DateTimeKind.Unspecified)).ToList(),
                GlobalItems = WriteItems(rd.GlobalData.DataItems, rd.TimesList.Count),
            };
            foreach (var n in nodes)
            {
                var dto = new NodeDto { Id = n.Id, X = n.XCoordinate, Y = n.YCoordinate, Items = WriteItems(n.DataItems, rd.TimesList.Count) };
                dto.Type = n is IRes1DManhole ? "Manhole" : n is IRes1DBasin ? "Basin" : n is IRes1DOutlet ? "Outlet" : "Node";
                if (n is IRes1DSewerNode s)
                {
                    dto.GroundLevel = s.GroundLevel;
                    dto.BottomLevel = s.BottomLevel;
                    dto.CriticalLevel = s.CriticalLevel;
                }
                if (n is IRes1DOutlet o)
                {
                    dto.GroundLevel = o.GroundLevel;
                    dto.BottomLevel = o.BottomLevel;
                }
                if (n is IRes1DManhole m) dto.Diameter = m.Diameter;
                file.Nodes.Add(dto);
            }
            foreach (var r in rd.Reaches)
            {
                file.Reaches.Add(new ReachDto
                {
                    Id = r.Id, Name = r.Name, StartNode = NodeId(r.StartNodeIndex), EndNode = NodeId(r.EndNodeIndex),
                    TopoId = string.IsNullOrEmpty(r.TopoID) ? null : r.TopoID, Length = r.Length,
                    GridPoints = r.GridPoints.Select(gp => new GridPointDto
                    {
                        Type = (gp as Res1DGridPoint)?.PointType ?? GridPointType.Q,
                        Chainage = gp.Chainage, X = gp.X, Y = gp.Y, Z = gp.Z,
                        CrossSection = (gp as IRes1DHGridPoint)?.CrossSection as Res1DCrossSection,
                        Structures = (gp as IRes1DStructureGridPoint)?.Structures,
                    }).ToList(),
                    DigiPoints = r.DigiPoints.Select(p => double.IsNaN(p.Z) ? new[] { p.X, p.Y } : new[] { p.X, p.Y, p.Z }).ToList(),
                    Items = WriteItems(r.DataItems, rd.TimesList.Count),
                });
            }
            foreach (var c in rd.Catchments)
            {
                file.Catchments.Add(new CatchmentDto
                {
                    Id = c.Id, Area = c.Area, Geometry = c.Shape.ElmtGeometry,
                    Center = c.CenterPoint == null ? null : new[] { c.CenterPoint.X, c.CenterPoint.Y, c.CenterPoint.Z },
                    Shape = c.Shape.Select(e => e.Vertices.Select(v => new[] { v.X, v.Y, v.Z }).ToList()).ToList(),
                    Items = WriteItems(c.DataItems, rd.TimesList.Count),
                });
            }
            File.WriteAllText(rd.Connection.FilePath.FullFilePath, JsonSerializer.Serialize(file, Options));
        }

        /// <summary>Writes the first stepCount steps of each item (fewer if the item has fewer).</summary>
        private static List<ItemDto> WriteItems(IEnumerable<IDataItem> items, int stepCount)
        {
            return items.Select(item =>
            {
                var q = item.Quantity;
                var dto = new ItemDto
                {
                    Quantity = new QuantityDto
                    {
                        Id = q.Id, Description = q.Description, Item = q.EumQuantity.Item, Unit = q.EumQuantity.Unit, TimeValueType = q.TimeValueType,
                    },
                    IndexList = item.IndexList,
                };
                var n = item.NumberOfElements;
                var vector = item.IndexList != null || n != 1;
                for (var s = 0; s < Math.Min(stepCount, item.NumberOfTimeSteps); s++)
                {
                    dto.Values.Add(vector ? Enumerable.Range(0, n).Select(e => item.GetValue(s, e)).ToArray() : (object)item.GetValue(s, 0));
                }
                return dto;
            }).ToList();
        }
    }
}
