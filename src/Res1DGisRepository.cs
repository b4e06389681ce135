/*
 * Publishes the contents of one result file as GIS feature collections: nodes, non-structure
 * reaches (links), structure reaches, grid points and catchments. The constructor checks the file
 * path and extension once. After that, every query goes through _GetResultData, which loads the
 * file on first use and keeps it in a dictionary keyed by path; that dictionary may be shared with
 * other instances. Get parses the id and builds the single collection for its class, or a
 * header-info sample of each element kind's quantities. GetAll and GetIds go through
 * GetGisFeatures, which builds one collection for each class present in the file. Derived results
 * hang off the loaded data and are set up from _GetResultData or AddDerivedResults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    ///     Repository of GIS elements in a Res1D result file.
    /// </summary>
    /// <example>
    ///     <code source="..\Documentation\Examples\Repositories\Res1DGisRepository_Examples.cs" region="GetAll" language="CS" title="Illustrates the use of the repository. Get all features in the repository." />
    ///     <code source="..\Documentation\Examples\Repositories\Res1DGisRepository_Examples.cs" region="Get" language="CS" title="Illustrates the use of the repository. Get all features specified by the given Id." />
    /// </example>
    public class Res1DGisRepository : BaseGisRepository<string>
    {
        /// <summary>
        /// Loaded result data keyed by the exact file-path string. When the caller passes in a
        /// dictionary, every instance holding it sees entries added by the others. Entries are only
        /// ever added here, never removed.
        /// </summary>
        private readonly Dictionary<string, ResultData> _resultDataCache;
        /// <summary>
        /// Path taken from the connection and checked for existence at construction; every load
        /// uses it as the cache key.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// The extension as given by the connection, or its lower-case form when only that matches.
        /// _GetResultData strips the dots from it to form the bridge name.
        /// </summary>
        private readonly string _fileExtension;
        
        /// <summary>
        /// Created on the first load of a result file into the cache by this instance, when
        /// EnableDerivedData is set at that moment, or else by AddDerivedResults.
        /// </summary>
        private Res1DDerivedData _derivedResults;
        /// <summary>
        /// Uses the default case-sensitive string comparer, so the constructor needs a second,
        /// lower-case lookup to accept ".RES1D" and similar spellings.
        /// </summary>
        private readonly HashSet<string> _supportedFileFormats = new HashSet<string> { ".res11", ".res1d", ".prf", ".crf" };

        /// <summary>
        ///     Initializes a new instance of the <see cref="Res1DGisRepository" /> class with a specified connection string.
        /// </summary>
        /// <param name="connectionString">The connection string for the repository</param>
        public Res1DGisRepository(string connectionString): this(connectionString,null)
        {
        }

        /// <summary>
        /// Starts out as the connection's flag. It is read both here and in _GetResultData, so
        /// changing it before the first query changes whether loading creates derived data.
        /// </summary>
        public bool EnableDerivedData { get; set; }

        /// <summary>
        /// Passing null forwards null to the derived data, which the load step does on the first
        /// load. Nothing happens while EnableDerivedData is false. The file is loaded if needed.
        /// </summary>
        public void AddDerivedResults(List<IQuantity> quantities = null)
        {
            // When _derivedResults already exists, the existing instance receives the quantities
            // and the file is not read again. Otherwise the file is loaded, or taken from the
            // cache, to build one.
            if (EnableDerivedData)
            {
                (_derivedResults ??= new Res1DDerivedData(_GetResultData(_filePath))).EnableDerivedData(quantities);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Res1DGisRepository" /> class with a specified connection string and
        ///     ResultData cache.
        /// </summary>
        /// <param name="connectionString">The connection string for the repository</param>
        /// <param name="externalCache">External cache for speed up</param>
        public Res1DGisRepository(string connectionString, Dictionary<string, ResultData> externalCache)
        {

            // The connection string is parsed into a path, an extension, a file flag and a
            // derived-data flag; those are the only parts used here.
            var connection = new Res1DConnection(connectionString);

            _fileExtension = connection.FileExtension;
            _filePath = connection.Path;

            // Computed before validation so the fallback extension check can reuse it.
            var lowerExtension = _fileExtension.ToLower();

            // Existence is checked before the extension, so a missing file is reported as missing
            // even when its extension is also unsupported.
            if (!(connection.IsFile && File.Exists(_filePath)))
            {
                throw new ArgumentException(string.Format("File '{0}' does not exist.", _filePath));
            }

            // Example: ".RES1D" is not in the set, but ".res1d" is, so _fileExtension becomes
            // ".res1d". ".txt" fails both checks and the exception reports the text as given.
            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                // Case insensitive check for supported extensions
                if (_supportedFileFormats.Contains(lowerExtension))
                {
                    // Accept using lower case version instead
                    _fileExtension = lowerExtension;
                }
                else
                {
                    throw new NotSupportedException(string.Format("File format '{0}' is not supported.", _fileExtension));
                }
            }

            // A null cache gives this instance a private dictionary. The field is assigned only
            // after validation passes, so a rejected file never touches a shared cache.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();
            // Set last. Whether the first load creates derived data depends on this value at query
            // time, not at construction.
            EnableDerivedData = connection.EnableDerivedData;
        }

        /// <summary>
        ///     Check if features of the given Id exists.
        /// </summary>
        /// <param name="id">The Id of the feature collection in the form "FeatureClassType-Id".</param>
        /// <returns>True if features are found.</returns>
        public override bool Contains(string id)
        {
            // Only ClassType is used here; the parsed name and the header-info flag have no effect
            // on the answer.
            var gisId = Res1DGisId.Parse(id);

            var filePath = _filePath;
            // Returns false rather than letting _GetResultData throw FileNotFoundException when
            // the file has gone since construction.
            if (!File.Exists(filePath))
            {
                return false;
            }

            // May trigger the first load of the file, with its derived-data setup.
            var res1d = _GetResultData(filePath);


            switch (gisId.ClassType)
            {
                case Res1DGisId.Res1DFeatureClassType.Node:
                    // True as soon as the file holds at least one node.
                    return res1d.Nodes != null && res1d.Nodes.Count > 0;
                case Res1DGisId.Res1DFeatureClassType.Link:
                    if (res1d.Reaches != null)
                    {
                        // Link and Structure split the reach list on IsStructureReach. A file
                        // holding only structure reaches answers false for Link and true for
                        // Structure.
                        return res1d.Reaches.Find(item => !item.IsStructureReach) != null;
                    }
                    return false;
                case Res1DGisId.Res1DFeatureClassType.Structure:
                    if (res1d.Reaches != null)
                    {
                        return res1d.Reaches.Find(item => item.IsStructureReach) != null;
                    }
                    return false;
                case Res1DGisId.Res1DFeatureClassType.Catchment:
                    return res1d.Catchments != null && res1d.Catchments.Count > 0;
                case Res1DGisId.Res1DFeatureClassType.GridPoint:
                    // Any reach counts here, structure or not, because the grid-point collection
                    // emits the points of both kinds.
                    return res1d.Reaches != null && res1d.Reaches.Count > 0;
            }
            // Reached only for class types without a case above.
            throw new NotImplementedException(string.Format("classType '{0}' is not implemented.", gisId.ClassType)); 
        }

        #region Query util methods

        /// <summary>
        /// Builds a sample collection for a header-info id. It holds one Global feature when global
        /// items exist, the first node, the first non-structure reach, the first reach of each
        /// distinct structure type and the first catchment. Geometries are placeholders: a point at
        /// the origin, or an empty line string or polygon, so only the attributes carry
        /// information. The requested name serves as both the id and the name of the collection.
        /// </summary>
        private FeatureCollection<string> GetHeaderInfo(ResultData resultData, string name)
        {
            var numOfTimeSteps = resultData.Bridge.NumberOfTimeSteps;
            // The time range, step count and delete value go into collection metadata. This lets a
            // caller read the time-axis facts from the header response without fetching a data
            // collection.
            var headerInfo = new FeatureCollection<string>(name, name)
            {
                Metadata =
                {
                    {"StartTime", resultData.StartTime},
                    {"EndTime", resultData.EndTime},
                    {"NumOfTimeSteps", numOfTimeSteps},
                    {"DeleteValue", resultData.DeleteValue}
                }
            };

            Feature feature;

            //Add all the global data items associated to the special node 0
            if (resultData.GlobalData.DataItems.Count > 0)
            {
                // Global items have no location, so the feature sits at the origin and carries the
                // ID "Global".
                feature = new Feature(new Point(new Position(0, 0)));

                feature.AttributeValues.Add("ID", "Global");
                var glDataItems = new IQuantity[resultData.GlobalData.DataItems.Count];
                for (var i = 0; i < resultData.GlobalData.DataItems.Count; i++)
                {
                    glDataItems[i] = resultData.GlobalData.DataItems[i].Quantity;
                }
                feature.AttributeValues.Add("ElementType", Res1DNetElementType.Global);
                feature.AttributeValues.Add("Quantities", glDataItems);
                headerInfo.Features.Add(feature);
            }

            //Add the global data items associated to the first node
            foreach (var resultDataNode in resultData.Nodes)
            {
                // The loop ends with a break, so only the first node is sampled.
                feature = new Feature(new Point(new Position(0, 0)));

                feature.AttributeValues.Add("ID", resultDataNode.Id);

                var dataItems = new IQuantity[resultDataNode.DataItems.Count];
                // A jagged array parallel to dataItems. Entry i holds what
                // DerivedDependentHDQuantityForNode returns for quantity i, and it is stored under
                // "IsDerived".
                var derivedData = new IQuantity[resultDataNode.DataItems.Count][];
                for (var i = 0; i < resultDataNode.DataItems.Count; i++)
                {
                    dataItems[i] = resultDataNode.DataItems[i].Quantity;
                    derivedData[i] = Res1DDerivedData.DerivedDependentHDQuantityForNode(dataItems[i]);
                }

                feature.AttributeValues.Add("ElementType", Res1DNetElementType.Node);
                feature.AttributeValues.Add("Quantities", dataItems);
                feature.AttributeValues.Add("IsDerived", derivedData);
                headerInfo.Features.Add(feature);
                break;
            }

            //Add all the global data items associated to the link
            foreach (var resultDataReach in resultData.Reaches)
            {
                // Structure reaches are skipped here; this loop samples only the first ordinary
                // reach and then breaks.
                if (resultDataReach.IsStructureReach)
                {
                    continue;
                }

                // An empty line string: the header sample carries no coordinates.
                var position = new LineString();
                feature = new Feature(position);

                feature.AttributeValues.Add("ID", resultDataReach.Id);

                var dataItems = new IQuantity[resultDataReach.DataItems.Count];
                var derivedData = new IQuantity[resultDataReach.DataItems.Count][];
                for (var i = 0; i < resultDataReach.DataItems.Count; i++)
                {
                    dataItems[i] = resultDataReach.DataItems[i].Quantity;
                    derivedData[i] = Res1DDerivedData.DerivedDependentHDQuantityForReach(dataItems[i]);
                }

                feature.AttributeValues.Add("ElementType", Res1DNetElementType.Link);
                feature.AttributeValues.Add("Quantities", dataItems);
                feature.AttributeValues.Add("IsDerived", derivedData);
                headerInfo.Features.Add(feature);
                break;
            }

            //Add all the global data items associated to the first structure of each type
            var structuresIncluded = new HashSet<Res1DNetElementType>();

            // Each structure reach is classified by its first structure grid point. A type that
            // has already been sampled is skipped, so every sampled structure type appears once.
            foreach (var resultDataReach in resultData.Reaches)
            {
                if (!resultDataReach.IsStructureReach)
                {
                    continue;
                }

                // Reaches whose structure grid points are missing, or whose type name is not
                // mapped, come back as Link and are not sampled as structures.
                var elementType = GetNetElementType(resultDataReach.GridPoints);
                if (elementType == Res1DNetElementType.Link)
                {
                    continue;
                }

                //already included?
                if (structuresIncluded.Contains(elementType))
                {
                    continue;
                }

                structuresIncluded.Add(elementType);

                var position = new LineString();
                feature = new Feature(position);

                feature.AttributeValues.Add("ID", resultDataReach.Id);

                var dataItems = new IQuantity[resultDataReach.DataItems.Count];
                var derivedData = new IQuantity[resultDataReach.DataItems.Count][];
                for (var i = 0; i < resultDataReach.DataItems.Count; i++)
                {
                    dataItems[i] = resultDataReach.DataItems[i].Quantity;
                    derivedData[i] = Res1DDerivedData.DerivedDependentHDQuantityForReach(dataItems[i]);
                }

                feature.AttributeValues.Add("ElementType", elementType);
                feature.AttributeValues.Add("Quantities", dataItems);
                feature.AttributeValues.Add("IsDerived", derivedData);
                // M1DStructureTypeToNetElementType yields only four structure types besides Link:
                // Pump, Weir, Valve and Orifice. Once the set holds four, nothing further can be
                // added, so the scan stops.
                headerInfo.Features.Add(feature);

                //break after reaching 4 included structures
                if (structuresIncluded.Count == 4) break;
            }

            //Add all the global data items associated to the catchment
            foreach (var resultDataCatchment in resultData.Catchments)
            {
                // Only the first catchment is sampled, as an empty polygon. Catchments get no
                // "IsDerived" entry, unlike nodes and reaches.
                var polygon = new Polygon();
                feature = new Feature(polygon);

                feature.AttributeValues.Add("ID", resultDataCatchment.Id);
                var dataItems = new IQuantity[resultDataCatchment.DataItems.Count];
                for (var i = 0; i < resultDataCatchment.DataItems.Count; i++)
                {
                    dataItems[i] = resultDataCatchment.DataItems[i].Quantity;
                }

                feature.AttributeValues.Add("ElementType", Res1DNetElementType.Catchment);
                feature.AttributeValues.Add("Quantities", dataItems);
                headerInfo.Features.Add(feature);
                break;
            }
            // May return a collection with no features; Get turns that case into an empty Maybe.
            return headerInfo;
        }

        #endregion

        #region IRepositoryR<FeatureCollection<string>,string> members

        /// <summary>
        ///     Gets a specified resource from the repository.
        /// </summary>
        /// <param name="id">The Id which identifies the resource.</param>
        /// <returns>The specified resource.</returns>
        public override Maybe<FeatureCollection<string>> Get(string id)
        {
            // Same as asking without associations.
            return Get(id, false);
        }

        /// <summary>
        ///     Gets a specified resource from the repository.
        /// </summary>
        /// <param name="id">The Id which identifies the resource.</param>
        /// <param name="associations">Include associations for Nodes (upstream and downstream Node and Link).</param>
        /// <returns>The specified resource.</returns>
        public override Maybe<FeatureCollection<string>> Get(string id, bool associations)
        {
            // The header-info flag is checked before ClassType, so a header id never reaches the
            // class switch.
            var gisId = Res1DGisId.Parse(id);

            // Unlike Contains, a missing file throws FileNotFoundException here.
            var res1d = _GetResultData(_filePath);
            if (gisId.IsHeaderInfo)
            {
                var headerInfo = GetHeaderInfo(res1d, gisId.Name);

                // An empty sample becomes an empty Maybe rather than a collection with no
                // features.
                return headerInfo.Features.Any() ? headerInfo.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
            }

            FeatureCollection<string> res1DFeature;
            Feature feature;

            switch (gisId.ClassType)
            {
                #region Node
                case Res1DGisId.Res1DFeatureClassType.Node:
                    // The collection id is the full requested id string, while GetGisFeatures uses
                    // the re-serialised Res1DGisId.
                    res1DFeature = new FeatureCollection<string>(id, gisId.Name);
                    foreach (var node in res1d.Nodes)
                    {
                        // Nodes are placed by their X and Y coordinates only.
                        feature = new Feature(new Point(new Position(node.XCoordinate, node.YCoordinate)));

                        feature.AttributeValues.Add("ID", node.Id);

                        var dataItems = new IQuantity[node.DataItems.Count];
                        for (var i = 0; i < node.DataItems.Count; i++)
                        {
                            dataItems[i] = node.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        // Adds type-specific attributes only for manholes, basins and outlets;
                        // other nodes keep just ID and Quantities.
                        if (associations)
                        {
                            _GetNodeAssociations(node, feature);
                        }
                        res1DFeature.Features.Add(feature);
                    }

                    // An empty node list yields an empty Maybe.
                    return res1DFeature.Features.Any() ? res1DFeature.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
                #endregion
                #region Link
                case Res1DGisId.Res1DFeatureClassType.Link:
                    res1DFeature = new FeatureCollection<string>(id, gisId.Name);

                    foreach (var reach in res1d.Reaches)
                    {
                        // Links are the non-structure reaches; the Structure case below takes the
                        // rest.
                        if (reach.IsStructureReach) { continue; }

                        var position = new LineString();
                        // The line geometry follows the digitised points, with Z, not the
                        // computational grid points.
                        foreach (var digiPoint in reach.DigiPoints)
                        {
                            position.Coordinates.Add(new Position(digiPoint.X, digiPoint.Y, digiPoint.Z));
                        }

                        feature = new Feature(position);

                        feature.AttributeValues.Add("ID", reach.Id);
                        feature.AttributeValues.Add("Name", reach.Name);
                        // Gives the number of points the GridPoint collection emits for this
                        // reach, under GridIndex 0 to count minus 1.
                        feature.AttributeValues.Add("GridPointsCount", reach.GridPoints.Count);

                        var dataItems = new IQuantity[reach.DataItems.Count];
                        for (var i = 0; i < reach.DataItems.Count; i++)
                        {
                            dataItems[i] = reach.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        if (associations)
                        {
                            // The node list is needed to turn the reach's start and end indices
                            // into node IDs.
                            _GetReachAssociations(reach, res1d.Nodes, feature);
                        }

                        res1DFeature.Features.Add(feature);
                    }

                    return res1DFeature.Features.Any() ? res1DFeature.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
                #endregion
                #region Structure
                case Res1DGisId.Res1DFeatureClassType.Structure:
                    res1DFeature = new FeatureCollection<string>(id, gisId.Name);

                    foreach (var reach in res1d.Reaches)
                    {
                        if (!reach.IsStructureReach) { continue; }

                        var position = new LineString();
                        foreach (var digiPoint in reach.DigiPoints)
                        {
                            position.Coordinates.Add(new Position(digiPoint.X, digiPoint.Y, digiPoint.Z));
                        }

                        feature = new Feature(position);

                        feature.AttributeValues.Add("ID", reach.Id);
                        feature.AttributeValues.Add("Name", reach.Name);
                        feature.AttributeValues.Add("GridPointsCount", reach.GridPoints.Count);
                        // Comes from the first structure grid point of the reach; it is Link when
                        // no structure grid point exists or the type name is not mapped.
                        feature.AttributeValues.Add("ReachType", GetNetElementType(reach.GridPoints));

                        var dataItems = new IQuantity[reach.DataItems.Count];
                        for (var i = 0; i < reach.DataItems.Count; i++)
                        {
                            dataItems[i] = reach.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        if (associations)
                        {
                            _GetReachAssociations(reach, res1d.Nodes, feature);
                        }

                        res1DFeature.Features.Add(feature);
                    }

                    return res1DFeature.Features.Any() ? res1DFeature.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
                #endregion
                #region Grid point (station)
                case Res1DGisId.Res1DFeatureClassType.GridPoint:
                    res1DFeature = new FeatureCollection<string>(id, gisId.Name);

                    foreach (var reach in res1d.Reaches)
                    {
                        // Worked out once per reach. Ordinary reaches are labelled Link without
                        // scanning their points.
                        var featureType = reach.IsStructureReach ? GetNetElementType(reach.GridPoints) : Res1DNetElementType.Link;
                        
                        //Loop through all gridpoints
                        for (int i = 0, iMax = reach.GridPoints.Count; i < iMax; i++)
                        {
                            // Every grid point of every reach becomes its own point feature, so a
                            // reach with 5 points adds 5 features.
                            var gridpoint = reach.GridPoints[i];

                            feature = new Feature(new Point(new Position(gridpoint.X, gridpoint.Y, gridpoint.Z)));

                            // ID is the reach id shared by all of its points; ID and GridIndex
                            // together identify one point.
                            feature.AttributeValues.Add("ID", reach.Id);
                            feature.AttributeValues.Add("GridIndex",i);
                            feature.AttributeValues.Add("Name", reach.Name);
                            // Grid points must be Res1DGridPoint instances; the cast throws
                            // InvalidCastException otherwise.
                            feature.AttributeValues.Add("Type", ((Res1DGridPoint) gridpoint).PointType.ToString());
                            feature.AttributeValues.Add("ReachType", featureType);
                            feature.AttributeValues.Add("Chainage",gridpoint.Chainage);

                            var dataItems = new List<IQuantity>();
                            foreach (var dataItem in reach.DataItems)
                            {
                                // A reach quantity is listed at a point only when its IndexList
                                // contains that point's index. Example: IndexList {0, 2, 4} on a
                                // 5-point reach lists the quantity at points 0, 2 and 4 but not at
                                // 1 or 3.
                                if (Array.IndexOf(dataItem.IndexList, i) != -1)
                                {
                                    dataItems.Add(dataItem.Quantity);
                                }
                            }

                            feature.AttributeValues.Add("Quantities", dataItems.ToArray());
                            res1DFeature.Features.Add(feature);
                        }
                    }

                    return res1DFeature.Features.Any() ? res1DFeature.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
                #endregion
                #region Catchment
                case Res1DGisId.Res1DFeatureClassType.Catchment:
                    res1DFeature = new FeatureCollection<string>(id, gisId.Name);

                    foreach (var catchment in res1d.Catchments)
                    {
                        BaseGeometry geometry;
                        // The geometry kind is chosen from the shape's element geometry; any kind
                        // not listed skips the catchment.
                        switch (catchment.Shape.ElmtGeometry)
                        {
                            case ElementGeometry.Point:
                                // A point catchment uses vertex 0 of element 0, with X and Y only.
                                var coord = ((IElementDefinitions) catchment.Shape)[0].GetVertex(0);
                                geometry = new Point(new Position(coord.X, coord.Y));
                                break;
                            case ElementGeometry.LineString:
                                // The vertices of all elements are joined into one line string.
                                // Elements of 3 and 2 vertices give 5 coordinates.
                                geometry = new LineString();
                                foreach (var lineElement in catchment.Shape)
                                {
                                    for (var i = 0; i < lineElement.VertexCount(); i++)
                                    {
                                        var point = lineElement.GetVertex(i);
                                        geometry.Coordinates.Add(new Position(point.X, point.Y, point.Z));
                                    }
                                }
                                break;
                            case ElementGeometry.Polygon:
                            case ElementGeometry.OuterPolygon:
                                // Each shape element becomes its own coordinate ring in the
                                // polygon, in element order.
                                geometry = new Polygon();
                                foreach (var polyElement in catchment.Shape)
                                {
                                    var positionArray = new List<Position>(polyElement.VertexCount());
                                    for (var i = 0; i < polyElement.VertexCount(); i++)
                                    {
                                        var vertex = polyElement.GetVertex(i);
                                        positionArray.Add(new Position(vertex.X, vertex.Y, vertex.Z));
                                    }
                                    ((Polygon)geometry).Coordinates.Add(positionArray);
                                }
                                break;
                            default:
                                // Inside the switch, continue moves the foreach on, so the
                                // catchment gets no feature at all.
                                continue;
                        }

                        feature = new Feature(geometry);

                        feature.AttributeValues.Add("ID", catchment.Id);

                        var dataItems = new IQuantity[catchment.DataItems.Count];
                        for (var i = 0; i < catchment.DataItems.Count; i++)
                        {
                            dataItems[i] = catchment.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        if (associations)
                        {
                            // Here Area and Centroid are added only when associations are
                            // requested; GetGisFeatures always adds them.
                            feature.AttributeValues.Add("Area", catchment.Area);
                            feature.AttributeValues.Add("Centroid", catchment.CenterPoint);
                        }

                        res1DFeature.Features.Add(feature);
                    }
                    return res1DFeature.Features.Any() ? res1DFeature.ToMaybe() : Maybe.Empty<FeatureCollection<string>>();
                #endregion
                default:
                    // Class types without a case yield null rather than an empty Maybe.
                    return null;
            }
        }

        /// <summary>
        ///     Gets a specified resource from the repository.
        /// </summary>
        /// <param name="id">The Id which identifies the resource.</param>
        /// <param name="filter">Filter of the collection, not used in this implementation</param>
        /// <param name="associations">Include associations for Nodes (upstream and downstream Node and Link).</param>
        /// <returns>The specified resource.</returns>
        public override Maybe<FeatureCollection<string>> Get(string id, IEnumerable<QueryCondition> filter, bool associations)
        {
            // The filter is ignored; the result depends only on the id and the associations flag.
            return Get(id, associations);
        }

        /// <summary>
        ///     Gets all FeatureCollections.
        /// </summary>
        /// <returns>All FeatureCollections</returns>
        public override IEnumerable<FeatureCollection<string>> GetAll()
        {
            // Full features with all association attributes, one collection per class present in
            // the file.
            return GetGisFeatures(false);
        }

        /// <summary>
        ///     Gets all FeatureCollection Ids.
        /// </summary>
        /// <returns>All FeatureCollection Id.</returns>
        public override IEnumerable<string> GetIds()
        {
            // With nameOnly set, each collection is built without features, and only its id is
            // kept. ToArray reads the file once, at call time.
            return GetGisFeatures(true).Select(e => e.Id).ToArray();
        }

        #endregion

        /// <summary>
        /// Types are tried in order: manhole, then basin, then outlet. The first match adds its
        /// attributes and returns, and a node of any other type gains nothing.
        /// </summary>
        private void _GetNodeAssociations(IRes1DNode node, Feature feature)
        {
            var manhole = node as IRes1DManhole;
            if (manhole != null)
            {
                feature.AttributeValues.Add("Type", "Manhole");
                feature.AttributeValues.Add("Diameter", manhole.Diameter);
                feature.AttributeValues.Add("GroundLevel", manhole.GroundLevel);
                feature.AttributeValues.Add("BottomLevel", manhole.BottomLevel);
                feature.AttributeValues.Add("CriticalLevel", manhole.CriticalLevel);
                return;
            }

            var basin = node as IRes1DBasin;
            if (basin != null)
            {
                feature.AttributeValues.Add("Type", "Basin");
                feature.AttributeValues.Add("GroundLevel", basin.GroundLevel);
                feature.AttributeValues.Add("BottomLevel", basin.BottomLevel);
                feature.AttributeValues.Add("CriticalLevel", basin.CriticalLevel);
                return;
            }

            var outlet = node as IRes1DOutlet;
            if (outlet != null)
            {
                feature.AttributeValues.Add("Type", "Outlet");
                feature.AttributeValues.Add("GroundLevel", outlet.GroundLevel);
                feature.AttributeValues.Add("BottomLevel", outlet.BottomLevel);
            }
        }

        /// <summary>
        /// Adds the length, the end node IDs, a cross-section or topography description, and the up
        /// and down levels. The reach must have at least one grid point when TopoID is empty, and
        /// at least one digi point, because First and Last throw on empty sequences.
        /// </summary>
        private void _GetReachAssociations(IRes1DReach reach, IRes1DNodes nodes, Feature feature)
        {
            feature.AttributeValues.Add("Length", reach.Length);

            // An index outside the node list, such as -1, leaves FromNodeID out rather than
            // failing.
            if (reach.StartNodeIndex >= 0 && reach.StartNodeIndex < nodes.Count)
            {
                feature.AttributeValues.Add("FromNodeID", nodes[reach.StartNodeIndex].Id);
            }

            // Same range check for the downstream end; a missing index simply leaves ToNodeID out.
            if (reach.EndNodeIndex >= 0 && reach.EndNodeIndex < nodes.Count)
            {
                feature.AttributeValues.Add("ToNodeID", nodes[reach.EndNodeIndex].Id);
            }

            // Without a topography id, the first grid point's cross-section describes the reach.
            // This applies only to ordinary reaches whose first point is an IRes1DHGridPoint.
            if (string.IsNullOrEmpty(reach.TopoID))
            {
                var gridpoints = reach.GridPoints;
                // Only the first grid point is examined, so a reach whose section changes along
                // its length is described by its upstream section.
                var firstGridpoint = gridpoints.First() as IRes1DHGridPoint;
                if (firstGridpoint != null && !reach.IsStructureReach)
                {
                    // Circular sections add a diameter; rectangular ones add width and height;
                    // open or closed polygon sections add the section ID. Any other section type
                    // adds no Type at all.
                    if (firstGridpoint.CrossSection is IRes1DCircularCrossSection)
                    {
                        feature.AttributeValues["Type"] = "Circular";
                        var crs = (IRes1DCircularCrossSection)firstGridpoint.CrossSection;
                        feature.AttributeValues["Diameter"] = crs.Diameter;
                    }
                    else if (firstGridpoint.CrossSection is IRes1DRectangularCrossSection)
                    {
                        feature.AttributeValues["Type"] = "Rectangular";
                        var crs = (IRes1DRectangularCrossSection)firstGridpoint.CrossSection;
                        feature.AttributeValues["Width"] = crs.Width;
                        feature.AttributeValues["Height"] = crs.Height;
                    }
                    else if (firstGridpoint.CrossSection is IRes1DOpenCrossSection
                        || firstGridpoint.CrossSection is IRes1DClosedPolygonCrossSection)
                    {
                        feature.AttributeValues["Type"] = "CRS";
                        feature.AttributeValues["CrsID"] = firstGridpoint.CrossSection.ID;
                    }
                }
            }
            else
            {
                // A reach with a topography id is labelled "Topo", and no cross-section is read.
                feature.AttributeValues["Type"] = "Topo";
                feature.AttributeValues["TopoID"] = reach.TopoID;
            }

            // The levels are the Z of the first and last digi points. A reach with a single digi
            // point gets the same up and down level.
            feature.AttributeValues["UpLevel"] = reach.DigiPoints.First().Z;
            feature.AttributeValues["DownLevel"] = reach.DigiPoints.Last().Z;
        }

        /// <summary>
        /// Builds the collections in a fixed order: Node, Link, Structure, GridPoint, Catchment. A
        /// class is included only when the file holds at least one element of it. With nameOnly,
        /// the collections are returned with their id and name but no features.
        /// </summary>
        internal IEnumerable<FeatureCollection<string>> GetGisFeatures(bool nameOnly = false)
        {
            var res = new List<FeatureCollection<string>>();
            var res1d = _GetResultData(_filePath);

            #region Nodes
            if (res1d.Nodes != null && res1d.Nodes.Count > 0)
            {
                var gisId = new Res1DGisId(Res1DGisId.Res1DFeatureClassType.Node);
                // The id comes from serialising a Res1DGisId for the class, so it can be passed
                // back to Get.
                var featureCollection = new FeatureCollection<string>(gisId.ToString(), gisId.Name);
                if (!nameOnly)
                {
                    foreach (var node in res1d.Nodes)
                    {
                        var feature = new Feature(new Point(new Position(node.XCoordinate, node.YCoordinate)));

                        feature.AttributeValues.Add("ID", node.Id);

                        var dataItems = new IQuantity[node.DataItems.Count];
                        for (var i = 0; i < node.DataItems.Count; i++)
                        {
                            dataItems[i] = node.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        // Association attributes are always included here, whatever the caller
                        // wants.
                        _GetNodeAssociations(node, feature);
                        featureCollection.Features.Add(feature);
                    }
                }

                res.Add(featureCollection);
            }
            #endregion
            #region Link
            // Included only when at least one non-structure reach exists, mirroring Contains.
            if (res1d.Reaches != null && res1d.Reaches.Find(item => !item.IsStructureReach) != null)
            {
                var gisId = new Res1DGisId(Res1DGisId.Res1DFeatureClassType.Link);
                var featureCollection = new FeatureCollection<string>(gisId.ToString(), gisId.Name);
                if (!nameOnly)
                {
                    foreach (var reach in res1d.Reaches)
                    {
                        if (reach.IsStructureReach) { continue; }

                        var position = new LineString();
                        foreach (var digiPoint in reach.DigiPoints)
                        {
                            position.Coordinates.Add(new Position(digiPoint.X, digiPoint.Y, digiPoint.Z));
                        }

                        var feature = new Feature(position);
                        
                        feature.AttributeValues.Add("ID", reach.Id);
                        feature.AttributeValues.Add("Name", reach.Name);
                        feature.AttributeValues.Add("GridPointsCount", reach.GridPoints.Count);

                        var dataItems = new IQuantity[reach.DataItems.Count];
                        for (var i = 0; i < reach.DataItems.Count; i++)
                        {
                            dataItems[i] = reach.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        // Reach associations are always added, so every reach here needs digi
                        // points and, without a TopoID, grid points.
                        _GetReachAssociations(reach, res1d.Nodes, feature);
                        featureCollection.Features.Add(feature);
                    }
                }

                res.Add(featureCollection);
            }
            #endregion
            #region Structure
            // Included only when at least one structure reach exists.
            if (res1d.Reaches != null && res1d.Reaches.Find(item => item.IsStructureReach) != null)
            {
                var gisId = new Res1DGisId(Res1DGisId.Res1DFeatureClassType.Structure);
                var featureCollection = new FeatureCollection<string>(gisId.ToString(), gisId.Name);
                if (!nameOnly)
                {
                    foreach (var reach in res1d.Reaches)
                    {
                        if (!reach.IsStructureReach) { continue; }

                        var position = new LineString();
                        foreach (var digiPoint in reach.DigiPoints)
                        {
                            position.Coordinates.Add(new Position(digiPoint.X, digiPoint.Y, digiPoint.Z));
                        }

                        var feature = new Feature(position);
                        
                        feature.AttributeValues.Add("ID", reach.Id);
                        feature.AttributeValues.Add("Name", reach.Name);
                        feature.AttributeValues.Add("GridPointsCount", reach.GridPoints.Count);
                        feature.AttributeValues.Add("ReachType", GetNetElementType(reach.GridPoints));

                        var dataItems = new IQuantity[reach.DataItems.Count];
                        for (var i = 0; i < reach.DataItems.Count; i++)
                        {
                            dataItems[i] = reach.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        _GetReachAssociations(reach, res1d.Nodes, feature);
                        featureCollection.Features.Add(feature);
                    }
                }

                res.Add(featureCollection);
            }
            #endregion
            #region Grid point (station)
            // Any reach, structure or not, makes the grid-point collection present.
            if (res1d.Reaches != null && res1d.Reaches.Count > 0)
            {
                var gisId = new Res1DGisId(Res1DGisId.Res1DFeatureClassType.GridPoint);
                var featureCollection = new FeatureCollection<string>(gisId.ToString(), gisId.Name);

                if (!nameOnly)
                {
                    foreach (var reach in res1d.Reaches)
                    {
                        // Computed once per reach, as in Get, so every point of a reach carries
                        // the same ReachType.
                        var featureType = reach.IsStructureReach ? GetNetElementType(reach.GridPoints) : Res1DNetElementType.Link;

                        //Loop through all gridpoints
                        for (int i = 0, iMax = reach.GridPoints.Count; i < iMax; i++)
                        {
                            var gridpoint = reach.GridPoints[i];

                            var feature = new Feature(new Point(new Position(gridpoint.X, gridpoint.Y, gridpoint.Z)));

                            feature.AttributeValues.Add("ID", reach.Id);
                            feature.AttributeValues.Add("GridIndex", i);
                            feature.AttributeValues.Add("Name", reach.Name);
                            feature.AttributeValues.Add("Type", ((Res1DGridPoint) gridpoint).PointType.ToString());
                            feature.AttributeValues.Add("ReachType", featureType);
                            feature.AttributeValues.Add("Chainage", gridpoint.Chainage);

                            var dataItems = new List<IQuantity>();
                            foreach (var dataItem in reach.DataItems)
                            {
                                // Same rule as in Get: a quantity is listed only at the grid
                                // indices found in its IndexList.
                                if (Array.IndexOf(dataItem.IndexList, i) != -1)
                                {
                                    dataItems.Add(dataItem.Quantity);
                                }
                            }

                            feature.AttributeValues.Add("Quantities", dataItems.ToArray());
                            featureCollection.Features.Add(feature);
                        }
                    }
                }

                res.Add(featureCollection);
            }
            #endregion
            #region Catchment
            if (res1d.Catchments != null && res1d.Catchments.Count > 0)
            {
                var gisId = new Res1DGisId(Res1DGisId.Res1DFeatureClassType.Catchment);
                var featureCollection = new FeatureCollection<string>(gisId.ToString(), gisId.Name);
                if (!nameOnly)
                {
                    foreach (var catchment in res1d.Catchments)
                    {
                        BaseGeometry position;
                        switch (catchment.Shape.ElmtGeometry)
                        {
                            case ElementGeometry.Point:
                                var coord = ((IElementDefinitions)catchment.Shape)[0].GetVertex(0);
                                // Unlike Get, the point keeps the Z of the vertex.
                                position = new Point(new Position(coord.X, coord.Y, coord.Z));
                                break;
                            case ElementGeometry.LineString:
                                position = new LineString();
                                foreach (var lineElement in catchment.Shape)
                                {
                                    for (var i = 0; i < lineElement.VertexCount(); i++)
                                    {
                                        var point = lineElement.GetVertex(i);
                                        position.Coordinates.Add(new Position(point.X, point.Y, point.Z));
                                    }
                                }
                                break;
                            case ElementGeometry.Polygon:
                            case ElementGeometry.OuterPolygon:
                                position = new Polygon();
                                foreach (var polyElement in catchment.Shape)
                                {
                                    var positionArray = new List<Position>(polyElement.VertexCount());
                                    for (var i = 0; i < polyElement.VertexCount(); i++)
                                    {
                                        var vertex = polyElement.GetVertex(i);
                                        positionArray.Add(new Position(vertex.X, vertex.Y, vertex.Z));
                                    }
                                    ((Polygon)position).Coordinates.Add(positionArray);
                                }
                                break;
                            default:
                                // Catchments of unlisted geometry kinds are left out of the
                                // collection.
                                continue;
                        }

                        var feature = new Feature(position);

                        feature.AttributeValues.Add("ID", catchment.Id);
                        // Area and Centroid are always present in GetAll output.
                        feature.AttributeValues.Add("Area", catchment.Area);
                        feature.AttributeValues.Add("Centroid", catchment.CenterPoint);

                        var dataItems = new IQuantity[catchment.DataItems.Count];
                        for (var i = 0; i < catchment.DataItems.Count; i++)
                        {
                            dataItems[i] = catchment.DataItems[i].Quantity;
                        }

                        feature.AttributeValues.Add("Quantities", dataItems);
                        featureCollection.Features.Add(feature);
                    }
                }

                res.Add(featureCollection);
            }
            #endregion
            // Empty when the file holds none of the five classes.
            return res;
        }

        /// <summary>
        /// The foreach returns on its first item, so the result comes from the first structure grid
        /// point and that point's first structure. With no structure grid point the result is Link.
        /// A structure grid point with an empty Structures list makes First throw.
        /// </summary>
        internal static Res1DNetElementType GetNetElementType(IEnumerable<IRes1DGridPoint> gridPoints)
        {
            foreach (var obj in gridPoints.OfType<IRes1DStructureGridPoint>())
            {
                return M1DStructureTypeToNetElementType(obj.Structures.First().Type);
            }

            return Res1DNetElementType.Link;
        }

        /// <summary>
        /// The single-point form of the same rule: a structure grid point maps through its first
        /// structure, and anything else is Link.
        /// </summary>
        internal static Res1DNetElementType GetNetElementType(IRes1DGridPoint gridPoint)
        {
            var structureGridPoint = gridPoint as IRes1DStructureGridPoint;
            if (structureGridPoint != null)
            {
                return M1DStructureTypeToNetElementType(structureGridPoint.Structures.First().Type);
            }

            return Res1DNetElementType.Link;
        }

        /// <summary>
        /// Exact, case-sensitive matches. "Weir" and "Overflow Weir" both give Weir, while an
        /// unlisted name such as "Gate" gives Link, which callers treat as not a structure.
        /// </summary>
        internal static Res1DNetElementType M1DStructureTypeToNetElementType(string name)
        {
            switch (name)
            {
                case "Pump":
                    return Res1DNetElementType.Pump;
                case "Weir":
                case "Overflow Weir":
                    return Res1DNetElementType.Weir;
                case "Valve":
                    return Res1DNetElementType.Valve;
                case "Orifice":
                    return Res1DNetElementType.Orifice;
            }

            return Res1DNetElementType.Link;
        }

        /// <summary>
        /// Existence is checked on every call, cache hit or not, so queries throw
        /// FileNotFoundException once the file is gone.
        /// </summary>
        private ResultData _GetResultData(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.",filePath);
            }

            // A cached entry may have been loaded by another instance sharing the dictionary; in
            // that case the derived-data step below never runs here.
            if (_resultDataCache.ContainsKey(filePath))
            {
                return _resultDataCache[filePath];
            }

            // The bridge name is the extension without dots, so ".res11" becomes "res11".
            var resultData = new ResultData();
            resultData.Connection.FilePath.Path = filePath;
            resultData.Connection.BridgeName = _fileExtension.Replace(".","");
            resultData.LoadHeader(new Diagnostics("TimeSeriesRepository"));

            // The entry is added only after LoadHeader returns, so a load that throws leaves
            // nothing in the cache and the next call tries again.
            _resultDataCache.Add(filePath, resultData);

            // Runs only on a load done by this instance, while the flag is on and no derived data
            // exists yet. With a shared cache where the path is already loaded, derived data
            // appears only through AddDerivedResults.
            if (EnableDerivedData && _derivedResults == null)
            {
                _derivedResults = new Res1DDerivedData(resultData);
                // _derivedResults is assigned first so that AddDerivedResults finds it set. Its
                // null-coalescing assignment therefore does not build a second instance or load
                // again.
                AddDerivedResults(null);
            }

            return resultData;
        }
    }
}
