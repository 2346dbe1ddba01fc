/*
 * Holds the program's settings: video sources reached through a named UPnP device and their paths,
 * recording folders, XBMC hosts, log names and regex lists, with defaults set by the field
 * initializers. StripFolders and IsEpisode/IsMovie apply those regex lists: the first drops path
 * parts, the second sorts a path as episode or movie, and IsMovie is always the exact negation of
 * IsEpisode.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace SyncXBMC
{
    [DataContract]
    public class VideoPath
    {
        [DataMember]
        public bool m_bRecursive = true;

        [DataMember]
        public bool m_bEpisodesOnly = false;

        [DataMember]
        public string m_Path = string.Empty;
    }

    [DataContract]
    public class VideoSource
    {
        [DataMember]
        public string m_UPNPDevice = string.Empty;

        [DataMember]
        public VideoPath[] m_Paths = new VideoPath[] { new VideoPath() };
    }

    [DataContract]
    public class RecordingSource
    {
        [DataMember]
        public string m_SrcDirectory = string.Empty;

        [DataMember]
        public string m_MoviesDirectory = string.Empty;

        [DataMember]
        public string m_SeriesDirectory = string.Empty;
    }

    [DataContract]
    public class Config
    {
        [DataMember]
        public bool m_bEnableClean = true;

        [DataMember]
        public int m_CleanTime = 24;

        [DataMember]
        public string m_ErrorLog = "Errors.log";

        [DataMember]
        public string m_InfoLog = "Info.log";

        [DataMember]
        public string m_MoviesPath = @"//fileserver.example/NAS2/Streams/Movies/";

        [DataMember]
        public string m_SeriesPath = @"//fileserver.example/NAS2/Streams/Series/";

        [DataMember]
        public string[] m_XBMCs = new string[] { "http://player1.example" };

        [DataMember]
        public VideoSource[] m_Sources = new VideoSource[0];

        [DataMember]
        public RecordingSource[] m_Recordings = new RecordingSource[0];

        [DataMember]
        public string[] m_IgnoreFilter = new string[] { "no content", "unable to load the content", "clips" };

        [DataMember]
        public string[] m_StripFolders = new string[] { "Full Episodes" };

        /// <summary>
        /// These patterns are unanchored and matched case-insensitively, so "Show S01E02" or
        /// "Show/Season 3/x" anywhere in a path marks it as an episode.
        /// </summary>
        [DataMember]
        public string[] m_EpisodeFilter = new string[] { @"S\d+E\d+", @"Season \d+" };


        /// <summary>
        /// Edits the list in place, removing each part that any m_StripFolders pattern matches
        /// anywhere, ignoring case; for example ["Show", "Full Episodes", "Ep1"] becomes ["Show",
        /// "Ep1"].
        /// </summary>
        public void StripFolders(List<string> a_Parts)
        {
            for (int iPart = 0; iPart < a_Parts.Count; iPart++)
            {
                foreach (var strip in m_StripFolders)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(a_Parts[iPart], strip, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // The post-decrement keeps the index on the same slot, so the part that
                        // shifts down into it is tested too; break stops the remaining patterns
                        // from running against that new occupant in this pass.
                        a_Parts.RemoveAt(iPart--);
                        break;
                    }
                }
            }
        }

        public bool IsMovie(string a_path)
        {
            // Any path that no episode pattern matches counts as a movie, including every path
            // when m_EpisodeFilter is empty.
            return !IsEpisode(a_path);
        }

        /// <summary>
        /// Returns true at the first matching pattern and false when none match or the list is
        /// empty.
        /// </summary>
        public bool IsEpisode(string a_path)
        {
            foreach (var filter in m_EpisodeFilter)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(a_path, filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
