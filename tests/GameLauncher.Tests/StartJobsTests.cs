using System;
using System.IO;
using System.Linq;
using GameLauncher.Core;
using GameLauncher.Forms;
using GameLauncher.Models;
using Microsoft.Win32;
using Xunit;

namespace GameLauncher.Tests
{
    /// <summary>
    /// Start jobs that need no server: profiles, command-line credentials, the QQ web ticket, the
    /// game root and the QQ hall copy.
    /// </summary>
    public class StartJobsTests
    {
        [Fact]
        public void ProfilesLoadFromServersJsonBesideTheExe()
        {
            ServerProfileManager.Instance.Initialize();

            Assert.True(ServerProfileManager.Instance.AllProfiles.Count() >= 3);
            ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
            Assert.Contains("127.0.0.1", profile.ConfigUrl + profile.ClientUpdate.Url);
        }

        [Fact]
        public void CommandLineCredentialsAreParsed()
        {
            AuthInfo auth = new AuthManager().ParseCommandLine(
                "\"C:\\Games\\GameLauncher.exe\" openid=OID1 openkey=\"KEY 1\" pid=3");

            Assert.Equal("OID1", auth.OpenId);
            Assert.Equal("KEY 1", auth.OpenKey);
            Assert.Equal(AuthPlatform.QqGameCode, auth.Platform);
            Assert.True(auth.IsValid);

            // A JSON token is read whole, and its fields fill the credentials.
            auth = new AuthManager().ParseCommandLine(
                "GameLauncher.exe token={\"openid\":\"OID2\",\"openkey\":\"KEY2\"} pid=3");
            Assert.Equal("OID2", auth.OpenId);
            Assert.Equal("KEY2", auth.OpenKey);
        }

        [Fact]
        public void QqWebLoginTicketIsReadFromUrlsAndMessages()
        {
            QqWebLoginResult result;
            Assert.True(QqWebLoginForm.TryParseLoginResult(
                "https://login.example/cb?open_id=A1&pf=qqgame#openkey=K1&user_ip=1.2.3.4", out result));
            Assert.Equal("A1", result.OpenId);
            Assert.Equal("K1", result.OpenKey);
            Assert.Equal("qqgame", result.Pf);
            Assert.Equal("1.2.3.4", result.UserIp);

            string message = "qqWebLogin:" + Uri.EscapeDataString("{\"openid\":\"A2\",\"openkey\":\"K2\",\"pfkey\":\"PK\"}");
            Assert.True(QqWebLoginForm.TryParseLoginResult(message, out result));
            Assert.Equal("A2", result.OpenId);
            Assert.Equal("PK", result.PfKey);
            Assert.Equal(message, result.Raw);

            // The login page's own navigation carries no ticket and must go on.
            Assert.False(QqWebLoginForm.TryParseLoginResult("https://login.example/index.html?openid=A3", out result));
            Assert.False(QqWebLoginForm.TryParseLoginResult("qqWebLogin:%7Bbroken", out result));
        }

        [Fact]
        public void GameRootIsChangedAndNormalised()
        {
            var configManager = new ConfigManager();
            string settingsFile = Path.Combine(GameLauncher.Utils.AppPaths.DataDirectory, "user_settings.bin");
            byte[] saved = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
            string target = Path.Combine(Path.GetTempPath(), "gl-root-" + Guid.NewGuid().ToString("N"));
            try
            {
                var settings = new UserSettings();
                string newRoot;
                string error;
                Assert.True(new GameLocationManager(configManager).TryChangeGameRoot(
                    new LauncherConfig(), settings, "  \"" + target + Path.DirectorySeparatorChar + "\" ", false, out newRoot, out error), error);

                Assert.True(Directory.Exists(newRoot));
                Assert.Equal(target, settings.GameRoot.TrimEnd(Path.DirectorySeparatorChar));
                Assert.Equal(target, GameRootRuntime.NormalizeAndEnsure(newRoot, null, "test"));

                // A folder that cannot be made is refused with a message.
                File.WriteAllText(Path.Combine(target, "file"), "x");
                Assert.False(new GameLocationManager(configManager).TryChangeGameRoot(
                    new LauncherConfig(), settings, Path.Combine(target, "file", "sub"), false, out newRoot, out error));
                Assert.StartsWith("创建目录失败", error);
            }
            finally
            {
                if (saved != null)
                {
                    File.WriteAllBytes(settingsFile, saved);
                }
                else
                {
                    File.Delete(settingsFile);
                }
            }
        }

        [Fact]
        public void QqHallCopyLeavesTargetInsideProgramFolderOut()
        {
            string programFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            string hall = Path.Combine(programFolder, "hall-" + Guid.NewGuid().ToString("N"));
            string message;
            try
            {
                SetHallDirectory(null);
                Assert.False(Program.TryCopyToQqHallDirectory(out message));

                SetHallDirectory(hall);
                Assert.True(Program.TryCopyToQqHallDirectory(out message), message);
                string target = Path.Combine(hall, "qldy");
                Assert.True(File.Exists(Path.Combine(target, "GameLauncher.exe")));
                Assert.False(Directory.Exists(Path.Combine(target, Path.GetFileName(hall), "qldy")));

                // Already inside the hall folder: nothing to copy.
                SetHallDirectory(Path.GetDirectoryName(programFolder.TrimEnd(Path.DirectorySeparatorChar)));
                Assert.False(Program.TryCopyToQqHallDirectory(out message));
            }
            finally
            {
                SetHallDirectory(null);
                if (Directory.Exists(hall))
                {
                    Directory.Delete(hall, true);
                }
            }
        }

        private static void SetHallDirectory(string directory)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Tencent\QQGame\SYS"))
            {
                if (directory == null)
                {
                    key.DeleteValue("MiniGamesDirectory", false);
                }
                else
                {
                    key.SetValue("MiniGamesDirectory", directory);
                }
            }
        }
    }
}
