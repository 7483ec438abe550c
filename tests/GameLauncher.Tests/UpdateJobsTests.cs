using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;
using Xunit;

namespace GameLauncher.Tests
{
    /// <summary>
    /// Config, version, update, repair, cache and start jobs through LauncherManager against the
    /// stand-in download server, each in a fresh game folder; plus the update rules' faults.
    /// </summary>
    [Collection("StubServer")]
    public sealed class UpdateJobsTests : IDisposable
    {
        private readonly string _base = Path.Combine(Path.GetTempPath(), "gl-update-" + Guid.NewGuid().ToString("N"));
        private readonly string _settingsFile = Path.Combine(AppPaths.DataDirectory, "user_settings.bin");
        private readonly string _profilesFile = Path.Combine(AppPaths.ConfigDirectory, "servers.user.json");
        private readonly byte[] _settings;
        private readonly byte[] _profiles;

        public UpdateJobsTests()
        {
            _settings = File.Exists(_settingsFile) ? File.ReadAllBytes(_settingsFile) : null;
            _profiles = File.Exists(_profilesFile) ? File.ReadAllBytes(_profilesFile) : null;
        }

        public void Dispose()
        {
            string error;
            ServerProfileManager.Instance.SwitchProfile("legacy", out error);
            Restore(_settingsFile, _settings);
            Restore(_profilesFile, _profiles);
            if (Directory.Exists(_base))
            {
                Directory.Delete(_base, true);
            }
        }

        private static void Restore(string path, byte[] saved)
        {
            if (saved != null)
            {
                File.WriteAllBytes(path, saved);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Loads a profile as a new user's launcher does at start, with the game folder under _base.</summary>
        private LauncherManager Load(string profile)
        {
            string error;
            Restore(_settingsFile, null);
            ServerProfileManager.Instance.Initialize();
            Assert.True(ServerProfileManager.Instance.SwitchProfile(profile, out error), error);
            var manager = new LauncherManager();
            manager.LoadConfig();
            string root;
            Assert.True(manager.ChangeGameRoot(_base, false, out root, out error), error);
            Assert.Equal(Path.Combine(_base, profile), manager.GameRoot);
            return manager;
        }

        private static void AssertInstalled(LauncherManager manager, string version)
        {
            foreach (UpdateFileItem item in manager.Config.UpdateFiles.Where(f => f.Type != "2"))
            {
                Assert.Equal(item.Md5, HashHelper.CalculateFileMd5(Path.Combine(manager.GameRoot, item.Path.Replace('\\', '/'))));
            }
            Assert.Equal(version, File.ReadAllText(Path.Combine(manager.GameRoot, "version.txt")));
        }

        [Fact]
        public void LegacyConfigLoadsAndVersionIsChecked()
        {
            LauncherManager manager = Load("legacy");

            Assert.True(manager.Config.IsLegacyConfig);
            Assert.Equal(new[] { 1, 2 }, manager.Config.Servers.Select(s => s.Id));
            Assert.Equal(new[] { "1", "2", "3" }, manager.Config.News.Select(n => n.Type).Distinct().OrderBy(t => t));
            Assert.Equal(1, manager.SelectedServer.Id);

            manager.CheckAndMaybeUpdate(false, false);

            Assert.Equal("0", manager.LocalVersion);
            Assert.Equal("1.0", manager.RemoteVersion);
            Assert.True(manager.NeedUpdate);
            Assert.Equal("firerush.exe", manager.Config.GameExecutable);
            Assert.False(File.Exists(Path.Combine(manager.GameRoot, "version.txt")));
        }

        [Fact]
        public void LegacyUpdateInstallsFirstPackageThenPatchesToTheNextVersion()
        {
            LauncherManager manager = Load("legacy");

            // A fresh folder is below VersionMin: only the first package, unpacked by 7za.
            manager.CheckAndMaybeUpdate(true, true);
            AssertInstalled(manager, "1.0");
            Assert.True(File.Exists(Path.Combine(manager.GameRoot, "1st.exe.zip")));
            Assert.False(manager.NeedUpdate);

            // Server 2 is at 1.1: an incremental update, its map package unpacked by 7za.
            manager.SelectServer(2);
            manager.CheckAndMaybeUpdate(false, false);
            Assert.True(manager.NeedUpdate);
            manager.CheckAndMaybeUpdate(true, true);
            AssertInstalled(manager, "1.1");
            Assert.Contains("1.1", File.ReadAllText(Path.Combine(manager.GameRoot, "maps", "map01.pak")));
        }

        [Fact]
        public void JsonProfileUpdatesAtStart()
        {
            LauncherManager manager = Load("json");
            Assert.False(manager.Config.IsLegacyConfig);
            Assert.Equal("二区 [维护]", manager.Config.Servers[1].ToString());

            manager.CheckAndMaybeUpdate(ServerProfileManager.Instance.AutoUpdateEnabled, false);

            AssertInstalled(manager, "1.1");
            Assert.Equal("1.1", manager.LocalVersion);
        }

        [Fact]
        public void SimpleProfileUpdatesFromTheCheckedZip()
        {
            LauncherManager manager = Load("simple");
            Assert.Equal(3, manager.Config.News.Count);

            manager.CheckAndMaybeUpdate(false, false);
            Assert.True(manager.NeedUpdate);
            manager.CheckAndMaybeUpdate(true, true);

            Assert.Equal("1.1", manager.LocalVersion);
            Assert.False(manager.NeedUpdate);
            Assert.True(File.Exists(Path.Combine(manager.GameRoot, "firerush.exe")));
            Assert.Contains("1.1", File.ReadAllText(Path.Combine(manager.GameRoot, "gamedata.txt")));
        }

        [Fact]
        public void RepairReinstallsTheFirstPackage()
        {
            LauncherManager manager = Load("legacy");
            manager.CheckAndMaybeUpdate(true, true);
            string exe = Path.Combine(manager.GameRoot, "firerush.exe");
            string md5 = HashHelper.CalculateFileMd5(exe);
            File.WriteAllText(exe, "broken");

            manager.RepairGame();

            Assert.Equal(md5, HashHelper.CalculateFileMd5(exe));
            Assert.True(File.Exists(Path.Combine(manager.GameRoot, "1st.exe.zip")));
        }

        [Fact]
        public void ClearCacheEmptiesTheLocalCacheFolder()
        {
            LauncherManager manager = Load("legacy");
            Directory.CreateDirectory(Path.Combine(manager.LocalCacheDirectory, "sub"));
            File.WriteAllText(Path.Combine(manager.LocalCacheDirectory, "a.tmp"), "x");

            manager.ClearCache();

            Assert.True(Directory.Exists(manager.LocalCacheDirectory));
            Assert.Empty(Directory.GetFileSystemEntries(manager.LocalCacheDirectory));
        }

        [Fact]
        public void StartGameHandsTheCredentialsToTheGame()
        {
            LauncherManager manager = Load("legacy");
            string error;
            Assert.Null(manager.LaunchGame(out error));
            Assert.Contains("更新", error);

            manager.CheckAndMaybeUpdate(true, true);
            var auth = new AuthInfo { OpenId = "OID-T1", OpenKey = "KEY-T1", Platform = "3" };
            manager.SetAuth(auth);
            using (System.Diagnostics.Process game = manager.LaunchGame(out error))
            {
                Assert.True(game != null, error);
                Assert.True(game.WaitForExit(30000));
            }

            string record = File.ReadAllText(Path.Combine(manager.GameRoot, "game-run.log"));
            Assert.Contains("#OID-T1#KEY-T1#3#1#1#GET_CMD", record);
            Assert.Contains(": ID=OID-T1", record);
            Assert.Contains(": Key=KEY-T1", record);
            Assert.Contains("MONO_EXTERNAL_ENCODINGS: utf8:gb18030:gbk:gb2312", record);
        }

        /// <summary>A single file of server 1 through UpdateManager, with its MD5 taken from the data.</summary>
        private bool UpdateOne(UpdateFileItem item, out string error)
        {
            string data = Path.Combine(StubServerFixture.FindRepoRoot(), "stubs", "data", "res", "s1", "game", "gamedata.txt");
            if (item.Md5 == null)
            {
                item.Md5 = HashHelper.CalculateFileMd5(data);
            }
            var config = new LauncherConfig();
            config.UpdateFiles.Add(item);
            var server = new ServerInfo { Id = 1, ResourceUrl = StubServerFixture.BaseUrl + "/res/s1/" };
            Directory.CreateDirectory(_base);
            return new UpdateManager().UpdateAll(config, server, _base, out error);
        }

        [Fact]
        public void UpToDateFileCountsOnlyItsShareOfTheOverallProgress()
        {
            string data = Path.Combine(StubServerFixture.FindRepoRoot(), "stubs", "data", "res", "s1");
            Directory.CreateDirectory(Path.Combine(_base, "game"));
            File.Copy(Path.Combine(data, "game", "gamedata.txt"), Path.Combine(_base, "game", "gamedata.txt"));
            var config = new LauncherConfig();
            foreach (string path in new[] { "game/gamedata.txt", "game/maps/map01.pak" })
            {
                string md5 = HashHelper.CalculateFileMd5(Path.Combine(data, path));
                config.UpdateFiles.Add(new UpdateFileItem { Path = path, Url = path, Md5 = md5, Type = "0" });
            }
            var updater = new UpdateManager();
            var progress = new List<int>();
            updater.ProgressChanged += (sender, e) => progress.Add(e.OverallProgress);

            string error;
            Assert.True(updater.UpdateAll(config, new ServerInfo { Id = 1, ResourceUrl = StubServerFixture.BaseUrl + "/res/s1/" }, _base, out error), error);
            // File 1 of 2 is current: half the overall bar, then the download of file 2 fills the rest.
            Assert.Equal(50, progress.First());
            Assert.Equal(100, progress.Last());
        }

        /// <summary>
        /// A saved key that names no profile gives way to the profile in use, and a game root saved
        /// as that profile's folder, with a trailing separator, keeps only the base.
        /// </summary>
        [Fact]
        public void ActiveProfileKeyNamesTheProfileInUse()
        {
            Directory.CreateDirectory(AppPaths.ConfigDirectory);
            File.WriteAllText(_profilesFile, "{\"ActiveProfile\":\"gone\"}");
            ServerProfileManager.Instance.Initialize();
            string key = ServerProfileManager.Instance.ActiveProfileKey;
            Assert.Same(ServerProfileManager.Instance.CurrentProfile, ServerProfileManager.Instance.GetProfile(key));

            var settings = new UserSettings();
            string error;
            Assert.True(new ConfigManager().TrySaveGameRootSetting(settings, Path.Combine(_base, key) + Path.DirectorySeparatorChar, out error), error);
            Assert.Equal(_base, settings.GameRoot);
        }

        [Fact]
        public void NotFoundMovesToTheNextUrl()
        {
            string error;
            Assert.True(UpdateOne(new UpdateFileItem
            {
                Path = "game/gamedata.txt",
                DirectUrl = StubServerFixture.BaseUrl + "/res/missing/gamedata.txt",
                Url = "game/gamedata.txt",
                Type = "0",
            }, out error), error);
            Assert.Contains("version 1.0", File.ReadAllText(Path.Combine(_base, "game", "gamedata.txt")));
        }

        [Fact]
        public void Md5MismatchFailsAndLeavesNoFile()
        {
            string error;
            Assert.False(UpdateOne(new UpdateFileItem { Path = "game/gamedata.txt", Url = "game/gamedata.txt", Md5 = new string('0', 32), Type = "0" }, out error));
            Assert.Contains("MD5 校验失败", error);
            Assert.False(File.Exists(Path.Combine(_base, "game", "gamedata.txt")));
        }

        [Fact]
        public void PackageThatIsNoArchiveFailsToExtract()
        {
            string error;
            Assert.False(UpdateOne(new UpdateFileItem { Path = "game/gamedata.txt", Url = "game/gamedata.txt", Type = "0", IsCompressedPackage = true }, out error));
            Assert.Contains("解压失败", error);
        }
    }
}
