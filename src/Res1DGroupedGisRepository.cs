using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Read Res1D gis data.
    /// <para>Supports connection strings like</para>
    /// <para>MIKE Results;ConnectionString=..\MIKE_Zero\Mike_Urban\Data\ZRF 8-3 Pipe Bump\MU_UI_Free_2008.res11</para>
    /// </summary>
    public class Res1DGroupedGisRepository : BaseGroupedGisRepository<string>
    {
        private readonly Dictionary<string, ResultData> _resultDataCache;
        private readonly HashSet<string> _supportedFileFormats = new HashSet<string> { ".res11", ".res1d", ".prf", ".crf" };
        private readonly string _rootFolder;
        private readonly string _fileExtension;

        public Res1DGroupedGisRepository(string connectionString) 
            :this(connectionString, null)
        {
        }

        public Res1DGroupedGisRepository(string connectionString, Dictionary<string, ResultData> externalCache)
        {
            var connection = new Res1DConnection(connectionString);
            _fileExtension = connection.FileExtension;
            _rootFolder = Path.GetFullPath(connection.Path);

            string fileExtension = _fileExtension.ToLower();
            // A folder tree is required; a connection string that points at a single file is
            // rejected here.
            if (connection.IsFile || !Directory.Exists(_rootFolder))
            {
                throw new ArgumentException(String.Format("Folder '{0}' does not exist.", _rootFolder));
            }

            // The extension is accepted as given or after lowering its case; for example ".RES1D"
            // becomes ".res1d" for all later file searches.
            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                if (_supportedFileFormats.Contains(fileExtension))
                {
                    _fileExtension = fileExtension;
                }
                else
                {
                    throw new NotSupportedException(String.Format("File format '{0}' is not supported.", _fileExtension));
                }
            }
            // A shared external cache lets several repositories reuse loaded result files keyed by
            // path; without one, each instance keeps its own cache.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();
        }

        /// <summary>
        /// Checks if a geometry with the id exists in the table.
        /// </summary>
        /// <param name="id">Geometry id</param>
        /// <returns>True if the geometry exists, else False.</returns>
        public override bool Contains(string id)
        {
            var idToCheck = Res1DGroupedGisId.Parse(id);
            var fullPath = _GetPathInRootFolder(idToCheck.RelativeFilePath);

            // A path that escapes the root or a file that is missing means not found, rather than
            // an error.
            if (fullPath == null || !File.Exists(fullPath))
                return false;

            // The per-file repository shares this instance's cache, so repeated lookups on the
            // same file avoid a reload.
            var repo = new Res1DGisRepository(fullPath, _resultDataCache);
            return repo.Contains(idToCheck.ClassType.ToString());
        }

        /// <summary>
        /// Checks if a group with the name exists in the table.
        /// </summary>
        /// <param name="group">The group</param>
        /// <returns>True if the group exists, else False.</returns>
        public override bool ContainsGroup(string group)
        {
            var path = _GetPathInRootFolder(group);
            return path != null && Directory.Exists(path);
        }

        /// <summary>
        /// Gets the gis features with the specified id.
        /// </summary>
        /// <param name="id">The geometry id.</param>
        /// <param name="associations">Associations should be included?</param>
        /// <returns>GIS feature collection</returns>
        public override Maybe<FeatureCollection<string>> Get(string id, bool associations)
        {
            var idToGet = Res1DGroupedGisId.Parse(id);
            var fullPath = _GetPathInRootFolder(idToGet.RelativeFilePath);
            // A relative path that leaves the root folder yields an empty result instead of
            // reading outside the tree.
            if (fullPath == null)
                return Maybe.Empty<FeatureCollection<string>>();
            
            var repo = new Res1DGisRepository(fullPath, _resultDataCache);
            return repo.Get(idToGet.ClassType.ToString(), associations);
        }

        /// <summary>
        /// Gets the gis features with the specified id and that satisfies the specified filter(s).
        /// </summary>
        /// <param name="id">The geometry id.</param>
        /// <param name="filter">The filter(s) (as a comma separated list of strings.</param>
        /// <param name="associations">Associations should be included?</param>
        /// <returns>
        /// GIS feature collection
        /// </returns>
        public override Maybe<FeatureCollection<string>> Get(string id, IEnumerable<QueryCondition> filter, bool associations)
        {
            var idToGet = Res1DGroupedGisId.Parse(id);
            var fullPath = _GetPathInRootFolder(idToGet.RelativeFilePath);
            if (fullPath == null)
                return Maybe.Empty<FeatureCollection<string>>();

            var repo = new Res1DGisRepository(fullPath, _resultDataCache);
            return repo.Get(idToGet.ClassType.ToString(), filter, associations);
        }

        /// <summary>
        /// Gets all gis features.
        /// </summary>
        /// <returns> All GIS feature collections in the table.</returns>
        public override IEnumerable<FeatureCollection<string>> GetAll()
        {
            return _GetGisFeatures(_rootFolder);
        }

        /// <summary>
        /// Gets all the gis features in a specified group.
        /// </summary>
        /// <param name="group">The group</param>
        /// <returns>All GIS feature collections in the table.</returns>
        public override IEnumerable<FeatureCollection<string>> GetByGroup(string group)
        {
            var path = _GetPathInRootFolder(group);
            // Also thrown for a path outside the root; an existing-but-missing folder fails later
            // in the directory listing instead.
            if (path == null)
                throw new ArgumentException(String.Format("Group '{0}' does not exist.", group), "group");
            return _GetGisFeatures(path);
        }

        /// <summary>
        /// Gets the full names for all gis features in a group.
        /// </summary>
        /// <param name="group">The group</param>
        /// <returns> Enumerable list of feature full names.</returns>
        public override IEnumerable<string> GetFullNames(string group)
        {
            var path = _GetPathInRootFolder(group);
            if (path == null)
                throw new ArgumentException(String.Format("Group '{0}' does not exist.", group), "group");
            return _GetGisFeatures(path,true)
                .Select(featureCollection => featureCollection.FullName)
                .ToArray();
        }

        /// <summary>
        /// Gets the full names for all gis features.
        /// </summary>
        /// <returns> Enumerable list of all feature full names.</returns>
        public override IEnumerable<string> GetFullNames()
        {
            return _GetGisFeatures(_rootFolder, true)
                .Select(featureCollection => featureCollection.FullName)
                .ToArray();
        }

        /// <summary>
        /// Gets all the geometry ids in the table.
        /// </summary>
        /// <returns> Enumerable list of all ids.</returns>
        public override IEnumerable<string> GetIds()
        {
            return _GetGisFeatures(_rootFolder, true)
                .Select(e => e.Id)
                .ToArray();
        }

        /// <summary>
        /// Combines the root folder with a relative path, returning null if the result lies outside the root folder.
        /// </summary>
        private string _GetPathInRootFolder(string relativePath)
        {
            // Path.Combine returns the second argument alone when it is rooted, so an absolute
            // group path is caught by the containment check below.
            var path = Path.Combine(_rootFolder, relativePath);
            // Trailing separators are trimmed so the root itself and paths beneath it compare
            // consistently, whether or not the configured root ends in a separator.
            var root = Path.GetFullPath(_rootFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path);
            // The separator is appended to the prefix so a sibling such as "C:\data2" is not
            // accepted under root "C:\data"; comparison ignores case.
            if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // The combined path, not the normalized one, is returned; it already passed the
                // containment check.
                return path;
            }
            return null;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, so deep folder trees do not recurse;
        /// visit order follows the stack, not alphabetical order.
        /// </summary>
        private IEnumerable<FeatureCollection<string>> _GetGisFeatures(string path, bool nameOnly = false)
        {
            var featureCollections = new List<FeatureCollection<string>>();

            var resultPath = new List<FilePath>();
            var stack = new Stack<string>();
            stack.Push(path);

            while (stack.Count > 0)
            {
                var tmpPath = stack.Pop();
                foreach (var resultFile in _GetResultFilesInDirectory(tmpPath))
                {
                    resultPath.Add(new FilePath { Path = tmpPath, FileName = resultFile });
                }

                foreach (var dirs in Directory.GetDirectories(tmpPath))
                {
                    stack.Push(dirs);
                }
            }

            foreach (var filePath in resultPath)
            {
                // MakeRelativeUri gives a forward-slash path, un-escaped here; for root "C:\r\" and
                // file "C:\r\a\b.res1d" it yields "a/b.res1d", which becomes the group.
                var rootUri = new Uri(_rootFolder);
                var fileUri = new Uri(filePath.FullFilePath);
                var relativePath = rootUri.MakeRelativeUri(fileUri);
                var relativeFilePath = Uri.UnescapeDataString(relativePath.ToString());
                //in case the filepath is empty, then the group is the just the filename.
                if (string.IsNullOrEmpty(relativeFilePath))
                    relativeFilePath = filePath.FileName;

                // This repository gets no shared cache, so listing loads every result file found
                // in the tree.
                var repo = new Res1DGisRepository(filePath.FullFilePath);
                foreach (var featureCollection in repo.GetGisFeatures(nameOnly))
                {
                    // Each collection id from the file is reparsed only for its class type and
                    // regrouped under the file's relative path.
                    var gisIdWithGroup = new Res1DGroupedGisId(relativeFilePath, Res1DGisId.Parse(featureCollection.Id).ClassType);
                    var featureCollectionWithGroup = new FeatureCollection<string>(gisIdWithGroup.ToString(), gisIdWithGroup.Name, gisIdWithGroup.Group, featureCollection.Features);
                    featureCollections.Add(featureCollectionWithGroup);
                }
            }

            return featureCollections;
        }

        /// <summary>
        /// Search all the res files in the given path.
        /// </summary>
        /// <param name="directory">Root path to start the search.</param>
        /// <returns>A list of all res files.</returns>
        private List<string> _GetResultFilesInDirectory(string directory)
        {
            var resultFiles = new List<string>();

            // The pattern is "*" plus the extension, so only files carrying the configured
            // extension are picked up.
            var results = Directory.GetFiles(directory, "*" + _fileExtension);
            resultFiles.AddRange(results);
            return resultFiles;
        }
    }
}
