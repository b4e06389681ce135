/*
 * Builds and parses the string key for one network element in a result file: the element type, its
 * id and, for link-like types, an optional chainage, joined by semicolons. Name produces the key
 * that ToString, Equals and GetHashCode all use, and Parse reads it back to the same type, id and
 * chainage. Examples: 'Node;N1', 'Link;P1;12.5', and 'Link;P1;' when no chainage is given.
 */
using System;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Res1DNetElementTimeStepId required to navigate the timestep server.
    /// </summary>
    public class Res1DNetElementTimeStepId
    {
        /// <summary>
        /// Holds Name once it has been built; the properties it is built from are only set in the
        /// constructor, so the cached string cannot go stale.
        /// </summary>
        private string _name;
        
        /// <summary>
        /// Instantiates a Res1DNetElementTimeStepId instance.
        /// </summary>
        /// <param name="type">Res1D element type</param>
        /// <param name="netElemId">Res1D object id</param>
        /// <param name="chainage">optional chainage for link type</param>
        public Res1DNetElementTimeStepId(Res1DNetElementType type, string netElemId, double? chainage = null)
        {
            Type = type;
            NetElemId = netElemId;
            Chainage = chainage;
        }

        /// <summary>
        /// Gets the complete ID string of the Res1DNetElementTimeStepId instance.
        /// </summary>
        public string Name
        {
            get
            {
                // Built on first read only. Chainage is formatted with the invariant culture, so
                // the decimal point is always '.', matching the invariant parsing in Parse. A null
                // chainage formats as nothing, which leaves a trailing ';'.
                if (string.IsNullOrEmpty(_name))
                {
                    switch (Type)
                    {
                        case Res1DNetElementType.Node:
                        case Res1DNetElementType.Catchment:
                            _name = string.Format(CultureInfo.InvariantCulture, "{0};{1}", Type, NetElemId);
                            break;
                        case Res1DNetElementType.Link:
                        case Res1DNetElementType.Pump:
                        case Res1DNetElementType.Weir:
                        case Res1DNetElementType.Valve:
                        case Res1DNetElementType.Orifice:
                            _name = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", Type, NetElemId, Chainage);
                            break;
                        default:
                            // Any other element type has no key form, so Name, ToString, Equals
                            // and GetHashCode all throw for it.
                            throw new Exception("Invalid type: " + Type);
                    }
                }
                return _name;
            }
        }

        /// <summary>
        /// Gets the 'Res1DNetElementType' type from the Res1DNetElementTimeStepId.
        /// </summary>
        public Res1DNetElementType Type { get; private set; }
        
        /// <summary>
        /// Gets the NetElemId from the Res1DNetElementTimeStepId.
        /// </summary>
        public string NetElemId { get; private set; }

        /// <summary>
        /// Gets the Chainage from the Res1DNetElementTimeStepId.
        /// </summary>
        public double? Chainage { get; private set; }

        /// <summary>
        /// Parses a 'Res1DNetElementTimeStepId' object from a string Id.
        /// </summary>
        /// <param name="id">unique string</param>
        /// <returns>Res1DNetElementTimeStepId</returns>
        public static Res1DNetElementTimeStepId Parse(string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            try
            {
                // 'Link;P1;12.5' splits into three parts and 'Node;N1' into two. A key with no
                // second part makes split[1] throw, and the catch below wraps that exception.
                string[] split = id.Split(';');

                // Enum.Parse is case-sensitive here, so 'node' fails; an unknown name throws and
                // is wrapped below.
                var type = (Res1DNetElementType) Enum.Parse(typeof (Res1DNetElementType), split[0]);
                var netElemId = split[1];
                var chainageString = string.Empty;
                // Only an exact third part counts as chainage; with two parts, or with more than
                // three, chainage stays empty.
                if (split.Length == 3) chainageString = split[2];
                switch (type)
                {
                    case Res1DNetElementType.Node:
                    case Res1DNetElementType.Catchment:
                        return new Res1DNetElementTimeStepId(type, netElemId);
                    case Res1DNetElementType.Link:
                    case Res1DNetElementType.Pump:
                    case Res1DNetElementType.Weir:
                    case Res1DNetElementType.Valve:
                    case Res1DNetElementType.Orifice:
                        // An empty or missing chainage gives none, as Name writes it; a
                        // non-numeric one throws here.
                        return new Res1DNetElementTimeStepId(type, netElemId, chainageString == string.Empty ? (double?)null : double.Parse(chainageString, CultureInfo.InvariantCulture));
                }

                throw new Exception("Invalid id: " + id);
            }
            catch (Exception e)
            {
                // Every failure inside the try, including this method's own exceptions, comes out
                // as an ArgumentException on 'id', with the cause kept as the inner exception.
                throw new ArgumentException("Could not parse time series id string '" + id + "'. A times series id has the following format:\n\n" +
                                            "<type>;<eumItem>\n" +
                                            "<type> is the res1d dataset type - either 'Node' or 'Link'\n" +
                                            "<netElemId> is string identifier for a specific quantity - e.g. 'Link_1'\n" +
                                            "Time step id example: Link;Link_1", "id", e);
            }
        }

        /// <summary>
        /// Two ids are equal when their Name strings match, so a Link at chainage 12.5 and the same
        /// Link with no chainage are different.
        /// </summary>
        public override bool Equals(object obj)
        {
            var timeStepId = obj as Res1DNetElementTimeStepId;
            return timeStepId == null 
                ? false 
                : Equals(Name, timeStepId.Name);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
