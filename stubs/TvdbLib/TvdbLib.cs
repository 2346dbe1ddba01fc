// Stand-in for the TvdbLib library: the TV database can't be reached here, so its series come from
// XML files in the cache folder, one per series:
// <Series id="100" name="Show One"><Episode season="1" number="1" name="The Pilot"/></Series>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TvdbLib.Cache;
using TvdbLib.Data;

namespace TvdbLib.Cache
{
    public class XmlCacheProvider
    {
        public XmlCacheProvider(string a_Folder)
        {
            Folder = a_Folder;
        }

        public string Folder { get; private set; }
    }
}

namespace TvdbLib.Data
{
    public class TvdbLanguage
    {
        public static readonly TvdbLanguage DefaultLanguage = new TvdbLanguage();
    }

    public class TvdbSearchResult
    {
        public int Id { get; set; }
    }

    public class TvdbEpisode
    {
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        public string EpisodeName { get; set; }
    }

    public class TvdbSeries
    {
        public List<TvdbEpisode> Episodes { get; set; }
    }
}

namespace TvdbLib
{
    public class TvdbHandler
    {
        private XmlCacheProvider m_Cache;
        private Dictionary<int, XmlElement> m_Series = new Dictionary<int, XmlElement>();

        // The API key is not checked.
        public TvdbHandler(XmlCacheProvider a_Cache, string a_ApiKey)
        {
            m_Cache = a_Cache;
        }

        /// <summary>
        /// Loads every series file in the cache folder, in file name order. Episodes are read
        /// by GetFullSeries, as the database sends them only then.
        /// </summary>
        public void InitCache()
        {
            string[] files = Directory.GetFiles(m_Cache.Folder, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlElement root = doc.DocumentElement;
                if (root == null || root.Name != "Series")
                    continue;

                int id = int.Parse(root.GetAttribute("id"));
                m_Series[id] = root;
            }
        }

        /// <summary>
        /// Every loaded series whose name contains a_Name, ignoring case.
        /// </summary>
        public List<TvdbSearchResult> SearchSeries(string a_Name)
        {
            List<TvdbSearchResult> results = new List<TvdbSearchResult>();
            foreach (var series in m_Series)
            {
                if (series.Value.GetAttribute("name").IndexOf(a_Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    results.Add(new TvdbSearchResult() { Id = series.Key });
            }

            return results;
        }

        public TvdbSeries GetFullSeries(int a_Id, TvdbLanguage a_Language, bool a_bLoadBanners)
        {
            XmlElement root;
            if (!m_Series.TryGetValue(a_Id, out root))
                throw new Exception("Series " + a_Id + " is not in the cache.");

            TvdbSeries series = new TvdbSeries() { Episodes = new List<TvdbEpisode>() };
            foreach (XmlElement ep in root.GetElementsByTagName("Episode"))
            {
                series.Episodes.Add(new TvdbEpisode()
                {
                    SeasonNumber = int.Parse(ep.GetAttribute("season")),
                    EpisodeNumber = int.Parse(ep.GetAttribute("number")),
                    EpisodeName = ep.GetAttribute("name")
                });
            }

            return series;
        }
    }
}
