/*
 * Renders a regular-grid Dfs2 file as map images and reports its layer metadata. GetLayerInfo and
 * GetMap load projection, grid axis, delete value and the file's bounding box once, through
 * _GetMetaData. GetMap picks a file for the requested timestamp, then calls _GetData to read each
 * needed item at that time step into a small cache. While reading, _GetData builds the cell and
 * corner-node geometry the first time a cell is seen. GetMap then paints the cells that overlap
 * the request as a contoured raster, vector arrows, or both. All shared state (caches, geometry,
 * metadata flag) is changed under _syncRoot.
 */
using System;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Projections;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.GIS.Maps;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace LANNOLOR.Services.Provider.MIKE
{
    public class Dfs2MapSource : IMapSource
    {
        /// <summary>
        /// Largest number of item/time-step entries kept in the data caches; _GetData drops the
        /// oldest entry when this count is reached.
        /// </summary>
        private const int _cacheSize = 5;
        private readonly string _filePath;
        private readonly DynamicFileSource _fileSource;
        private readonly Parameters _parameters;
        private LANNOLOR.Services.GIS.BoundingBox _bboxLonLat;
        private LANNOLOR.Services.GIS.BoundingBox _bboxGoogle;
        private string _dataProjectWkt;
        private float _deleteValue;
        private bool _metadataLoaded;
        private LANNOLOR.Projections.Cartography _mzCart;
        private float _orientation;
        private IDfsAxisEqD2 _spatialAxis;
        /// <summary>
        /// Per-cell values keyed by cache id, then by "x_y" cell id; only cells whose value is not
        /// the delete value are present.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double>> _cacheElementData = new Dictionary<string, Dictionary<string, double>>();
        /// <summary>
        /// Per-node values keyed by cache id, then by "x_y" node id; each is the mean of the
        /// non-deleted cells touching that corner.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double>> _cacheNodeData = new Dictionary<string, Dictionary<string, double>>();
        /// <summary>
        /// Cache ids in eviction order, oldest first; an id being in this list is what marks an
        /// entry as loaded.
        /// </summary>
        private readonly List<string> _cacheQueue = new List<string>();
        /// <summary>
        /// Cell geometry keyed by "x_y", shared by all items and time steps and never cleared,
        /// since the grid is the same for every read.
        /// </summary>
        private readonly Dictionary<string, MapGraphicElement> _dataElements = new Dictionary<string, MapGraphicElement>();
        private readonly Dictionary<string, MapGraphicNode> _dataNodes = new Dictionary<string, MapGraphicNode>();
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Only filePath is checked for null; parameters is stored as given and read by
        /// GetLayerInfo.
        /// </summary>
        public Dfs2MapSource(string filePath, Parameters parameters)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            _filePath = filePath;
            _fileSource = new DynamicFileSource(filePath);
            _parameters = parameters;
        }

        /// <summary>
        /// Builds layer info from the "NameInfo", "TitleInfo", "AbstractInfo" and "KeywordInfo"
        /// parameters plus the grid's lon/lat box and projection WKT. If neither the file path nor
        /// the "DefaultFile" parameter names an existing file, metadata stays unloaded, and the
        /// layer reports a zero box and "Unknown" projection.
        /// </summary>
        public LayerInfo GetLayerInfo()
        {
            string name = _parameters.GetParameter("NameInfo", "Dfs2");
            string title = _parameters.GetParameter("TitleInfo", "");
            string _abstract = _parameters.GetParameter("AbstractInfo", "");
            string keyword = _parameters.GetParameter("KeywordInfo", "");
            BoundingBox boundingBox = new BoundingBox(0.0, 0.0, 0.0, 0.0);
            string wkt = "Unknown";
            string path;
            if (!_metadataLoaded)
            {
                path = _filePath;
                if (File.Exists(path))
                {
                    _GetMetaData(path);
                }
                else
                {
                    // Fallback when the configured path is missing, so metadata can still come
                    // from a sample file.
                    path = _parameters.GetParameter("DefaultFile", "");
                    if (File.Exists(path))
                        _GetMetaData(path);
                }
            }
            if (_metadataLoaded)
            {
                boundingBox = _bboxLonLat;
                wkt = _dataProjectWkt;
            }
            LayerInfo layerInfo = new LayerInfo(title, name, "Dfs2", boundingBox, wkt, _abstract);
            // The keyword parameter is passed through Dissemble with a comma, and the parts become
            // the keyword list.
            layerInfo.KeywordList.AddRange(keyword.Dissemble(','));
            return layerInfo;
        }

        /// <summary>
        /// Renders a width by height bitmap for bbox. Item numbers come from parameters, and an id
        /// of -1 means that item is not requested. "vector_mode" chooses the layers: "none" draws
        /// only the contoured item, "only" draws only vectors, and any other value draws both. A
        /// request whose Google box misses the grid's box returns an empty bitmap.
        /// </summary>
        public Bitmap GetMap(MapStyle style, string crs, BoundingBox bbox, int width, int height, Parameters parameters)
        {
            DateTime timestamp = parameters.GetParameter<DateTime>("timestamp", DateTime.MinValue);
            string vectorMode = parameters.GetParameter("vector_mode", "none");
            int item = parameters.GetParameter("item", 1);
            int uItem = parameters.GetParameter("u_item", -1);
            int vItem = parameters.GetParameter("v_item", -1);
            int speedItem = parameters.GetParameter("speed_item", -1);
            int directionItem = parameters.GetParameter("direction_item", -1);
            Dictionary<double, MapStyleBand> palette = style.GetPalette();
            Bitmap bitmap = new Bitmap(width, height);
            using Graphics graphic = Graphics.FromImage(bitmap);
            bool isGoogle = crs.IsGoogle();
            // All drawing is done in Google coordinates, so a lon/lat request box is converted
            // first.
            BoundingBox googleBbox = (isGoogle ? bbox : bbox.LonLatToGoogle());
            if (isGoogle)
            {
                bbox.GoogleToLonLat();
            }
            Position origin = new Position(googleBbox.Xmin, googleBbox.Ymin);
            // Map units per pixel; e.g. a 20000-unit-wide box drawn at 256 pixels gives about 78.1
            // units per pixel.
            double pixelWidth = googleBbox.Width / (double)width;
            double pixelHeight = googleBbox.Height / (double)height;
            List<string> elementIds = new List<string>();
            // The file for this timestamp is resolved on each call, so different times may come
            // from different files.
            string file = this._fileSource.GetFile(timestamp, parameters);
            FileInfo fileInfo = new FileInfo(file);
            if (!this._metadataLoaded)
            {
                this._GetMetaData(file);
            }
            // The file's last write time is part of the id, so rewriting the file yields new ids
            // and forces a fresh read instead of reusing stale values.
            string cacheId = this._GetCacheId(file, item, timestamp, fileInfo.LastWriteTime);
            // Unused items get an empty id, which is never added to the queue and is skipped by
            // the IsNullOrWhiteSpace checks below.
            string uCacheId = (uItem == -1 ? "" : this._GetCacheId(file, uItem, timestamp, fileInfo.LastWriteTime));
            string vCacheId = (vItem == -1 ? "" : this._GetCacheId(file, vItem, timestamp, fileInfo.LastWriteTime));
            string speedCacheId = (speedItem == -1 ? "" : this._GetCacheId(file, speedItem, timestamp, fileInfo.LastWriteTime));
            string directionCacheId = (directionItem == -1 ? "" : this._GetCacheId(file, directionItem, timestamp, fileInfo.LastWriteTime));
            lock (this._syncRoot)
            {
                if (googleBbox.Intersects(this._bboxGoogle))
                {
                    // Move this request's cached items to the back, so that loading the others below does
                    // not evict them.
                    foreach (string id in new[] { cacheId, uCacheId, vCacheId, speedCacheId, directionCacheId })
                    {
                        if (this._cacheQueue.Remove(id))
                        {
                            this._cacheQueue.Add(id);
                        }
                    }
                    // The main item is not read when only vectors are drawn.
                    if (vectorMode != "only" && !this._cacheQueue.Contains(cacheId))
                    {
                        this._GetData(file, item, timestamp, cacheId);
                    }
                    if (vectorMode != "none")
                    {
                        if (!this._cacheQueue.Contains(uCacheId) && !string.IsNullOrWhiteSpace(uCacheId))
                        {
                            this._GetData(file, uItem, timestamp, uCacheId);
                        }
                        if (!this._cacheQueue.Contains(vCacheId) && !string.IsNullOrWhiteSpace(vCacheId))
                        {
                            this._GetData(file, vItem, timestamp, vCacheId);
                        }
                        if (!this._cacheQueue.Contains(speedCacheId) && !string.IsNullOrWhiteSpace(speedCacheId))
                        {
                            this._GetData(file, speedItem, timestamp, speedCacheId);
                        }
                        if (!this._cacheQueue.Contains(directionCacheId) && !string.IsNullOrWhiteSpace(directionCacheId))
                        {
                            this._GetData(file, directionItem, timestamp, directionCacheId);
                        }
                    }
                    // Keeps only cells whose own Google box overlaps the request, which limits
                    // painting to the visible part of the grid.
                    foreach (string key in this._dataElements.Keys)
                    {
                        MapGraphicElement element = this._dataElements[key];
                        if (!googleBbox.Intersects(element.GoogleBoundingBox))
                        {
                            continue;
                        }
                        elementIds.Add(element.Id);
                    }
                    if (elementIds.Count > 0)
                    {
                        if (vectorMode != "only")
                        {
                            bool contour = parameters.GetParameter("contour", true);
                            // These lookups rely on cacheId being loaded just above in the same
                            // lock, so eviction by another request cannot run in between.
                            Dictionary<string, double> nodeData = this._cacheNodeData[cacheId];
                            Dictionary<string, double> elementData = this._cacheElementData[cacheId];
                            bool contourLine = parameters.GetParameter("contour_line", false);
                            // Colour parameters are given without the '#', e.g. "ff0000", and the
                            // prefix is added here.
                            Color contourLineColor = ("#" + parameters.GetParameter("contour_line_color", "000000")).ToColor();
                            MapGraphic.PaintMap(graphic, origin, pixelWidth, pixelHeight, height, palette, contour, contourLine, contourLineColor, elementIds, this._dataElements, this._dataNodes, nodeData, elementData);
                        }
                        if (vectorMode != "none")
                        {
                            Dictionary<string, double> firstVectorData = null;
                            Dictionary<string, double> secondVectorData = null;
                            int vectorEvery = parameters.GetParameter("vector_every", 1);
                            double vectorLowerLimit = parameters.GetParameter("vector_lower_limit", 0.1);
                            double vectorUpperLimit = parameters.GetParameter("vector_upper_limit", 1.5);
                            Color vectorColor = ("#" + parameters.GetParameter("vector_color", "000000")).ToColor();
                            List<string> vectorElementIds = new List<string>();
                            // Thins the arrows to cells whose grid x and y are both multiples of
                            // vector_every; with 3, cell 3_6 is kept and 4_6 is skipped.
                            for (int i = 0; i < elementIds.Count; i++)
                            {
                                int gridX = -1;
                                int gridY = -1;
                                this._GetGridXY(elementIds[i], out gridX, out gridY);
                                if (gridX % vectorEvery != 0 || gridY % vectorEvery != 0)
                                {
                                    continue;
                                }
                                vectorElementIds.Add(elementIds[i]);
                            }
                            string vectorType = "";
                            // u/v components take priority; speed/direction is used only when u or
                            // v is missing.
                            if (!string.IsNullOrWhiteSpace(uCacheId) && !string.IsNullOrWhiteSpace(vCacheId))
                            {
                                vectorType = "uv";
                                firstVectorData = this._cacheElementData[uCacheId];
                                secondVectorData = this._cacheElementData[vCacheId];
                            }
                            else if (!string.IsNullOrWhiteSpace(speedCacheId) && !string.IsNullOrWhiteSpace(directionCacheId))
                            {
                                vectorType = "sd";
                                firstVectorData = this._cacheElementData[speedCacheId];
                                secondVectorData = this._cacheElementData[directionCacheId];
                            }
                            MapGraphic.PaintMapVector(graphic, origin, pixelWidth, pixelHeight, height, vectorEvery, vectorLowerLimit, vectorUpperLimit, vectorColor, vectorElementIds, this._dataElements, this._dataNodes, firstVectorData, secondVectorData, vectorType);
                        }
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Builds an id of the form file_item_timestamp_lastWrite, joined by underscores, so each
        /// item at each time in each version of the file gets its own cache entry.
        /// </summary>
        private string _GetCacheId(string file, int item, DateTime timestamp, DateTime lastUpdate)
        {
            string[] parts = new string[] { file, "_", item.ToString(), "_", timestamp.ToIdStandard(), "_", lastUpdate.ToIdStandard() };
            return string.Concat(parts);
        }

        /// <summary>
        /// Reads one item at one time step and stores its cell values and averaged node values
        /// under cacheId. The lock is re-entrant, so GetMap can call this while it already holds
        /// _syncRoot.
        /// </summary>
        private void _GetData(string file, int item, DateTime timestamp, string cacheId)
        {
            Dictionary<string, double> nodeSums;
            Dictionary<string, int> nodeCounts;
            Dictionary<string, double> elementValues;
            lock (this._syncRoot)
            {
                // Another caller may already have loaded this id.
                if (this._cacheQueue.Contains(cacheId))
                {
                    return;
                }
                nodeSums = new Dictionary<string, double>();
                nodeCounts = new Dictionary<string, int>();
                elementValues = new Dictionary<string, double>();
                Dfs2File dfs2File = DfsFileFactory.Dfs2FileOpen(file);
                IDfsTemporalAxis timeAxis = dfs2File.FileInfo.TimeAxis;
                DateTime[] dateTimes = timeAxis.GetDateTimes();
                // Stays 0 when no time matches the timestamp exactly, so the first step is read in
                // that case; if a time repeats, the last match wins.
                int timeStepIndex = 0;
                for (int i = 0; i < (int)dateTimes.Length; i++)
                {
                    if (dateTimes[i] == timestamp)
                    {
                        timeStepIndex = i;
                    }
                }
                IDfsItemData2D<float> dfsItemData2D;
                try
                {
                    // Closing in finally releases the file even when the read throws.
                    dfsItemData2D = (IDfsItemData2D<float>)dfs2File.ReadItemTimeStep(item, timeStepIndex);
                }
                finally
                {
                    ((Dfs123File)dfs2File).Close();
                }
                // Loops over the cell counts, not the node counts; nodes at index XCount or YCount
                // are reached only as the far corners of the last cells.
                for (int j = 0; j < ((IDfsAxisEqD1)this._spatialAxis).XCount; j++)
                {
                    for (int k = 0; k < this._spatialAxis.YCount; k++)
                    {
                        float value = dfsItemData2D[j, k];
                        // Cells holding the delete value get no element entry and add nothing to
                        // any node average.
                        if (value == this._deleteValue)
                        {
                            continue;
                        }
                        string elementId = this._GetGridId(j, k);
                        int[,] corners = new int[4, 2]
                        {
                            {j, k},
                            {j + 1, k},
                            {j + 1, k + 1},
                            {j, k + 1}
                        };
                        // Geometry is created lazily, only for cells that carry data in some item
                        // read so far.
                        if (!this._dataElements.ContainsKey(elementId))
                        {
                            this._GetElementAndNode(j, k);
                        }
                        // Adds the cell value to each of its four corners in the running sum and
                        // count for that node.
                        for (int l = 0; l < (int)corners.GetLength(0); l++)
                        {
                            int nodeX = corners[l, 0];
                            int nodeY = corners[l, 1];
                            string nodeId = this._GetGridId(nodeX, nodeY);
                            if (!nodeSums.ContainsKey(nodeId))
                            {
                                nodeSums.Add(nodeId, (double)0);
                                nodeCounts.Add(nodeId, 0);
                            }
                            nodeSums[nodeId] = nodeSums[nodeId] + (double)value;
                            nodeCounts[nodeId] = nodeCounts[nodeId] + 1;
                        }
                        elementValues.Add(elementId, (double)value);
                    }
                }
                // Turns sums into means; e.g. a node shared by cells holding 2.0 and 4.0 ends at
                // 3.0, while a node on one cell's edge keeps that cell's value.
                foreach (string key in nodeCounts.Keys)
                {
                    nodeSums[key] = nodeSums[key] / (double)nodeCounts[key];
                }
                // Evicts the oldest entry from all three structures together, so the queue and
                // both dictionaries keep the same set of ids.
                if (this._cacheQueue.Count == _cacheSize)
                {
                    string oldestId = this._cacheQueue[0];
                    this._cacheQueue.RemoveAt(0);
                    this._cacheNodeData.Remove(oldestId);
                    this._cacheElementData.Remove(oldestId);
                }
                this._cacheQueue.Add(cacheId);
                this._cacheNodeData.Add(cacheId, nodeSums);
                this._cacheElementData.Add(cacheId, elementValues);
            }
        }

        /// <summary>
        /// Creates the element for cell (i, j), and any corner nodes not yet known, and records the
        /// cell's Google-space bounding box. Nodes are shared with neighbouring cells through
        /// _dataNodes.
        /// </summary>
        private void _GetElementAndNode(int i, int j)
        {
            MapGraphicElement mapGraphicElement = new MapGraphicElement();
            mapGraphicElement.Id = this._GetGridId(i, j);
            // Corners in order (i,j), (i+1,j), (i+1,j+1), (i,j+1), so NodeIds go around the cell.
            int[,] corners = new int[4, 2]
            {
                {i, j},
                {i + 1, j},
                {i + 1, j + 1},
                {i, j + 1}
            };
            double xMin = double.MaxValue;
            double yMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMax = double.MinValue;
            for (int k = 0; k < (int)corners.GetLength(0); k++)
            {
                int nodeX = corners[k, 0];
                int nodeY = corners[k, 1];
                MapGraphicNode mapGraphicNode = new MapGraphicNode();
                mapGraphicNode.Id = this._GetGridId(nodeX, nodeY);
                string id = mapGraphicNode.Id;
                mapGraphicElement.NodeIds.Add(id);
                if (!this._dataNodes.ContainsKey(mapGraphicNode.Id))
                {
                    double lon = 0.0;
                    double lat = 0.0;
                    // Node (x, y) sits at x*Dx, y*Dy in the file's projected grid, and Cartography
                    // turns that into lon/lat using the origin and orientation read in
                    // _GetMetaData.
                    this._mzCart.Xy2Geo((double)nodeX * ((IDfsAxisEqD1)this._spatialAxis).Dx, (double)nodeY * this._spatialAxis.Dy, out lon, out lat);
                    mapGraphicNode.LonLat = new Position(lon, lat);
                    mapGraphicNode.Google = mapGraphicNode.LonLat.ToGoogle();
                    this._dataNodes.Add(id, mapGraphicNode);
                }
                MapGraphicNode node = this._dataNodes[id];
                if (node.Google.X < xMin)
                {
                    xMin = node.Google.X;
                }
                if (node.Google.Y < yMin)
                {
                    yMin = node.Google.Y;
                }
                if (node.Google.X > xMax)
                {
                    xMax = node.Google.X;
                }
                if (node.Google.Y > yMax)
                {
                    yMax = node.Google.Y;
                }
                // Rebuilt on each pass; after the fourth corner it spans all corners.
                mapGraphicElement.GoogleBoundingBox = new BoundingBox(xMin, yMin, xMax, yMax);
            }
            this._dataElements.Add(mapGraphicElement.Id, mapGraphicElement);
        }

        private string _GetGridId(int x, int y)
        {
            return string.Concat(x, "_", y);
        }

        /// <summary>
        /// Expects ids in the "x_y" form built by _GetGridId, e.g. "3_6" gives x 3 and y 6.
        /// </summary>
        private void _GetGridXY(string id, out int x, out int y)
        {
            string[] parts = id.Dissemble('_');
            x = Convert.ToInt32(parts[0]);
            y = Convert.ToInt32(parts[1]);
        }

        /// <summary>
        /// Loads the projection, grid axis and delete value once, then computes the grid's lon/lat
        /// and Google bounding boxes. The flag is checked inside the lock, so concurrent first
        /// calls read the file only once.
        /// </summary>
        private void _GetMetaData(string file)
        {
            lock (this._syncRoot)
            {
                if (this._metadataLoaded)
                {
                    return;
                }
                Dfs2File dfs2File = DfsFileFactory.Dfs2FileOpen(file);
                IDfsProjection projection = dfs2File.FileInfo.Projection;
                this._mzCart = new Cartography(projection.WKTString, projection.Longitude, projection.Latitude, projection.Orientation, true);
                this._dataProjectWkt = projection.WKTString;
                this._orientation = (float)projection.Orientation;
                this._spatialAxis = (IDfsAxisEqD2)dfs2File.SpatialAxis;
                this._deleteValue = dfs2File.FileInfo.DeleteValueFloat;
                dfs2File.ReadItemTimeStep(1, 0);
                ((Dfs123File)dfs2File).Close();
                double lonMin = double.MaxValue;
                double latMin = double.MaxValue;
                double lonMax = double.MinValue;
                double latMax = double.MinValue;
                // The loops run to XCount and YCount inclusive because nodes lie on cell corners,
                // one more than the cells in each direction. Every node is projected, so a rotated
                // grid still gets a box enclosing all of it.
                for (int i = 0; i <= ((IDfsAxisEqD1)this._spatialAxis).XCount; i++)
                {
                    for (int j = 0; j <= this._spatialAxis.YCount; j++)
                    {
                        double lon = 0;
                        double lat = 0;
                        this._mzCart.Xy2Geo((double)i * ((IDfsAxisEqD1)this._spatialAxis).Dx, (double)j * this._spatialAxis.Dy, out lon, out lat);
                        if (lon < lonMin)
                        {
                            lonMin = lon;
                        }
                        if (lat < latMin)
                        {
                            latMin = lat;
                        }
                        if (lon > lonMax)
                        {
                            lonMax = lon;
                        }
                        if (lat > latMax)
                        {
                            latMax = lat;
                        }
                    }
                }
                this._bboxLonLat = new BoundingBox(lonMin, latMin, lonMax, latMax);
                this._bboxGoogle = this._bboxLonLat.LonLatToGoogle();
                // Set last, so the flag is true only once the box, axis and projection are all
                // assigned.
                this._metadataLoaded = true;
            }
        }
    }
}
