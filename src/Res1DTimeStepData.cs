/*
 * Stores one value for each network location at a single time step. Location serves as the
 * dictionary key: a value type whose equality and hash both combine the element id, the element
 * type and an optional chainage.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Container of data the Res1d generators controls
    /// </summary>
    public class Res1DTimeStepData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Res1DTimeStepData()
        {
            // The dictionary is created here and its setter is private, so callers get a non-null
            // dictionary that they fill but cannot replace.
            LocationData = new Dictionary<Location, double>();
        }

        /// <summary>
        /// Data pr location for current time step
        /// </summary>
        public Dictionary<Location, double> LocationData { get; private set; }

        /// <summary>
        /// A Res1d location for quantitykind data
        /// </summary>
        public struct Location
        {
            public Location(string id, Res1DNetElementType elemType, double? chainage = null) : this()
            {
                Id = id;
                ElemType = elemType;
                Chainage = chainage;
            }
            public string Id { get; private set; }
            public Res1DNetElementType ElemType { get; private set; }
            public double? Chainage { get; private set; }

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (!(obj is Location))
                    return false;
                return Equals((Location)obj);
            }

            public bool Equals(Location other)
            {
                // All three fields must match, so the same id with different chainages gives
                // separate entries, and a null chainage never equals a chainage of 0.
                return Id == other.Id && ElemType == other.ElemType && Chainage == other.Chainage;
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                // Id must be non-null here; a default Location has a null Id and would throw. A
                // null chainage hashes to 0.
                return Id.GetHashCode() ^ ElemType.GetHashCode() ^ Chainage.GetHashCode();
            }
        }
    }
}
