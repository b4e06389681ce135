using System;
using System.Globalization;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// The grouped time series identifier.<br/>
    /// It contains: dfs file path, quantity id, eum item, eum unit, element type and object id.
    /// </summary>
    internal class Res1DGroupedTimeSeriesId : BaseGroupedFileEntityId
    {
        private readonly double? _chainage;
        private readonly IQuantity _quantity;
        private readonly Res1DNetElementType _type;

        /// <summary>
        /// Constructs an instance of the Res1DGroupedTimeSeriesId class.
        /// </summary>
        /// <param name="relativeFilePath">The relative dfs file path.</param>
        /// <param name="quantityId">The quantity id.</param>
        /// <param name="item">The eum item.</param>
        /// <param name="unit">The eum unit.</param>
        /// <param name="type">The Res1D network element type.</param>
        /// <param name="objId">The object id.</param>
        /// <param name="chainage">The chainage. It must be specified for reaches and null for nodes, catchments and global.</param>
        public Res1DGroupedTimeSeriesId(string relativeFilePath, string quantityId, eumItem item, eumUnit unit, Res1DNetElementType type, string objId, double? chainage = null)
            : base(relativeFilePath, objId)
        {
            // An empty object id is rejected the same way as null, so both raise
            // ArgumentNullException.
            if(string.IsNullOrEmpty(objId))
                throw new ArgumentNullException("objId");

            // Only Link needs a chainage. Pump, Weir, Valve and Orifice may be built without one,
            // and Name then writes an empty last field.
            if (type == Res1DNetElementType.Link && !chainage.HasValue)
                throw new ArgumentException(string.Format("Illegal type '{0}'.", type), "type");

            // The quantity id is used both as the id and as the description of the quantity.
            _quantity = new Quantity(quantityId, quantityId, item, unit);
            _type = type;
            if (chainage.HasValue)
                _chainage = chainage;
        }

        /// <summary>
        /// Gets the chainage. It is nonull for reaches and null for nodes, catchments and global.
        /// </summary>
        public double? Chainage
        {
            get { return _chainage; }
        }

        /// <summary>
        /// Gets the quantity
        /// </summary>
        public IQuantity Quantity
        {
            get { return _quantity; }
        }

        /// <summary>
        /// Gets the identifier, e.g. 'path;quantityId;eumItem;eumUnit;nodeType;objId' where 'path' is the file path, 'quantityId' is the quantity id,
        /// 'eumItem' is the eum item, 'eumUnit' is the eum unit, 'nodeType' is the Res1D network element type and 'objId' is the object id.<br />
        /// If type is Link, Pump, Weir, Valve or Orifice then the identifier becomes 'path;quantityId;eumItem;eumUnit;nodeType;objId;chainage'.
        /// </summary>
        public override string Name
        {
            get
            {
                var type = _type;
                switch (type)
                {
                    case Res1DNetElementType.Node:
                    case Res1DNetElementType.Catchment:
                    case Res1DNetElementType.Global:
                        // Types without a chainage give six fields. Invariant culture keeps the
                        // enums and any text the same on every machine.
                        return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5}", FileName, _quantity.Id, _quantity.EumQuantity.Item, _quantity.EumQuantity.Unit, _type, ObjId);
                    case Res1DNetElementType.Link:
                    case Res1DNetElementType.Pump:
                    case Res1DNetElementType.Weir:
                    case Res1DNetElementType.Valve:
                    case Res1DNetElementType.Orifice:
                        // Structure types add a seventh field. Invariant culture writes a chainage
                        // of 12.5 as '12.5', never '12,5', which keeps ';' and Parse consistent.
                        return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6}", FileName, _quantity.Id, _quantity.EumQuantity.Item, _quantity.EumQuantity.Unit, _type, ObjId, _chainage);
                    default:
                        // An element type outside the eight listed fails only when Name is read.
                        throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", _type));
                }
            }
        }

        /// <summary>
        /// Gets the Res1D network element type
        /// </summary>
        public Res1DNetElementType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Parses an identifier to an instance of the Res1DGroupedTimeSeriesId class.
        /// </summary>
        /// <param name="s">The identifier.</param>
        /// <returns>The Res1D grouped time series id.</returns>
        /// <exception cref="ArgumentException">Thrown when a time series id could not be parsed.</exception>
        public static Res1DGroupedTimeSeriesId Parse(string s)
        {
            try
            {
                // Field order is path, quantity id, item, unit, type, object id, then an optional
                // chainage. Fields after the needed ones are ignored.
                var tacItemUnitTypeAndObjId = s.Split(';');
                var path = tacItemUnitTypeAndObjId[0];
                var quantityId = tacItemUnitTypeAndObjId[1];
                // The enum text must match the member name exactly, as written by Name.
                var item = (eumItem)Enum.Parse(typeof(eumItem), tacItemUnitTypeAndObjId[2]);
                var unit = (eumUnit)Enum.Parse(typeof(eumUnit), tacItemUnitTypeAndObjId[3]);
                var type = (Res1DNetElementType)Enum.Parse(typeof(Res1DNetElementType), tacItemUnitTypeAndObjId[4]);
                var objId = tacItemUnitTypeAndObjId[5];

                var eid = type;
                switch (eid)
                {
                    case Res1DNetElementType.Node:
                    case Res1DNetElementType.Catchment:
                    case Res1DNetElementType.Global:
                        return new Res1DGroupedTimeSeriesId(path, quantityId, item, unit, type, objId);
                    case Res1DNetElementType.Link:
                    case Res1DNetElementType.Pump:
                    case Res1DNetElementType.Weir:
                    case Res1DNetElementType.Valve:
                    case Res1DNetElementType.Orifice:
                        // Structure types need a seventh field. If it is missing, parsing fails and
                        // the catch reports it; an empty one, as Name writes it, gives no chainage.
                        // Invariant culture reads '12.5' as twelve and a half.
                        var chainage = tacItemUnitTypeAndObjId[6] == string.Empty ? (double?)null : Convert.ToDouble(tacItemUnitTypeAndObjId[6], CultureInfo.InvariantCulture);
                        return new Res1DGroupedTimeSeriesId(path, quantityId, item, unit, type, objId, chainage);
                    default:
                        throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", type));
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Could not parse time series id string '" + s + "'. A times series id has the following format:\n\n" +
                                                  "<path>;<eumItem>;<type>;<id>;[<chainage>]\n\n" +
                                                  "<path> is the relative file path - e.g. data/cali/Exam6Base.res1d\n" +
                                                  "<eumItem> is MIKE eum item type - e.g. eumIWaterLevel\n" +
                                                  "<type> is the res1d dataset type - either " +
                    "'" + Res1DNetElementType.Node + "', " +
                    "'" + Res1DNetElementType.Catchment + "', " +
                    "'" + Res1DNetElementType.Link + "', " +
                    "'" + Res1DNetElementType.Pump + "', " +
                    "'" + Res1DNetElementType.Weir + "', " +
                    "'" + Res1DNetElementType.Valve + "', " +
                    "'" + Res1DNetElementType.Orifice + "'" + "\n" +
                    "<id> is the time series identifier - e.g. 5\n" +
                    "<chainage> is the chainage. It is only relevant for reaches and must be omitted for other dataset types\n\n" +
                    "Time series id example: data/cali/Exam6Base.res1d;eumIWaterLevel;Node;5", "s", ex);
            }
        }
    }
}
