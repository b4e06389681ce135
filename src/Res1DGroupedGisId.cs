using System;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// The Res1D grouped gis id.<br/>
    /// It contains relative file path and Res1D feature class type.
    /// </summary>
    public class Res1DGroupedGisId : BaseGroupedFileEntityId
    {
        /// <summary>
        /// Fixed at construction, so Name and ClassType always report the class type the instance
        /// was built or parsed with.
        /// </summary>
        private readonly Res1DGisId.Res1DFeatureClassType _classType;

        /// <summary>
        /// Constructs an instance of the Res1DGroupedGisId class
        /// </summary>
        /// <param name="relativeFilePath">The relative file path.</param>
        /// <param name="classType">The Res1D feature class type.</param>
        public Res1DGroupedGisId(string relativeFilePath, Res1DGisId.Res1DFeatureClassType classType) : base(relativeFilePath, null)
        {
            _classType = classType;
        }

        /// <summary>
        /// Gets the identifier, e.g. 'path;Node' where 'path' is the file path and 'Node' is the Res1D feature class type.
        /// </summary>
        public override string Name
        {
            get
            {
                var classType = _classType;
                switch (classType)
                {
                    case Res1DGisId.Res1DFeatureClassType.Node:
                    case Res1DGisId.Res1DFeatureClassType.Link:
                    case Res1DGisId.Res1DFeatureClassType.Structure:
                    case Res1DGisId.Res1DFeatureClassType.GridPoint:
                    case Res1DGisId.Res1DFeatureClassType.Catchment:
                        // Invariant culture keeps the text the same on every machine, so Parse can
                        // read it back. The enum prints by its member name, e.g. 'Node' gives
                        // 'path;Node'.
                        return string.Format(CultureInfo.InvariantCulture, "{0};{1}", FileName, _classType);
                    default:
                        // Any class type outside the five listed fails here when Name is read, not
                        // when the instance is built.
                        throw new NotImplementedException(string.Format("classType '{0}' is not implemented.", _classType));
                }
            }
        }

        /// <summary>
        /// Gets the Res1D feature class type
        /// </summary>
        public Res1DGisId.Res1DFeatureClassType ClassType
        {
            get { return _classType; }
        }

        /// <summary>
        /// Parses an identifier to an instance of the Res1DGroupedGisId class.
        /// </summary>
        /// <param name="id">The gis identifier.</param>
        /// <returns>The Res1D grouped gis id.</returns>
        /// <exception cref="ArgumentException">Thrown when a gis id could not be parsed.</exception>
        public static Res1DGroupedGisId Parse(string id)
        {
            try
            {
                // Only the first two fields are read and any further fields are ignored. A string
                // with no ';' leaves index 1 out of range, which the catch below turns into an
                // ArgumentException.
                var tacAndClassType = id.Split(';');
                var path = tacAndClassType[0];
                // Enum.Parse is case-sensitive here, so 'node' fails. A numeric string that names
                // no member still parses, and then the switch rejects it.
                var classType = (Res1DGisId.Res1DFeatureClassType)Enum.Parse(typeof(Res1DGisId.Res1DFeatureClassType), tacAndClassType[1]);

                var eid = classType;
                switch (eid)
                {
                    case Res1DGisId.Res1DFeatureClassType.Node:
                    case Res1DGisId.Res1DFeatureClassType.Link:
                    case Res1DGisId.Res1DFeatureClassType.Structure:
                    case Res1DGisId.Res1DFeatureClassType.GridPoint:
                    case Res1DGisId.Res1DFeatureClassType.Catchment:
                        return new Res1DGroupedGisId(path, classType);
                    default:
                        throw new NotImplementedException(string.Format("classType '{0}' is not implemented.", classType));
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Could not parse Gis id string '" + id + "'. A Gis id has the following format:\n\n" +
                                                  "<path>;<classType>\n\n" +
                                                  "<path> is the relative file path - e.g. data/cali/Exam6Base.res1d\n" +
                                                  "<classType> is the res1d dataset classType - either " +
                                                  "'Node', 'Catchment', 'Link', Structure or GridPoint\n" +
                                                  "Gis id example: data/cali/Exam6Base.res1d;node", "id", ex);
            }
        }
    }
}
