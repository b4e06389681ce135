using System;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// This class represents a Res1d Gis File.
    /// </summary>
    public class Res1DGisId
    {
        private readonly bool _isHeaderInfo;
        private readonly Res1DFeatureClassType _classType;

        /// <summary>
        /// Indicates the available RES1D dataset types that can be filtered by. </summary>
        public enum Res1DFeatureClassType
        {
            /// <summary> Hydrodynamic network nodes.</summary>
            Node,
            /// <summary> Hydrodynamic network pipes.</summary>
            Link,
            /// <summary> Hydrodynamic network structures.</summary>
            Structure,
            /// <summary> Cross sections of all branches.</summary>
            GridPoint,
            /// <summary> Runoff catchments.</summary>
            Catchment
        };

        /// <summary> Creates a new instance of a Res1DGisId </summary>
        public Res1DGisId()
        {
            _isHeaderInfo = true;
        }

        /// <summary>
        /// Creates a new instance of a Res1DGisId.
        /// </summary>
        /// <param name="classType">The classType of this instance.</param>
        public Res1DGisId(Res1DFeatureClassType classType)
        {
            _isHeaderInfo = false;
            _classType = classType;
        }

        /// <summary> True if header info, else false </summary>
        public bool IsHeaderInfo
        {
            get { return _isHeaderInfo; }
        }

        /// <summary>
        /// Gets the classType of this instance.
        /// </summary>
        public Res1DFeatureClassType ClassType
        {
            get { return _classType; }
        }

        /// <summary>
        /// Gets the name of the instance.
        /// </summary>
        public string Name
        {
            get 
            {
                // The header id takes precedence over the class type, which stays at its default
                // value for the parameterless constructor.
                if (_isHeaderInfo)
                    return "HeaderInfo";
                switch (_classType)
                {
                    case Res1DFeatureClassType.Node:
                    case Res1DFeatureClassType.Link:
                    case Res1DFeatureClassType.Structure:
                    case Res1DFeatureClassType.GridPoint:
                    case Res1DFeatureClassType.Catchment:
                        // Returns the enum member name unchanged, so the result round-trips
                        // through Parse, which uses Enum.Parse on the same text.
                        return String.Format(CultureInfo.InvariantCulture, "{0}", _classType);
                    default:
            		    // Only reachable for an integer cast to the enum that matches no declared
            		    // member.
            		    throw new NotImplementedException(String.Format("classType '{0}' is not implemented.", _classType));
		        }
            }
        }

        /// <summary>
        /// Two ids are equal when their names match, so every header id equals every other header
        /// id.
        /// </summary>
        public override bool Equals(object obj)
        {
            Res1DGisId res1DGisId = obj as Res1DGisId;
            // For a non-id argument the reference comparison of the base class applies, which
            // yields false for any other type.
            return res1DGisId == null
                ? base.Equals(obj)
                : Object.Equals(Name, res1DGisId.Name);
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, keeping both consistent for dictionary
            // and set use.
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Parses the specified Gis id string.
        /// </summary>
        /// <param name="id">String to parse</param>
        /// <returns>Parsed Gis Id type</returns>
        public static Res1DGisId Parse(string id)
        {
            Res1DGisId gisId;

            try
            {
                // The header id is matched before splitting because it is not a class type name.
                if (id == "HeaderInfo")
                {
                    return new Res1DGisId();
                }

                // Only the first ';'-separated segment is read; any further segments are ignored.
                var split = id.Split(';');
                // Enum.Parse is case-sensitive here and also accepts numeric strings such as "2",
                // which map to the member with that value.
                var classType = (Res1DFeatureClassType)Enum.Parse(typeof(Res1DFeatureClassType), split[0]);
                switch (classType)
                {
                    case Res1DFeatureClassType.Node:
                    case Res1DFeatureClassType.Link:
                    case Res1DFeatureClassType.Structure:
                    case Res1DFeatureClassType.GridPoint:
                    case Res1DFeatureClassType.Catchment:
                        gisId = new Res1DGisId(classType);
                        break;
                    default:
                        // Reached for a numeric string that is not a defined member, since
                        // Enum.Parse accepts any integer.
                        throw new NotImplementedException(String.Format("classType '{0}' is not implemented.", classType));
                }
            }
            catch (Exception e)
            {
                // Every failure, including a null id, is rethrown as ArgumentException with the
                // original exception kept as the inner exception.
                throw new ArgumentException("Could not parse Gis id string '" + id + "'. A Gis id has the following format:\n\n" +
                                            "'HeaderInfo' " +
                                            "or<classType> is the res1d dataset classType - either 'Node', 'Catchment', 'Link', Structure or GridPoint\n" +
                                            "Gis id example: node", "id", e);
            }
            return gisId;
        }
    }
}
