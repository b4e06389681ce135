using System;
using System.Globalization;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Generic.MikeZero;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    ///     Time step Id for time step data retrieved from MIKE 1D binary files
    ///     Please use ToString() or the property Name, to retrieve the "string" version of the id.
    /// </summary>
    public class Res1DTimeStepId
    {
        private string _name;
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="type">Type of reach grid point</param>
        /// <param name="quantityId">Id of quantity</param>
        /// <param name="item">EumItem of data</param>
        /// <param name="unit">EumUnit of data</param>
        public Res1DTimeStepId(Res1DNetElementType type, string quantityId, eumItem item, eumUnit unit)
        {
            Type = type;
            // The quantity Id is also used as its description.
            Quantity = new Quantity(quantityId, quantityId, item, unit);
        }

        /// <summary>
        /// A "string" version of this id object. Please use this when retrieving node or short reach data.
        /// </summary>
        public string Name
        {
            get
            {
                // The name is built once and kept; Type and Quantity have private setters, so it
                // cannot go stale from outside.
                if (string.IsNullOrEmpty(_name))
                    _name = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", Type, Quantity.Id, Quantity.EumQuantity.Item, Quantity.EumQuantity.Unit);
                return _name;
            }
        }

        /// <summary>
        ///     Type of node in mike 1d network
        /// </summary>
        public Res1DNetElementType Type { get; private set; }

        /// <summary>
        /// Quantity information of this time series id.
        /// </summary>
        public IQuantity Quantity { get; private set; }

        /// <summary>
        /// Parse a string into a Res1DTimeStepId.
        /// Throws Exception if string cannot be parsed.
        /// </summary>
        /// <param name="id">String version of a Res1DTimeStepId</param>
        /// <returns>A res1D time step id from a given string</returns>
        public static Res1DTimeStepId Parse(string id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            try
            {
                var fragments = id.Split(';');
                // Enum.Parse is case-sensitive here and also accepts numeric strings; fewer than
                // four fragments raises an index error, which is rewrapped below.
                var type = (Res1DNetElementType)Enum.Parse(typeof(Res1DNetElementType), fragments[0]);
                var quantityId = fragments[1];
                var item = (eumItem)Enum.Parse(typeof(eumItem), fragments[2]);
                var unit = (eumUnit)Enum.Parse(typeof(eumUnit), fragments[3]);

                // Only these element types are accepted; any other parsed type is rejected as an
                // invalid id.
                switch (type)
                {
                    case Res1DNetElementType.Node:
                    case Res1DNetElementType.Link:
                    case Res1DNetElementType.Pump:
                    case Res1DNetElementType.Weir:
                    case Res1DNetElementType.Valve:
                    case Res1DNetElementType.Orifice:
                    case Res1DNetElementType.Catchment:
                        return new Res1DTimeStepId(type, quantityId, item, unit);
                    default:
                        throw new Exception("Invalid id: " + id);
                }
            }
            catch (Exception e)
            {
                // All parse failures, including the index and enum errors above, surface as one
                // ArgumentException with the original as inner exception.
                throw new ArgumentException("Could not parse time series id string '" + id +
                                            "'. A times series id has the following format:\n" +
                                            "\n" +
                                            "<type>;<eumItem>\n" +
                                            "<type> is the res1d dataset type - either 'Node' or 'Link'\n" +
                                            "<quantityId> is string identifier for a specific quantity - e.g. Depth\n" +
                                            "<eumItem> is MIKE eum item type - e.g. eumIWaterLevel\n" +
                                            "<eumUnit> is MIKE eum unit type - e.g. eumUmeter\n" +
                                            "Time step id example: Link;eumIWaterLevel", "id", e);
            }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var other = obj as Res1DTimeStepId;
            // Two ids are equal when their names match, so equality follows type, quantity Id,
            // item and unit.
            return other != null && Equals(Name, other.Name);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Name;
        }
    }
}
