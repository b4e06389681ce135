using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Projections;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.GIS.Maps;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    ///     A Dfsu map source.
    /// </summary>
    /// <remarks>
    ///     At startup this file is read entirely to establish meta information such as bounding box, projection system,
    ///     element and node information.
    ///     Data for a time outside of the time interval will result in an empty map.
    ///     Everytime a data is called, it is compared against the set of cached data, i.e. the last time a request was
    ///     made if it is inside the cached files, i.e. similar time, item and last updated date.
    ///     If cached files are not found, the file is read and the cached files are updated.
    /// </remarks>
    /// <seealso cref="LANNOLOR.Services.GIS.Maps.IMapSource" />
    public class DfsuMapSource : IMapSource
    {
        /// <summary>
        /// Per cache id, the value of each element that is not a delete value, keyed by the element
        /// index as a string.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Double>> _cacheElementData =
            new Dictionary<string, Dictionary<string, Double>>();

        /// <summary>
        /// Per cache id, each node's value as the mean of the element values around it; nodes
        /// touched only by deleted elements are absent.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Double>> _cacheNodeData =
            new Dictionary<string, Dictionary<string, Double>>();

        /// <summary>
        /// Insertion order of cache ids; the first entry is evicted once the count reaches
        /// _cacheSize, so this acts as a FIFO of at most five time steps.
        /// </summary>
        private readonly List<String> _cacheQueue = new List<string>();
        private readonly Int32 _cacheSize = 5;
        /// <summary>
        /// Geometry is built lazily per element the first time that element has a value, and is
        /// kept for the lifetime of the source regardless of cache eviction.
        /// </summary>
        private readonly Dictionary<String, MapGraphicElement> _dataElements = new Dictionary<string, MapGraphicElement>();
        private readonly Dictionary<String, MapGraphicNode> _dataNodes = new Dictionary<string, MapGraphicNode>();

        private readonly String _filePath;
        private readonly DynamicFileSource _fileSource;
        private readonly Parameters _parameters;
        private readonly Object _syncRoot = new Object();
        private BoundingBox _bboxLonLat;
        private BoundingBox _bboxGoogle;
        private String _dataProjectWkt;
        /// <summary>
        /// Values equal to this are skipped, so such elements get no cache entry and do not pull
        /// node averages.
        /// </summary>
        private Single _deleteValue;
        private Int32[][] _elementTable;
        private Boolean _metadataLoaded;
        private Cartography _mzCart;
        private Int32 _numberOfElements;
        private Int32 _numberOfNodes;
        private Single _orientation;
        private Double[] _xArr;
        private Double[] _yArr;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DfsuMapSource" /> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="parameters">The parameters with which to load and use the files.</param>
        /// <exception cref="System.ArgumentNullException">filePath</exception>
        public DfsuMapSource(String filePath, Parameters parameters)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            _filePath = filePath;
            _fileSource = new DynamicFileSource(filePath);
            _parameters = parameters;
        }

        /// <summary>
        ///     Gets information about a layer.
        /// </summary>
        /// <returns>
        ///     The information about the layer.
        /// </returns>
        public LayerInfo GetLayerInfo()
        {
            String name = _parameters.GetParameter("NameInfo", "Dfsu");
            String title = _parameters.GetParameter("TitleInfo", "");
            String layerAbstract = _parameters.GetParameter("AbstractInfo", "");
            String layerKeywords = _parameters.GetParameter("KeywordInfo", "");

            var bbox = new BoundingBox(0, 0, 0, 0);
            var projectWkt = "Unknown";

            //find a file to obtain data if there are regared as match regarding filter.
            if (!_metadataLoaded)
            {
                String defaultFile = _filePath;

                // Metadata is taken from whichever file is found first and is never reloaded, so
                // every file served later must share this mesh and projection.
                if (File.Exists(defaultFile))
                    _GetMetaData(defaultFile);
                else
                {
                    defaultFile = _parameters.GetParameter("DefaultFile", "");

                    if (File.Exists(defaultFile))
                        _GetMetaData(defaultFile);
                }
            }

            if (_metadataLoaded)
            {
                bbox = _bboxLonLat;
                projectWkt = _dataProjectWkt;
            }

            var info = new LayerInfo(title, name, "Dfsu", bbox, projectWkt, layerAbstract);
            info.KeywordList.AddRange(layerKeywords.Dissemble(','));
            return info;
        }

        /// <summary>
        ///     Retrives a map based on a set of parameters that include time, item and include contourring.
        /// </summary>
        /// <param name="style">The style.</param>
        /// <param name="crs">The image projection.</param>
        /// <param name="bbox">The boundingbox</param>
        /// <param name="width">The image width.</param>
        /// <param name="height">The image height.</param>
        /// <param name="parameters">The parameters.  Default "item:1" and "time:01jan0001" and contour:true</param>
        /// <returns>A map image.</returns>
        public Bitmap GetMap(MapStyle style, string crs, BoundingBox bbox, int width, int height, Parameters parameters)
        {
            int item = parameters.GetParameter("item", 1);
            // DateTime.MinValue falls before the file start, which _GetData maps to time step 0.
            DateTime timestamp = parameters.GetParameter("timestamp", DateTime.MinValue);
            bool contourring = parameters.GetParameter("contour", true);
            Dictionary<double, MapStyleBand> palette = style.GetPalette();
            Boolean contourLines = parameters.GetParameter("contour_line", false);
            Color colorLines = ("#" + parameters.GetParameter("contour_line_color", "000000")).ToColor();

            var image = new Bitmap(width, height);
            using Graphics graphic = Graphics.FromImage(image);
            Boolean iscrsgoogle = crs.IsGoogle();
            // Bounding box tests and pixel sizes are all done in the Google (web mercator) system,
            // so a lon/lat request is converted first.
            BoundingBox googleBbox = iscrsgoogle ? bbox : bbox.LonLatToGoogle();

            if (iscrsgoogle)
                bbox.GoogleToLonLat();

            /**compute bbox pixel in google coordinate system**/
            var pt = new Position(googleBbox.Xmin, googleBbox.Ymin);
            // Map units per pixel, e.g. a 2000 m wide box drawn at 256 px gives about 7.8 m per
            // pixel.
            Double pixWidth = googleBbox.Width / width;
            Double pixHeight = googleBbox.Height / height;
            var elementIds = new List<String>(); //stores a list of candidate element ids in the bbox of interest.

            String file = _fileSource.GetFile(timestamp, parameters);
            var fileInfo = new FileInfo(file);
            // The last write time is part of the key, so a rewritten file misses the cache and is
            // read again instead of serving stale values.
            String cacheId = _GetCacheId(file, item, timestamp, fileInfo.LastWriteTime);

            if (!_metadataLoaded)
                _GetMetaData(file);

            lock (_syncRoot)
            {
                if (googleBbox.Intersects(_bboxGoogle))
                {
                    /****************************************************/
                    /// element contouring                             ///
                    /****************************************************/
                    //check if cache data is available, otherwise read from file.
                    if (!_cacheQueue.Contains(cacheId))
                        _GetData(file, item, timestamp, cacheId);

                    // Only elements that had a value in some earlier read are present here, so
                    // elements that were always delete values are never drawn.
                    ICollection<String> elIds = _dataElements.Keys;

                    //identify candidate elements.
                    foreach (String elId in elIds)
                    {
                        MapGraphicElement element = _dataElements[elId];

                        if (googleBbox.Intersects(element.GoogleBoundingBox))
                            elementIds.Add(element.Id);
                    }

                    //if no element found, exit.
                    if (elementIds.Count > 0)
                    {
                        // The id is still cached: the lock keeps other requests from evicting it after
                        // the check above.
                        Dictionary<String, Double> cacheNodes = _cacheNodeData[cacheId];
                        Dictionary<String, Double> cacheElements = _cacheElementData[cacheId];

                        MapGraphic.PaintMap(graphic, pt, pixWidth, pixHeight, height, palette, contourring, contourLines, colorLines, elementIds,
                                            _dataElements, _dataNodes, cacheNodes, cacheElements);
                    }
                }
            }

            return image;
        }

        private String _GetCacheId(String file, Int32 item, DateTime timestamp, DateTime lastUpdate)
        {
            return file + "_" + item + "_" + timestamp.ToIdStandard() + "_" + lastUpdate.ToIdStandard();
        }

        private void _GetData(String file, Int32 item, DateTime timestamp, String cacheId)
        {
            //use lock to avoid overload.
            lock (_syncRoot)
            {
                //check if cache data is available, otherwise read from file.
                if (_cacheQueue.Contains(cacheId))
                    return;

                var averValues = new Dictionary<String, Double>();
                var averElements = new Dictionary<String, Int32>();

                DfsuFile dfsuFile = DfsuFile.Open(file);
                DateTime startTime = dfsuFile.StartDateTime;
                // Truncates toward zero, e.g. 5400 s after start with a 3600 s step gives step 1.
                // The step size is assumed constant.
                var timeStep = (Int32)((timestamp - startTime).TotalSeconds / dfsuFile.TimeStepInSeconds);

                // An out of range time falls back to the first step and does not return an empty
                // map.
                if (timeStep < 0 || timeStep >= dfsuFile.NumberOfTimeSteps)
                    timeStep = 0;

                Single[] dataAll;
                try
                {
                    dataAll = (Single[])dfsuFile.ReadItemTimeStep(item, timeStep).Data;
                }
                finally
                {
                    // The file is closed before the loops, so all later work uses only the array read
                    // here.
                    dfsuFile.Close();
                }

                var cacheNodes = new Dictionary<String, Double>();
                var cacheElements = new Dictionary<String, Double>();

                for (var i = 0; i < _numberOfElements; i++)
                {
                    Single value = dataAll[i];

                    if (value == _deleteValue)
                        continue;

                    String elId = i.ToString();

                    if (!_dataElements.ContainsKey(elId))
                        _GetElementAndNode(i);

                    MapGraphicElement element = _dataElements[elId];

                    for (var n = 0; n < element.NodeIds.Count; n++)
                    {
                        String nodeId = element.NodeIds[n];

                        if (!averValues.ContainsKey(nodeId))
                        {
                            averValues.Add(nodeId, 0d);
                            averElements.Add(nodeId, 0);
                        }

                        averValues[nodeId] += value;
                        averElements[nodeId]++;
                    }

                    cacheElements.Add(elId, value);
                }

                for (var i = 0; i < _numberOfNodes; i++)
                {
                    String nodeId = i.ToString();

                    if (averValues.ContainsKey(nodeId))
                        cacheNodes.Add(nodeId, averValues[nodeId]/averElements[nodeId]);
                }

                //remove first cached data.
                if (_cacheQueue.Count == _cacheSize)
                {
                    var oldId = _cacheQueue[0];
                    _cacheQueue.RemoveAt(0);
                    _cacheNodeData.Remove(oldId);
                    _cacheElementData.Remove(oldId);
                }

                _cacheQueue.Add(cacheId);
                _cacheNodeData.Add(cacheId, cacheNodes);
                _cacheElementData.Add(cacheId, cacheElements);
            }
        }

        /// <summary>
        /// Converts the nodes of element i to lon/lat and Google positions and stores the element's
        /// Google bounding box; each node is converted only once.
        /// </summary>
        private void _GetElementAndNode(Int32 i)
        {
            var element = new MapGraphicElement();
            element.Id = i.ToString();

            Double minX = Double.MaxValue;
            Double minY = Double.MaxValue;
            Double maxX = Double.MinValue;
            Double maxY = Double.MinValue;

            for (var t = 0; t < _elementTable[i].Length; t++)
            {
                // The element table uses 1-based node numbers, while the coordinate arrays are
                // 0-based.
                Int32 nodeId = _elementTable[i][t] - 1; //index start at zero.
                String nodeIdStr = nodeId.ToString();
                element.NodeIds.Add(nodeIdStr);

                if (!_dataNodes.ContainsKey(nodeIdStr))
                {
                    var node = new MapGraphicNode();
                    Double x = 0, y = 0;
                    _mzCart.Proj2Geo(_xArr[nodeId], _yArr[nodeId], out x, out y);

                    node.Id = nodeIdStr;
                    node.LonLat = new Position(x, y);
                    node.Google = node.LonLat.ToGoogle();

                    _dataNodes.Add(nodeIdStr, node);
                }

                MapGraphicNode n = _dataNodes[nodeIdStr];

                if (n.Google.X < minX)
                    minX = n.Google.X;

                if (n.Google.Y < minY)
                    minY = n.Google.Y;

                if (n.Google.X > maxX)
                    maxX = n.Google.X;

                if (n.Google.Y > maxY)
                    maxY = n.Google.Y;

                element.GoogleBoundingBox = new BoundingBox(minX, minY, maxX, maxY);
            }

            _dataElements.Add(element.Id, element);
        }

        private void _GetMetaData(String file)
        {
            //use lock to avoid overload.
            lock (_syncRoot)
            {
                // Checked again under the lock because GetLayerInfo and GetMap test the flag
                // before locking.
                if (_metadataLoaded)
                    return;

                DfsuFile dfsuFile = DfsuFile.Open(file);

                IDfsProjection prj = dfsuFile.Projection;
                _mzCart = new Cartography(prj.WKTString, prj.Longitude, prj.Latitude, prj.Orientation, true);

                _dataProjectWkt = prj.WKTString;
                _orientation = (Single)prj.Orientation;

                _elementTable = dfsuFile.ElementTable;
                _numberOfElements = dfsuFile.NumberOfElements;
                _xArr = dfsuFile.X;
                _yArr = dfsuFile.Y;
                _numberOfNodes = dfsuFile.NumberOfNodes;
                _deleteValue = dfsuFile.DeleteValueFloat;

                // This value is not used later, but the read still fails for a file with no item 1
                // or no time step.
                var dataTS = (Single[])dfsuFile.ReadItemTimeStep(1, 0).Data;

                dfsuFile.Close();

                //compute data bounding box and node locations.
                Double minX = Double.MaxValue;
                Double minY = Double.MaxValue;
                Double maxX = Double.MinValue;
                Double maxY = Double.MinValue;

                // The extent covers every node referenced by an element, converted to lon/lat,
                // regardless of delete values.
                for (var i = 0; i < _elementTable.Length; i++)
                {
                    for (var t = 0; t < _elementTable[i].Length; t++)
                    {
                        var nodeId = _elementTable[i][t] - 1; //index start at zero.

                        Double x, y;
                        _mzCart.Proj2Geo(_xArr[nodeId], _yArr[nodeId], out x, out y);

                        if (x < minX)
                            minX = x;

                        if (y < minY)
                            minY = y;

                        if (x > maxX)
                            maxX = x;

                        if (y > maxY)
                            maxY = y;
                    }
                }

                _bboxLonLat = new BoundingBox(minX, minY, maxX, maxY);
                _bboxGoogle = _bboxLonLat.LonLatToGoogle();

                _metadataLoaded = true;
            }
        }

        private String _GetNodeId(Double x, Double y)
        {
            return x + "_" + y;
        }
    }
}
