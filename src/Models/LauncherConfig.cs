/*
 * Data classes that describe launcher configuration. LauncherConfig gathers servers, news, update
 * file entries, version history and process names. ServerProfileConfig maps profile keys to
 * ServerProfile records, and each record carries endpoint groups, a server list and a news list.
 * Every constructor here fills in its collections and nested endpoint objects, so a freshly built
 * instance has no null lists, though the public setters still let callers assign null later. The
 * only behavior is the display label from ServerInfo.ToString and the UpdateMode checks on
 * ServerProfile.
 */
using System;
using System.Collections.Generic;

namespace GameLauncher.Models
{
    public sealed class LauncherConfig
    {
        public LauncherConfig()
        {
            Servers = new List<ServerInfo>();
            News = new List<NewsItem>();
            UpdateFiles = new List<UpdateFileItem>();
            // Keys compare case-insensitively by ordinal rules, so a lookup of "V1.2" finds an
            // entry stored as "v1.2".
            VersionHistory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DangerousProcesses = new List<string>();
            // Preset default; the public setter lets a loaded config replace it, and the forward
            // slashes are kept as written.
            LegacyPatchRelativePath = "hight/global/microwebinfo.txt";
        }

        public string Version { get; set; }
        public string MinVersion { get; set; }
        public List<ServerInfo> Servers { get; set; }
        public List<NewsItem> News { get; set; }
        public List<UpdateFileItem> UpdateFiles { get; set; }
        public Dictionary<string, string> VersionHistory { get; set; }
        public List<string> DangerousProcesses { get; set; }
        public string GameRoot { get; set; }
        public string GameExecutable { get; set; }
        public bool IsLegacyConfig { get; set; }
        public string LegacyPatchRelativePath { get; set; }
        public string ConfigSource { get; set; }
    }

    /// <summary>
    /// One game server entry. Ips holds a separate address per network carrier, and the constructor
    /// creates an empty ServerIps so Ips is non-null until it is reassigned.
    /// </summary>
    public sealed class ServerInfo
    {
        public ServerInfo()
        {
            Ips = new ServerIps();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Status 1 is the only value that ToString marks specially; every other value shows no
        /// suffix.
        /// </summary>
        public int Status { get; set; }
        public bool IsDefault { get; set; }
        public ServerIps Ips { get; set; }
        public string ResourceUrl { get; set; }
        /// <summary>
        /// 旧配置里的 resource_url1。帮助站返回的 resourceUrl1 是该服游戏解压包入口。
        /// </summary>
        public string GameResourceUrl { get; set; }
        public int KfId { get; set; }

        public override string ToString()
        {
            // Falls back to the Id when Name is null or empty, and adds a maintenance tag when
            // Status is 1: Id 7 with no name and Status 1 gives "服务器-7 [维护]".
            return (string.IsNullOrEmpty(Name) ? "服务器-" + Id : Name) + (Status == 1 ? " [维护]" : "");
        }
    }

    public sealed class ServerIps
    {
        public string Telecom { get; set; }
        public string Unicom { get; set; }
        public string Mobile { get; set; }
    }

    public sealed class NewsItem
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public string Date { get; set; }
    }

    public sealed class UpdateFileItem
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public string DirectUrl { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public string Type { get; set; }
        public bool IsVersion { get; set; }
        /// <summary>
        /// 根 version.list 中的 IsCompressed=1。扩展转换层在 Url 与 DirectUrl 之间选择活动下载地址。
        /// </summary>
        public bool IsCompressedPackage { get; set; }
    }

    public sealed class LauncherUpdateInfo
    {
        /// <summary>
        /// 兼容旧 update.json 的 redirect 字段；启动器下载最小可用 update.json 时用于找到完整 ExeInfo.json。
        /// </summary>
        public string Redirect { get; set; }

        public string Version { get; set; }
        public string MinVersion { get; set; }
        public string Url { get; set; }
        public string BackupUrl { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public bool Force { get; set; }
        public string Notes { get; set; }
    }

    public sealed class ServerProfileConfig
    {
        public ServerProfileConfig()
        {
            // Profile keys use the default case-sensitive comparer, unlike
            // LauncherConfig.VersionHistory.
            Profiles = new Dictionary<string, ServerProfile>();
        }

        public string ActiveProfile { get; set; }
        public Dictionary<string, ServerProfile> Profiles { get; set; }
    }

    public sealed class ServerProfile
    {
        public ServerProfile()
        {
            MelleVex = new MelleVexEndpoints();
            UserInfo = new UserInfoEndpoints();
            QqWebLogin = new QqWebLoginConfig();
            ClientUpdate = new ClientUpdateEndpoints();
            GameServers = new List<ServerInfo>();
            GameNews = new List<NewsItem>();
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool LocalCacheEnabled { get; set; }
        public string UpdateMode { get; set; }
        /// <summary>
        /// Defaults to true, so an instance stays true unless AutoUpdate is assigned false.
        /// </summary>
        public bool AutoUpdate { get; set; } = true;
        public string ConfigUrl { get; set; }
        public string LegacyPatchRelativePath { get; set; }

        public MelleVexEndpoints MelleVex { get; set; }
        public UserInfoEndpoints UserInfo { get; set; }
        public QqWebLoginConfig QqWebLogin { get; set; }
        public ClientUpdateEndpoints ClientUpdate { get; set; }

        public string GameResourcePrefix { get; set; }
        public string GameExecutable { get; set; }

        /// <summary>WebView 相对资源（offline/index.html、liebao/index.html 等）的基地址。</summary>
        public string WebResourceBase { get; set; }

        public List<ServerInfo> GameServers { get; set; }
        public List<NewsItem> GameNews { get; set; }

        /// <summary>
        /// Only "simple" counts, in any letter case; null, empty or any other UpdateMode text gives
        /// false, so full mode is the default.
        /// </summary>
        public bool IsSimpleMode => string.Equals(UpdateMode, "simple", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Plain negation of IsSimpleMode, so exactly one of the two is true for any UpdateMode
        /// value.
        /// </summary>
        public bool IsFullMode => !IsSimpleMode;

    }

    public sealed class MelleVexEndpoints
    {
        public string ApiBaseUrl { get; set; }
        public string AccountApiBaseUrl { get; set; }
    }

    public sealed class UserInfoEndpoints
    {
        public string LastServerUrl { get; set; }
        public string UserInfoUrl { get; set; }
        public string QqGameUserInfoUrl { get; set; }
    }

    public sealed class QqWebLoginConfig
    {
        public string Url { get; set; }
    }

    public sealed class ClientUpdateEndpoints
    {
        public string Url { get; set; }
        public string BackupUrl { get; set; }
    }
}
