using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Xunit;

namespace SyncXBMC.Tests
{
    // Each test runs the built SyncXBMC.exe with mono in a new folder, as a user starts it.
    public class ProgramTests
    {
        /// <summary>
        /// Episode 3's title holds ':' and ')', so the tests see that such characters survive into
        /// file names and URLs.
        /// </summary>
        public const string SERIES = "<Series id=\"100\" name=\"Show One\"><Episode season=\"1\" number=\"1\" name=\"The Pilot\"/>"
            + "<Episode season=\"1\" number=\"2\" name=\"Second Title\"/><Episode season=\"1\" number=\"3\" name=\"Second: Part)\"/></Series>";

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SyncXBMC.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Touch(string a_Root, params string[] a_Files)
        {
            foreach (var f in a_Files)
            {
                string path = Path.Combine(a_Root, f);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
        }

        /// <summary>
        /// Paths are joined with '/', as mono runs on Unix here. No player is listed, and folder
        /// parts named "Full Episodes" or "Season" plus digits are stripped.
        /// </summary>
        public static Config NewConfig(string a_Dir)
        {
            return new Config()
            {
                m_MoviesPath = a_Dir + "/Library/Movies",
                m_SeriesPath = a_Dir + "/Library/Series",
                m_XBMCs = new string[0],
                m_StripFolders = new string[] { "Full Episodes", @"Season \d+" }
            };
        }

        public static void Run(string a_Dir, Config a_Cfg, string a_Devices = "")
        {
            Directory.CreateDirectory(Path.Combine(a_Dir, "cache"));
            File.WriteAllText(Path.Combine(a_Dir, "cache/showone.xml"), SERIES);
            using (var fs = File.Create(Path.Combine(a_Dir, "Config.json")))
            {
                new DataContractJsonSerializer(typeof(Config)).WriteObject(fs, a_Cfg);
            }

            // Config.json is found through WorkingDirectory. UseShellExecute must be false for
            // EnvironmentVariables to take effect.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyncXBMC.exe") + "\" Config.json") { WorkingDirectory = a_Dir, UseShellExecute = false };
            psi.EnvironmentVariables["UPNP_DEVICES"] = a_Devices;
            using (var p = Process.Start(psi))
            {
                // Waits at most two minutes (120000 ms), so a hung run fails here instead of
                // blocking the suite.
                Assert.True(p.WaitForExit(120000));
            }
            Assert.Contains("Done, Movies: ", File.ReadAllText(Path.Combine(a_Dir, "Info.log")));
        }

        static string[] LibraryFiles(string a_Dir)
        {
            // Cutting a_Dir.Length + 1 characters turns "<dir>/Library/Movies/Big Film.strm" into
            // "Library/Movies/Big Film.strm", and ordinal order makes the array comparable.
            return Directory.GetFiles(Path.Combine(a_Dir, "Library"), "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(a_Dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void SourcesBecomeStrmFiles()
        {
            string dir = NewFolder(), devices = Path.Combine(dir, "devices");
            // Only four of these eight files are expected in the library. Top Film.mkv sits at the
            // server's top level yet is kept, while Inner Film, below the non-recursive "Top", is
            // not.
            Touch(devices + "/Server1", "Movies/Action/Big Film.mkv", "Movies/Clips/A Clip.mkv", "Top Film.mkv", "Top/Inner Film.mkv",
                "TV/Trailer.mkv", "TV/Show One/Show One S01E02.mkv", "TV/Show One/Season 1/Second: Part).mkv", "TV/Show One/Season 1/Unknown Title.mkv");

            Config cfg = NewConfig(dir);
            cfg.m_Sources = new VideoSource[]
            {
                new VideoSource()
                {
                    m_UPNPDevice = "Server1",
                    m_Paths = new VideoPath[]
                    {
                        new VideoPath() { m_Path = "Movies" },
                        new VideoPath() { m_Path = "Top", m_bRecursive = false },
                        new VideoPath() { m_Path = "TV", m_bEpisodesOnly = true }
                    }
                },
                new VideoSource() { m_UPNPDevice = "Missing" }
            };
            Run(dir, cfg, devices);

            Assert.Equal(new string[] { "Library/Movies/Big Film.strm", "Library/Movies/Top Film.strm",
                "Library/Series/Show One/S01E02 Second Title.strm", "Library/Series/Show One/S01E03 Second: Part).strm" }, LibraryFiles(dir));
            // The URL names the server by 36 characters of hex digits and dashes, and the file by
            // its "$"-joined object id. The id is escaped here because it holds '$', ')' and '.'.
            Assert.Matches(@"^upnp://[0-9a-f-]{36}/0\$TV\$Show One\$Season 1\$Second: Part\)\.mkv$", File.ReadAllText(dir + "/Library/Series/Show One/S01E03 Second: Part).strm"));
            Assert.Contains("Done, Movies: 0 active, 2 added, 0 deleted, Episodes: 0 active, 2 added, 0 deleted.", File.ReadAllText(dir + "/Info.log"));
            string errors = File.ReadAllText(dir + "/Errors.log");
            Assert.Contains("ERROR: Failed to connect to device Missing.", errors);
            Assert.DoesNotContain("Exception", errors);
        }

        [Fact]
        public void RecordingsAreSorted()
        {
            string dir = NewFolder();
            // Show One is in the cache, no series file names Nobody Knows, and A Movie has no
            // "SxxEyy" part.
            Touch(dir, "Rec/Show One - S01E01.ts", "Rec/A Movie.ts", "Rec/Nobody Knows - S01E01.ts", "Rec/Broken Show - S01E01.ts");
            // The database fails to send this series' episodes; the run goes on without it.
            Directory.CreateDirectory(dir + "/cache");
            File.WriteAllText(dir + "/cache/broken.xml", "<Series id=\"200\" name=\"Broken Show\"><Episode season=\"1\" number=\"\" name=\"\"/></Series>");

            Config cfg = NewConfig(dir);
            cfg.m_Recordings = new RecordingSource[]
            {
                new RecordingSource() { m_SrcDirectory = dir + "/Rec", m_MoviesDirectory = dir + "/Recorded/Movies", m_SeriesDirectory = dir + "/Recorded/Series" }
            };
            Run(dir, cfg);

            Assert.True(File.Exists(dir + "/Recorded/Series/Show One/S01E01 The Pilot.ts"));
            Assert.True(File.Exists(dir + "/Recorded/Movies/A Movie.ts"));
            // Only the recordings whose series could not be resolved are expected to stay behind
            // in Rec.
            Assert.Equal(new string[] { dir + "/Rec/Broken Show - S01E01.ts", dir + "/Rec/Nobody Knows - S01E01.ts" }, Directory.GetFiles(dir + "/Rec").OrderBy(f => f, StringComparer.Ordinal));
            Assert.Contains("GetFullSeries() exception", File.ReadAllText(dir + "/Errors.log"));
        }

        [Fact]
        public void CleanRemovesOldFilesNoSourceOffers()
        {
            string dir = NewFolder(), devices = Path.Combine(dir, "devices");
            Touch(devices + "/Server1", "Kept.mkv");
            Touch(dir, "Library/Movies/Kept.strm", "Library/Movies/Old.strm", "Library/Movies/Fresh.strm", "Library/Series/Gone Show/S01E01 Gone.strm");
            // Kept, Old and Gone are made 30 hours old, while Fresh keeps the current time.
            // Fresh.strm is offered by no source yet must stay, and Kept stays because Server1
            // still offers Kept.mkv.
            foreach (var f in new string[] { "Movies/Kept.strm", "Movies/Old.strm", "Series/Gone Show/S01E01 Gone.strm" })
            {
                File.SetLastWriteTimeUtc(dir + "/Library/" + f, DateTime.UtcNow.AddHours(-30));
            }

            Config cfg = NewConfig(dir);
            cfg.m_Sources = new VideoSource[] { new VideoSource() { m_UPNPDevice = "Server1" } };
            Run(dir, cfg, devices);

            Assert.Equal(new string[] { "Library/Movies/Fresh.strm", "Library/Movies/Kept.strm" }, LibraryFiles(dir));
            Assert.False(Directory.Exists(dir + "/Library/Series/Gone Show"));
            // Kept counts as active, not added, because its .strm already existed. Old and Gone
            // are the two deletions.
            Assert.Contains("Done, Movies: 1 active, 0 added, 1 deleted, Episodes: 0 active, 0 added, 1 deleted.", File.ReadAllText(dir + "/Info.log"));
        }
    }
}
