using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic;
using System;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Class representing the ID of res1d time series.
    /// </summary>
    public class Res1DTimeSeriesId
    {
        private readonly double? _chainage;
        private readonly Quantity _quantity;
        private readonly Res1DNetElementType _type;
        private readonly string _objId;
        private string _name;

        /// <summary>
        /// Creates a <see cref="Res1DTimeSeriesId"/>
        /// </summary>
        /// <param name="quantityId">The quantity ID.</param>
        /// <param name="item">The eum item.</param>
        /// <param name="unit">The eum unit.</param>
        /// <param name="type">The MIKE 1D network element type</param>
        /// <param name="objId">The object ID.</param>
        /// <param name="chainage">The chainage. This must be included if 'type' is reach.</param>
        public Res1DTimeSeriesId(string quantityId, eumItem item, eumUnit unit, Res1DNetElementType type, string objId, double? chainage = null)
        {
            // An empty id is rejected too, so every key has a non-empty fifth field.
            if (string.IsNullOrEmpty(objId))
                throw new ArgumentNullException("objId");

            // Only Link demands a chainage; the other channel-like types accept null, which later
            // yields a key with an empty last field.
            if (type == Res1DNetElementType.Link && !chainage.HasValue)
                throw new ArgumentException(string.Format("Illegal type '{0}'.", type), "type");
            
            _objId = objId;

            // The quantity id doubles as the quantity's description.
            _quantity = new Quantity(quantityId, quantityId, item, unit);
            _type = type;
            if (chainage.HasValue)
                _chainage = chainage;
        }

        /// <summary>
        ///   Gets the chainage.
        /// </summary>
        /// <value>The chainage.</value>
        public double? Chainage
        {
            get { return _chainage; }
        }

        /// <summary>
        /// Gets the quantity.
        /// </summary>
        /// <value>The quantity.</value>
        public IQuantity Quantity
        {
            get { return _quantity; }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                // The key is built once and cached; all fields it reads are readonly, so the
                // cached value stays valid for the life of the instance.
                if (string.IsNullOrEmpty(_name))
                {
                    switch (_type)
                    {
                        case Res1DNetElementType.Node:
                        case Res1DNetElementType.Catchment:
                        case Res1DNetElementType.Global:
                            _name = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}", _quantity.Id, _quantity.EumQuantity.Item, _quantity.EumQuantity.Unit, _type, _objId);
                            break;
                        case Res1DNetElementType.Link:
                        case Res1DNetElementType.Pump:
                        case Res1DNetElementType.Weir:
                        case Res1DNetElementType.Valve:
                        case Res1DNetElementType.Orifice:
                            // The chainage formats with the invariant culture, so a decimal point
                            // (e.g. 12.5) round-trips through Parse; a null chainage on Pump,
                            // Weir, Valve or Orifice formats as an empty sixth field.
                            _name = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5}", _quantity.Id, _quantity.EumQuantity.Item, _quantity.EumQuantity.Unit, _type, _objId, _chainage);
                            break;
                        default:
                            throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", _type));
                    }
                }
                return _name;
            }
        }

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>System.String.</returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        ///  Compares equality to the specified object obj
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns>bool; True if match; false otherwise.</returns>
        public override bool Equals(object obj)
        {
            var item = obj as Res1DTimeSeriesId;
            // Two ids are equal exactly when their keys match, so ids that differ only in quantity
            // name, unit or chainage are distinct.
            return item != null ? Equals(Name, item.Name) : base.Equals(obj);
        }

        /// <summary>
        ///   Gets Hash code
        /// </summary>
        /// <returns>name hascode.</returns>
        public override int GetHashCode()
        {
            // Hashes the same key Equals compares, keeping dictionary and set lookups consistent;
            // a type outside the handled cases throws here as well as in Name.
            return Name.GetHashCode();
        }

        /// <summary>
        ///   Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public Res1DNetElementType Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        ///   Gets the object ID.
        /// </summary>
        public string ObjId
        {
            get
            {
                return _objId;
            }
        }

        /// <summary>
        ///   Parses the specified s.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns>Res1DTimeSeriesId.</returns>
        public static Res1DTimeSeriesId Parse(string s)
        {
            try
            {
                // Fields are split on ';' with no escaping, so an object id containing ';' shifts
                // the later fields and the key no longer parses back to the same id.
                var items = s.Split(';');
                var quantityId = items[0];
                // Enum.Parse here is case-sensitive and also accepts numeric strings, so "5" in
                // the type field parses to whatever value that number maps to.
                var item = (eumItem)Enum.Parse(typeof(eumItem), items[1]);
                var unit = (eumUnit)Enum.Parse(typeof(eumUnit), items[2]);
                var type = (Res1DNetElementType)Enum.Parse(typeof(Res1DNetElementType), items[3]);
                string objId = items[4];

                switch (type)
                {
                    case Res1DNetElementType.Node:
                    case Res1DNetElementType.Catchment:
                    case Res1DNetElementType.Global:
                        // Fields after the fifth are ignored for Node, Catchment and Global.
                        return new Res1DTimeSeriesId(quantityId, item, unit, type, objId);
                    case Res1DNetElementType.Link:
                    case Res1DNetElementType.Pump:
                    case Res1DNetElementType.Weir:
                    case Res1DNetElementType.Valve:
                    case Res1DNetElementType.Orifice:
                        // A sixth field is required here; a missing one throws
                        // IndexOutOfRangeException, which surfaces as the ArgumentException below.
                        // An empty one, as Name writes it, gives no chainage.
                        var chainage = items[5] == string.Empty ? (double?)null : Convert.ToDouble(items[5], CultureInfo.InvariantCulture);
                        return new Res1DTimeSeriesId(quantityId, item, unit, type, objId, chainage);
                    default:
                        throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", type));
                }
            }
            catch (Exception e)
            {
                throw new ArgumentException("Could not parse time series id string '" + s + "'. A times series id has the following format:\n\n<quantityId>;<eumItem>;<eumUnit>;<type>;<id>;[<chainage>]\n\n<quantityId> is string identifier for a specific quantity - e.g. Depth\n<eumItem> is MIKE eum item type - e.g. eumIWaterLevel\n<eumUnit> is MIKE eum unit type - e.g. eumUmeter\n<type> is the res1d dataset type - either 'Node', 'Catchment', 'Link', 'Pump', 'Weir', 'Valve', 'Orifice'\n<id> is the network element identifier - e.g. 5\n<chainage> is the chainage. It is only relevant for reaches and must be omitted for other dataset types\n\nTime series id example: eumIWaterLevel;Node;5", "s", e);
            }
        }
    }
}
