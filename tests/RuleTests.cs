using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SyncXBMC.Tests
{
    public class RuleTests
    {
        [Fact]
        public void StripFoldersRemovesEveryMatchingPart()
        {
            Config cfg = new Config() { m_StripFolders = new string[] { "Full Episodes", @"Season \d+" } };
            List<string> parts = new List<string>() { "", "Show", "season 2", "Full Episodes", "Ep" };
            cfg.StripFolders(parts);
            // The lower-case "season 2" is removed too, so matching ignores case. The empty first
            // part matches neither pattern and stays.
            Assert.Equal(new string[] { "", "Show", "Ep" }, parts);
        }

        [Fact]
        public void IsEpisodeMatchesAnyPatternIgnoringCase()
        {
            Config cfg = new Config();
            Assert.True(cfg.IsEpisode("/TV/Show/show s01e02"));
            Assert.True(cfg.IsEpisode("/TV/Show/SEASON 3/Title"));
            Assert.False(cfg.IsEpisode("/Movies/Film"));

            // With no episode patterns nothing counts as an episode, so even an S01E02 name is a
            // movie.
            cfg.m_EpisodeFilter = new string[0];
            Assert.True(cfg.IsMovie("/TV/Show/S01E02"));
        }

        [Fact]
        public void ContentDirectoryFilterAppliesOneLevelEach()
        {
            string devices = ProgramTests.NewFolder();
            ProgramTests.Touch(devices + "/Server1", "TV/Show One/Season 1/One.mkv", "TV/Other/Two.mkv", "TV Extra.mkv", "TV Shows/Four.mkv", "Films/Three.mkv");
            // The variable is set for the whole process, so it stays set for any later test in
            // this process.
            Environment.SetEnvironmentVariable("UPNP_DEVICES", devices);

            ContentDirectory cd = new ContentDirectory();
            Assert.True(cd.ConnectToDevice("Server1"));
            var files = cd.GetFiles(null, "", "TV/Show", true).GetFiles(true);

            // Each level is matched against its own pattern, "TV" and then "Show", and everything
            // below the last level is taken. "TV Shows/Four.mkv" fails because "Four.mkv" does not
            // match "Show", and m_Path drops the extension.
            Assert.Equal(new string[] { "/TV Extra", "/TV/Show One/Season 1/One" }, files.Select(f => f.m_Path).ToArray());
            Assert.Equal("upnp://" + cd.UDN + "/0$TV$Show One$Season 1$One.mkv", files[1].m_URL);

            // "/TV" is listed before "/TV Shows" and its subfolders were not browsed.
            var top = cd.GetFiles(null, "", "", false);
            Assert.Equal("/TV Shows", top.FindFolder("/TV Shows").m_Path);
            Assert.Null(top.FindFolder("/TV/Other"));
        }
    }
}
