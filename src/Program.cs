/*
 * Keeps a local media library in step with external video. Recordings in local folders are renamed
 * and moved into series or movie folders. Each file listed by a configured device becomes a .strm
 * file holding its stream URL under the configured movies or series path. Run loads the JSON
 * config, lists every existing library file into m_Archive, and then processes recordings and then
 * sources; each stream written removes its path from m_Archive, so the entries left over are files
 * that no source produced in this run. Leftovers older than the clean timeout are deleted, empty
 * folders are pruned, and each configured XBMC host is asked to rescan. Successful TheTVDB lookups
 * are kept in two dictionaries that both processing methods share, so they are reused for the rest
 * of the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using TvdbLib;
using TvdbLib.Cache;
using TvdbLib.Data;

namespace SyncXBMC
{
    class Program
    {
        /// <summary>
        /// Created in Run with an XML cache in the "cache" folder; it must exist before
        /// ProcessRecordings or ProcessSource runs.
        /// </summary>
        private TvdbHandler m_TVDB;
        /// <summary>
        /// Holds every file found under both library paths at start-up, with '/' separators.
        /// ProcessSource removes each path it produces, so what remains at cleanup time are the
        /// files that no source produced in this run.
        /// </summary>
        private SortedSet<string> m_Archive;
        /// <summary>
        /// Holds the .strm paths produced in this run across all sources. A path is written only
        /// once, so the first source that yields it supplies its URL.
        /// </summary>
        private SortedSet<string> m_Streams;
        /// <summary>
        /// Holds the search results for each series name. A search that throws stores no entry, so
        /// the same name is searched again for the next file.
        /// </summary>
        private Dictionary<string, List<TvdbSearchResult>> m_SeriesMap = new Dictionary<string,List<TvdbSearchResult>>();
        /// <summary>
        /// Holds full series records with their episodes, keyed by search result id. A fetch that
        /// fails stores nothing and is tried again later.
        /// </summary>
        private Dictionary<int, TvdbSeries> m_SeriesInfo = new Dictionary<int, TvdbSeries>();
        /// <summary>
        /// Run-wide counters for the summary line. "Active" means the .strm already existed,
        /// "added" means it was newly created, and "deleted" means cleanup removed it.
        /// </summary>
        private int m_nMoviesActive = 0;
        private int m_nMoviesDeleted = 0;
        private int m_nMoviesAdded = 0;
        private int m_nEpisodesActive = 0;
        private int m_nEpisodesDeleted = 0;
        private int m_nEpisodesAdded = 0;

        public static Program Instance { get; set; }
        public Config Cfg { get; set; }

        /// <summary>
        /// Replaces every character the platform forbids in file names, and every dot, with '_'.
        /// For example, "A/B. C" becomes "A_B_ C", because '/' is invalid on every platform.
        /// </summary>
        static string ValidateFileName(string a_Name)
        {
            char[] invalids = Path.GetInvalidFileNameChars();
            foreach (var c in invalids)
            {
                a_Name = a_Name.Replace(c, '_');
            }

            // Because dots are replaced too, the only dot in the names built from this result is
            // the extension appended afterward.
            a_Name = a_Name.Replace('.', '_');

            return a_Name;
        }

        /// <summary>
        /// Converts backslashes to '/' and guarantees a trailing '/', so names can be appended
        /// directly. For example, "D:\Media\Movies" becomes "D:/Media/Movies/".
        /// </summary>
        static string ValidatePath(string a_Path)
        {
            a_Path = a_Path.Replace('\\', '/');
            if (!a_Path.EndsWith("/"))
                a_Path += "/";
            return a_Path;
        }

        /// <summary>
        /// Walks the tree depth-first and adds every file at every level to the set.
        /// </summary>
        static void CatalogFiles(string a_sDirectory, SortedSet<string> a_Files)
        {
            string[] files = Directory.GetFiles(a_sDirectory);
            foreach(var file in files)
            {
                // The separators are normalized so that entries compare equal to the '/' paths
                // ProcessSource builds and removes from m_Archive.
                a_Files.Add(file.Replace('\\','/'));
            }

            string[] dirs = Directory.GetDirectories(a_sDirectory);
            foreach (var dir in dirs)
            {
                CatalogFiles(dir, a_Files);
            }
        }

        /// <summary>
        /// Children are handled before the parent, so a parent that becomes empty once its children
        /// are deleted is removed in the same pass. The directory passed in is itself deleted if it
        /// ends up empty. Deletion failures are ignored and leave the folder in place.
        /// </summary>
        static void RemoveEmptyDirectories(string a_sDirectory)
        {
            string[] dirs = Directory.GetDirectories(a_sDirectory);
            foreach (var dir in dirs)
            {
                RemoveEmptyDirectories(dir);
            }

            if (Directory.GetDirectories(a_sDirectory).Length == 0 && Directory.GetFiles(a_sDirectory).Length == 0)
            {
                try
                {
                    Directory.Delete(a_sDirectory);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores the single Program in Instance before running it.
        /// </summary>
        static void Main(string[] args)
        {
            Instance = new Program();
            Instance.Run(args);
        }

        /// <summary>
        /// Uses local time, formatted with the current culture's short date and short time
        /// patterns.
        /// </summary>
        private string GetLogPrefix()
        {
            return DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + ": ";
        }

        /// <summary>
        /// Before Cfg is loaded, messages go to the console; after that, they are appended to the
        /// configured info log.
        /// </summary>
        private void LogInfo(string a_Format, params object[] a_args)
        {
            string logstring = GetLogPrefix() + string.Format(a_Format, a_args) + "\r\n";
            if (Cfg != null)
                File.AppendAllText(Cfg.m_InfoLog, logstring);
            else
                Console.Write(logstring);
        }

        private void LogError(string a_Format, params object[] a_args)
        {
            string logstring = GetLogPrefix() + string.Format(a_Format, a_args) + "\r\n";
            if (Cfg != null)
                File.AppendAllText(Cfg.m_ErrorLog, logstring);
            else
                Console.Write(logstring);
        }

        /// <summary>
        /// The order of steps matters. Config and paths come first, then the catalog, then
        /// recordings and sources (which shrink m_Archive), then cleanup of what remains, then the
        /// XBMC rescan. Any exception not caught inside a step ends the run at the outer catch.
        /// </summary>
        private void Run(string[] args)
        {
            try
            {
                string cfgFilePath = "Config.json";
                // The first command-line argument overrides the default config file name, which is
                // resolved against the working directory.
                if (args.Length > 0)
                    cfgFilePath = args[0];

                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Config));

                //load config file
                FileStream fs;
                try
                {
                    // Only a missing file is handled here. A malformed or unreadable config
                    // reaches the outer catch and ends the run.
                    fs = File.Open(cfgFilePath, FileMode.Open);
                    Cfg = ser.ReadObject(fs) as Config;
                    fs.Close();
                }
                catch (FileNotFoundException)
                {   
                    //...create a basic one
                    Cfg = new Config();
                    // The default config is written back out, so the next run finds a file to
                    // edit, and this run carries on with the default values.
                    fs = File.Open(cfgFilePath, FileMode.Create);
                    ser.WriteObject(fs, Cfg);
                    fs.Close();
                }

                // The library paths are normalized before cataloging and before any .strm path is
                // built from them, so the strings in m_Archive and the built paths use the same
                // form.
                Cfg.m_MoviesPath = ValidatePath(Cfg.m_MoviesPath);
                Directory.CreateDirectory(Cfg.m_MoviesPath);

                Cfg.m_SeriesPath = ValidatePath(Cfg.m_SeriesPath);
                Directory.CreateDirectory(Cfg.m_SeriesPath);

                //start logs
                File.WriteAllText(Cfg.m_InfoLog, GetLogPrefix() + "Log Start\r\n");
                // Both log files are overwritten here, so each file holds only the current run.
                File.WriteAllText(Cfg.m_ErrorLog, GetLogPrefix() + "Log Start\r\n");

                //catalog existing files
                m_Archive = new SortedSet<string>();
                CatalogFiles(Cfg.m_MoviesPath, m_Archive);
                LogInfo("Found {0} movies in {1}..", m_Archive.Count, Cfg.m_MoviesPath);

                // The episode count is derived from the difference. For example, 10 files after
                // the movies pass and 25 after the series pass logs 15 episodes.
                int nMovies = m_Archive.Count;

                CatalogFiles(Cfg.m_SeriesPath, m_Archive);
                LogInfo("Found {0} episodes in {1}..", m_Archive.Count - nMovies, Cfg.m_SeriesPath);

                m_Streams = new SortedSet<string>();

                //init TVDB API
                if (!Directory.Exists("cache"))
                    Directory.CreateDirectory("cache");
                // The cache folder is relative to the working directory. The handler must be
                // created and its cache initialized before any series lookup.
                m_TVDB = new TvdbHandler(new XmlCacheProvider("cache"), "YOUR_TVDB_API_KEY");
                m_TVDB.InitCache();

                // A missing recordings or sources list in the config skips that step.
                if(Cfg.m_Recordings != null)
                {
                    foreach (var rec in Cfg.m_Recordings)
                    {
                        ProcessRecordings(rec);
                    }
                }

                if(Cfg.m_Sources != null)
                {
                    foreach(var src in Cfg.m_Sources)
                    {
                        ProcessSource(src);
                    }
                }

                // Only entries still in m_Archive are checked. Every stream produced in this run
                // is rewritten, which refreshes its write time, so the age measured here is the
                // time since a source last produced the file. For example, with CleanTime 48 a
                // file written 50 hours ago is deleted, while one written 30 hours ago logs
                // "Removing ... in 18:00:00".
                if (Cfg.m_bEnableClean)
                {
                    // m_CleanTime is a number of hours.
                    TimeSpan timeOut = new TimeSpan(Cfg.m_CleanTime, 0, 0);
                    LogInfo("Cleaning up library..");
                    foreach (var f in m_Archive)
                    {
                        try
                        {
                            TimeSpan dt = DateTime.UtcNow - File.GetLastWriteTimeUtc(f);
                            if (dt > timeOut)
                            {
                                File.Delete(f);
                                LogInfo("Removed {0}", f);
                                // A removed file counts as an episode when its path contains the
                                // series library path; otherwise it counts as a movie.
                                if (f.Contains(Cfg.m_SeriesPath))
                                    m_nEpisodesDeleted++;
                                else
                                    m_nMoviesDeleted++;
                            }
                            else
                            {
                                LogInfo("Removing {0} in {1}", f, (timeOut - dt).ToString());
                            }
                        }
                        catch
                        {
                            // A failure to read the timestamp or delete the file leaves it in
                            // place, uncounted, and cleanup moves on to the next file.
                            LogError("ERROR: Failed to delete {0}.", f);
                        }
                    }

                    //cleanup empty directories
                    RemoveEmptyDirectories(Cfg.m_SeriesPath);
                    // Each library root is also removed if it ends up empty; the next run
                    // re-creates it at start-up.
                    RemoveEmptyDirectories(Cfg.m_MoviesPath);
                }

                LogInfo("Done, Movies: {0} active, {1} added, {2} deleted, Episodes: {3} active, {4} added, {5} deleted.", m_nMoviesActive, m_nMoviesAdded, m_nMoviesDeleted, m_nEpisodesActive, m_nEpisodesAdded, m_nEpisodesDeleted);

                if (Cfg.m_XBMCs != null)
                {
                    foreach (var xbmc in Cfg.m_XBMCs)
                    {
                        XBMCRPC rpc = new XBMCRPC();
                        // Each configured entry is a base address, and "/jsonrpc" is appended to
                        // it. Every host gets its own client.
                        rpc.BaseURL = xbmc + "/jsonrpc";
                        LogInfo("Updating XBMC: " + rpc.BaseURL);
                        try
                        {
                            // A failure on one host is logged, and the remaining hosts are still
                            // updated.
                            rpc.UpdateLibrary();
                        }
                        catch(Exception e)
                        {
                            LogError("ERROR: Failed to update XBMC @ {0}, Exception: {1}", xbmc, e.ToString());
                        }
                    }
                }

            }
            catch(Exception e)
            {
                // Reaches the console instead of the error log if the failure happened before the
                // config was loaded.
                LogError("Caught Exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Moves finished recordings out of a source folder. A file whose name contains SxxExx and
        /// a " - " style separator is looked up on TheTVDB and moved into a series folder under a
        /// normalized episode name. Any other file is moved unchanged into the movies folder. A
        /// file that cannot be matched or moved stays where it is, so a later run tries it again.
        /// </summary>
        private void ProcessRecordings(RecordingSource a_Src)
        {
            //make sure directories have / at end
            a_Src.m_SrcDirectory = ValidatePath(a_Src.m_SrcDirectory);
            a_Src.m_MoviesDirectory = ValidatePath(a_Src.m_MoviesDirectory);
            a_Src.m_SeriesDirectory = ValidatePath(a_Src.m_SeriesDirectory);

            LogInfo("Processing Recordings {0}...", a_Src.m_SrcDirectory);

            // Only the top level of the source folder is read; subfolders are not visited.
            string[] files = Directory.GetFiles(a_Src.m_SrcDirectory);
            foreach (var f in files)
            {
                // The file name is the text after the last '/'. A path without any '/' is skipped.
                var last = f.LastIndexOf('/');
                if (last >= 0)
                {
                    string filename = f.Substring(last + 1);
                    string ext = string.Empty;
                    // The extension is taken from the last dot in the full path and includes the
                    // dot; it is empty when no dot is found.
                    var dot = f.LastIndexOf('.');
                    if (dot > 0)
                        ext = f.Substring(dot);

                    //check if SxxExx
                    if (System.Text.RegularExpressions.Regex.IsMatch(filename, @"S\d+E\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // The series name is the text before the first '-'. For example, "Show -
                        // S02E05.ts" gives seriesname "Show" and bare_eps "S02E05.ts". A matching
                        // file with no '-' is left in place.
                        int sep = filename.IndexOf('-');
                        if (sep >= 0)
                        {
                            string seriesname = filename.Substring(0, sep).Trim();
                            string bare_eps = filename.Substring(sep + 1).Trim();

                            if (!m_SeriesMap.ContainsKey(seriesname))
                            {
                                try
                                {
                                    m_SeriesMap[seriesname] = m_TVDB.SearchSeries(seriesname);
                                }
                                catch (Exception e)
                                {
                                    LogError("SearchSeries() Exception: {0}", e.ToString());
                                    // A failed search skips only this file.
                                    continue;
                                }
                            }

                            var searchResults = m_SeriesMap[seriesname];

                            // With no search results the file stays in the source folder.
                            if (searchResults != null && searchResults.Count > 0)
                            {
                                // The first S and E number groups become integers. For
                                // "S02E05.ts", s is 2 and e is 5.
                                int s = int.Parse(System.Text.RegularExpressions.Regex.Match(bare_eps, @"S\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value.Substring(1));
                                int e = int.Parse(System.Text.RegularExpressions.Regex.Match(bare_eps, @"E\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value.Substring(1));

                                bool found = false;
                                // Every search result is checked. A result whose series cannot be
                                // fetched is skipped through the inner continue, and the next
                                // result is tried.
                                foreach (var s_result in searchResults)
                                {
                                    if (!m_SeriesInfo.ContainsKey(s_result.Id))
                                    {
                                        try
                                        {
                                            m_SeriesInfo[s_result.Id] = m_TVDB.GetFullSeries(s_result.Id, TvdbLanguage.DefaultLanguage, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogError("GetFullSeries() exception: {0}", ex.ToString());
                                            continue;
                                        }
                                    }

                                    var series = m_SeriesInfo[s_result.Id];

                                    foreach (var ep in series.Episodes)
                                    {
                                        if (ep.SeasonNumber == s && ep.EpisodeNumber == e)
                                        {
                                            // The episode part is rebuilt from the TVDB record.
                                            // For example, season 2, episode 5, titled "A.B" gives
                                            // "S02E05 A_B".
                                            bare_eps = "S" + ep.SeasonNumber.ToString("00") + "E" + ep.EpisodeNumber.ToString("00") + " " + ValidateFileName(ep.EpisodeName);
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                // When no episode matched, the recording is left where it is.
                                if (found)
                                {
                                    try
                                    {
                                        filename = bare_eps + ext;
                                        // The target folder is named after the raw series name
                                        // taken from the file, under the recording source's series
                                        // folder.
                                        string dir = a_Src.m_SeriesDirectory + seriesname + "/";
                                        if (!Directory.Exists(dir))
                                            Directory.CreateDirectory(dir);

                                        string newpath = dir + filename;

                                        File.Move(f, newpath);
                                        LogInfo("Moved {0} -> {1}", f, newpath);
                                    }
                                    catch { }
                                }

                            }
                        }
                    }
                    else //assume a movie
                    {
                        // A file without a SxxExx pattern is moved under its own name into the
                        // movies folder.
                        try
                        {
                            if (!Directory.Exists(a_Src.m_MoviesDirectory))
                                Directory.CreateDirectory(a_Src.m_MoviesDirectory);

                            string newpath = a_Src.m_MoviesDirectory + filename;

                            File.Move(f, newpath);
                            LogInfo("Moved {0} -> {1}", f, newpath);
                        }
                        catch{}
                    }
                }
            }
        }

        /// <summary>
        /// Turns every file listed by one device into a .strm file. For each configured path, files
        /// classified by Cfg as episodes must resolve to a TVDB episode, either through their
        /// SxxExx tag or by title. The stream then goes to series/show/"SxxEyy Title".strm, and
        /// other files go straight into the movies folder. Each produced path is removed from
        /// m_Archive and recorded in m_Streams before its URL is written.
        /// </summary>
        private void ProcessSource(VideoSource a_Src)
        {
            LogInfo("Processing Source {0}...", a_Src.m_UPNPDevice);
            ContentDirectory cd = new ContentDirectory();
            // If the connection fails, the whole source is skipped.
            if (!cd.ConnectToDevice(a_Src.m_UPNPDevice))
            {
                LogError("ERROR: Failed to connect to device {0}.", a_Src.m_UPNPDevice);
                return;
            }
            // The config's ignore filter is handed to the content directory before any listing.
            cd.IgnoreFilter = Cfg.m_IgnoreFilter;

            //add every file in each path
            foreach (var p in a_Src.m_Paths)
            {
                LogInfo("Processing Path {0}...", p.m_Path);
                // If the listing fails, only this path is skipped; the remaining paths still run.
                var folder = cd.GetFiles(null, "", p.m_Path, true);
                if (folder == null)
                {
                    LogError("ERROR: GetFiles() return an null folder for path {0}", p.m_Path);
                    continue;
                }

                // The path's recursive flag decides whether files in subfolders are included.
                var files = folder.GetFiles(p.m_bRecursive);

                //for each file: create a file, write url into it, and save it in the correct place
                foreach (var f in files)
                {
                    //path
                    string path = string.Empty;

                    List<string> dirs = new List<string>();
                    dirs.AddRange(f.m_Path.Split('/'));
                    if (dirs.Count >= 1)
                    {
                        //test against config's tv filter
                        bool isEpisode = Cfg.IsEpisode(f.m_Path);

                        //check if we should skip it...
                        if (!isEpisode && p.m_bEpisodesOnly)
                            continue;

                        // Files not classified as episodes are treated as movies, unless the path
                        // is marked episodes-only, in which case they were skipped just above.
                        if (isEpisode)
                        {
                            // After stripping, the last two entries are expected to be the series
                            // folder and the file, so fewer than two entries skips the file.
                            Cfg.StripFolders(dirs);

                            if (dirs.Count < 2)
                                continue;

                            // For example, ".../Show/S01E02" gives seriesname "Show" and filename
                            // "S01E02", both passed through ValidateFileName.
                            string seriesname = ValidateFileName(dirs[dirs.Count - 2]), filename = ValidateFileName(dirs[dirs.Count - 1]);

                            if (!m_SeriesMap.ContainsKey(seriesname))
                            {
                                try
                                {
                                    m_SeriesMap[seriesname] = m_TVDB.SearchSeries(seriesname);
                                }
                                catch (Exception e)
                                {
                                    LogError("SearchSeries() Exception: {0}", e.ToString());
                                    continue;
                                }
                            }

                            var searchResults = m_SeriesMap[seriesname];

                            if (searchResults == null || searchResults.Count == 0)
                                continue;

                            // A name without SxxExx is matched by title: the escaped name is
                            // searched for inside each episode title, so "Pilot" matches an
                            // episode titled "The Pilot".
                            if (!System.Text.RegularExpressions.Regex.IsMatch(filename, @"S\d+E\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            {
                                bool found = false;

                                foreach (var s_result in searchResults)
                                {
                                    if (!m_SeriesInfo.ContainsKey(s_result.Id))
                                    {
                                        try
                                        {
                                            m_SeriesInfo[s_result.Id] = m_TVDB.GetFullSeries(s_result.Id, TvdbLanguage.DefaultLanguage, false);
                                        }
                                        catch (Exception e)
                                        {
                                            LogError("GetFullSeries() exception: {0}", e.ToString());
                                            continue;
                                        }
                                    }

                                    var series = m_SeriesInfo[s_result.Id];

                                    foreach (var ep in series.Episodes)
                                    {
                                        // The cleaned file name is matched as text anywhere in
                                        // each episode title, ignoring case.
                                        if (System.Text.RegularExpressions.Regex.IsMatch(ep.EpisodeName, System.Text.RegularExpressions.Regex.Escape(filename), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                        {
                                            filename = "S" + ep.SeasonNumber.ToString("00") + "E" + ep.EpisodeNumber.ToString("00") + " " + ValidateFileName(ep.EpisodeName);
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                // An episode that cannot be identified gets no stream file.
                                if(!found)
                                    continue;
                            }
                            else
                            {
                                // The first S and E number groups give season and episode. For
                                // "S01E02", s is 1 and e is 2.
                                int s = int.Parse(System.Text.RegularExpressions.Regex.Match(filename, @"S\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value.Substring(1));
                                int e = int.Parse(System.Text.RegularExpressions.Regex.Match(filename, @"E\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value.Substring(1));

                                bool found = false;

                                foreach (var s_result in searchResults)
                                {
                                    if (!m_SeriesInfo.ContainsKey(s_result.Id))
                                    {
                                        try
                                        {
                                            m_SeriesInfo[s_result.Id] = m_TVDB.GetFullSeries(s_result.Id, TvdbLanguage.DefaultLanguage, false);
                                        }
                                        catch (Exception e1)
                                        {
                                            LogError("GetFullSeries() exception: {0}", e1.ToString());
                                            continue;
                                        }
                                    }

                                    var series = m_SeriesInfo[s_result.Id];

                                    foreach (var ep in series.Episodes)
                                    {
                                        if (ep.SeasonNumber == s && ep.EpisodeNumber == e)
                                        {
                                            filename = "S" + ep.SeasonNumber.ToString("00") + "E" + ep.EpisodeNumber.ToString("00") + " " + ValidateFileName(ep.EpisodeName);
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                if(!found)
                                    continue;
                            }

                            // For example, this builds m_SeriesPath + "Show/S01E02 Title.strm";
                            // the library path already ends with '/'.
                            path = Cfg.m_SeriesPath + seriesname + "/" + filename + ".strm";
                        }
                        else
                        {
                            // A movie keeps its cleaned last path segment as its name. An empty
                            // name, as from a trailing '/', is skipped.
                            string filename = ValidateFileName(dirs[dirs.Count - 1]);
                            if (string.IsNullOrEmpty(filename))
                                continue;
                            path = Cfg.m_MoviesPath + filename + ".strm";
                        }

                        //still in archive? remove
                        m_Archive.Remove(path);

                        //don't duplicate streams
                        if (m_Streams.Contains(path))
                            continue;
                        // The path is removed from m_Archive before the duplicate check, so it is
                        // kept from cleanup even when another source already produced it. A
                        // duplicate is neither counted nor rewritten.
                        m_Streams.Add(path);

                        //ensure directory
                        var last = path.LastIndexOf('/');
                        // Every built path contains a '/' because the library paths end with one,
                        // so last is never negative here.
                        string sdir = path.Substring(0, last);

                        if(!Directory.Exists(sdir))
                            Directory.CreateDirectory(sdir);

                        // A stream counts as added only if its file did not exist before this
                        // write; an existing file counts as active.
                        if (!File.Exists(path))
                        {
                            LogInfo("Adding {1}: {0}", path, isEpisode ? "series" : "movie");
                            if (isEpisode)
                                m_nEpisodesAdded++;
                            else
                                m_nMoviesAdded++;
                        }
                        else
                        {
                            if (isEpisode)
                                m_nEpisodesActive++;
                            else
                                m_nMoviesActive++;
                        }
                        //write the url to it
                        try
                        {
                            // The file is rewritten even when it exists, which refreshes its write
                            // time and keeps it from the age-based cleanup. A write failure is
                            // logged, and the stream has already been counted.
                            File.WriteAllText(path, f.m_URL);
                        }
                        catch (Exception e)
                        {
                            LogError("Failed to write stream file {0}, exception: {1}", path, e.ToString());
                        }
                    }
                }
            }
        }
    }
}
