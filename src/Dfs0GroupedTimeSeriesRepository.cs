/*
 * Serves every dfs0 file below a root folder as one repository, naming each series "<path relative
 * to root>;<item>" and treating subfolders as groups. Each operation parses the id, resolves the
 * file through CombineWithRoot and opens a new Dfs0TimeSeriesRepository on it for that call alone,
 * so no file stays open between calls. Listing walks the folder tree and asks each file for its
 * items. Add, Remove and Update read every series of the target file, change that list and write
 * the whole file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LANNOLOR.Services.TimeSeries;
using System.IO;

namespace LANNOLOR.Services.Provider.MIKE
{
    public class Dfs0GroupedTimeSeriesRepository : BaseGroupedUpdatableTimeSeriesRepository<string, double>
    {
        /// <summary>
        /// Absolute root path ending in a directory separator, set once in the constructor; every
        /// path this class opens is resolved against it.
        /// </summary>
        private readonly string _rootFolder;

        public Dfs0GroupedTimeSeriesRepository(string rootFolder)
        {
            if (rootFolder == null) throw new ArgumentNullException("rootFolder");
            if (!Directory.Exists(rootFolder))
                throw new ArgumentException(string.Format("Folder '{0}' does not exist", rootFolder));
            // The trailing separator makes the root act as a folder for Uri.MakeRelativeUri and
            // for the prefix test in CombineWithRoot; the full path lets a relative root make a Uri.
            _rootFolder = Path.GetFullPath(rootFolder.EndsWith(Path.DirectorySeparatorChar) ? rootFolder : rootFolder + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Resolves a root-relative path and rejects one that leaves the root. GetFullPath
        /// collapses ".." first, so with root "C:\data\" the input "..\x.dfs0" becomes "C:\x.dfs0"
        /// and fails the test. A rooted input outside the root fails the same way. The root's
        /// trailing separator keeps "C:\database\x.dfs0" from counting as inside "C:\data\". The
        /// separator appended to fullPath lets the root folder itself pass. The unnormalized
        /// combined path is what is returned.
        /// </summary>
        private string CombineWithRoot(string relativePath)
        {
            var combined = Path.Combine(_rootFolder, relativePath);
            var rootFullPath = Path.GetFullPath(_rootFolder);
            var fullPath = Path.GetFullPath(combined);
            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Path '{0}' is outside of folder '{1}'", relativePath, _rootFolder));
            return combined;
        }

        /// <summary>
        /// A file that does not exist makes the Dfs0TimeSeriesRepository constructor throw
        /// ArgumentException rather than this returning false.
        /// </summary>
        public override bool Contains(string id)
        {
            var dfs0Id = Dfs0GroupedTimeSeriesId.Parse(id);
            var dfs0File = CombineWithRoot(dfs0Id.RelativeFilePath);
            var dfs0 = new Dfs0TimeSeriesRepository(dfs0File);
            return dfs0.Contains(dfs0Id.ObjId);
        }

        /// <summary>
        /// A group is a folder path relative to the root; a missing folder gives false, and a path
        /// outside the root throws.
        /// </summary>
        public override bool ContainsGroup(string group)
        {
            var folder = CombineWithRoot(group);
            return Directory.Exists(folder);
        }

        public override IEnumerable<TimeSeries<string, double>> GetAll()
        {
            return _GetTimeSeries(_rootFolder);
        }

        public override IEnumerable<TimeSeries<string, double>> GetByGroup(string group)
        {
            var folder = CombineWithRoot(group);
            return _GetTimeSeries(folder);
        }

        public override IEnumerable<string> GetFullNames(string group)
        {
            return GetByGroup(group).Select(t => t.FullName).ToArray();
        }

        public override IEnumerable<string> GetFullNames()
        {
            return _GetTimeSeries(_rootFolder).Select(t => t.FullName).ToArray();
        }

        public override Maybe<ITimeSeriesData<double>> GetValues(string id)
        {
            var dfs0Id = Dfs0GroupedTimeSeriesId.Parse(id);
            var dfs0File = CombineWithRoot(dfs0Id.RelativeFilePath);
            var dfs0 = new Dfs0TimeSeriesRepository(dfs0File);
            return dfs0.GetValues(dfs0Id.ObjId);
        }

        public override void SetValues(string id, ITimeSeriesData<double> data)
        {
            var dfs0Id = Dfs0GroupedTimeSeriesId.Parse(id);
            var dfs0File = CombineWithRoot(dfs0Id.RelativeFilePath);
            var dfs0 = new Dfs0TimeSeriesRepository(dfs0File);
            dfs0.SetValues(dfs0Id.ObjId, data);
        }

        /// <summary>
        /// Searches folder and all its subfolders for dfs0 files and lists every item of each as a
        /// series with no data loaded, carrying the file path and item id as metadata.
        /// </summary>
        private List<TimeSeries<string, double>> _GetTimeSeries(string folder)
        {
            var res = new List<TimeSeries<string, double>>();
            var dfs0Files = Directory.GetFiles(folder, "*.dfs0", SearchOption.AllDirectories);
            foreach (var dfs0File in dfs0Files)
            {
                // Paths are made relative to the root even when folder is a subfolder, so
                // GetByGroup yields the same ids as GetAll.
                var baseFolder = new Uri(_rootFolder);
                var currentFolder = new Uri(dfs0File);
                var relativeToRootFolder = baseFolder.MakeRelativeUri(currentFolder);
                var dfs0 = new Dfs0TimeSeriesRepository(dfs0File);
                foreach (var ts in dfs0.GetAll())
                {
                    // MakeRelativeUri yields forward slashes and URI escaping; the escaping is
                    // undone so this path part holds the on-disk name, e.g. a space.
                    var id = new Dfs0GroupedTimeSeriesId(Uri.UnescapeDataString(relativeToRootFolder.ToString()), ts.Id);
                    var newTimeseries = new TimeSeries<string, double>(id.ToString(), id.Name, id.Group);
                    var tsId = id.ObjId;
                    newTimeseries.SetMetadata(dfs0File, tsId);
                    res.Add(newTimeseries);
                }
            }

            return res;
        }

        /// <summary>
        /// If no dfs0 files exist for timeSeries, a new dfs0 file is created.
        /// Otherwise the timeseries alle added to the existing dfs0 file.
        /// </summary> 
        public override void Add(TimeSeries<string, double> timeSeries)
        {
            // Existing series are read through their short ids in file order, the new one is
            // appended last, and the whole file is rewritten from that list.
            var id = Dfs0GroupedTimeSeriesId.Parse(timeSeries.Id);
            var fileName = CombineWithRoot(id.RelativeFilePath);
            if (!File.Exists(fileName))
                timeSeries.WriteToDfs0File(fileName);
            else
            {
                var repo = new Dfs0TimeSeriesRepository(fileName);
                var allTimeSeries = new List<TimeSeries<string, double>>();
                foreach (var tsId in repo.GetIds())
                    allTimeSeries.Add(repo.Get(tsId).Single());
                allTimeSeries.Add(timeSeries);
                allTimeSeries.WriteToDfs0File(fileName);
            }
        }

        /// <summary>
        /// If last timeseries in the dfs0 file is removed, the dfs0 file is deleted
        /// </summary> 
        public override void Remove(string id)
        {
            var timeseriesId = Dfs0GroupedTimeSeriesId.Parse(id);
            var fileName = CombineWithRoot(timeseriesId.RelativeFilePath);
            var repo = new Dfs0TimeSeriesRepository(fileName);
            var allTimeSeries = new List<TimeSeries<string, double>>();
            // Every series whose FullName differs from the item id is kept; an id that matches
            // none still rewrites the file from all its series.
            foreach (var tsId in repo.GetAll().Select(ts => ts.FullName).Where(s => s != timeseriesId.ObjId))
                allTimeSeries.Add(repo.Get(tsId).Single());
            // When the removed series was the only one, the file is deleted rather than written
            // empty.
            if (allTimeSeries.Any())
                allTimeSeries.WriteToDfs0File(fileName);
            else
                File.Delete(fileName);
        }

        /// <summary>
        /// Timeseries is updated in the existing dfs0 file
        /// </summary> 
        public override void Update(TimeSeries<string, double> timeSeries)
        {
            var id = Dfs0GroupedTimeSeriesId.Parse(timeSeries.Id);
            var fileName = CombineWithRoot(id.RelativeFilePath);
            var repo = new Dfs0TimeSeriesRepository(fileName);
            var allTimeSeries = new List<TimeSeries<string, double>>();
            foreach (var tsId in repo.GetAll().Select(ts => ts.FullName))
                allTimeSeries.Add(string.CompareOrdinal(tsId, id.ObjId) == 0 ? timeSeries : repo.Get(tsId).Single());
            allTimeSeries.WriteToDfs0File(fileName);
        }
    }
}
