/*
 * Data classes for saved user preferences and for account query results. UserSettings keeps plain
 * values such as the last server, a zoom percent that starts at 100, and the MelleVex login
 * fields. MelleVexAccountState holds the login options returned by an account query, and its
 * CurrentPlayer property picks one of them. Each query result class pairs its data with a numeric
 * Code, and IsOk treats only 0 as success. The ToString overrides build the labels for login
 * options and server role options.
 */
using System.Collections.Generic;

namespace GameLauncher.Models
{
    public sealed class MelleVexServerRoleDisplayItem
    {
        public string OpenId { get; set; }
        public int ServerId { get; set; }
        public string ServerName { get; set; }
        public bool HasRole { get; set; }
        public uint PlayerId { get; set; }
        public string RoleName { get; set; }
        public uint RoleLevel { get; set; }
        public int VipLevel { get; set; }
        public string LastLoginTime { get; set; }
        public bool IsSelected { get; set; }
        public string Tip { get; set; }
    }

    public sealed class UserSettings
    {
        public int LastServerId { get; set; }
        public int WebViewZoomPercent { get; set; } = 100;
        public string LastLoginTime { get; set; }
        public string MelleVexOpenId { get; set; }
        public string MelleVexOpenKey { get; set; }
        public string MelleVexUserInfoRaw { get; set; }
        public string MelleVexAuthExpireAtUtc { get; set; }
        public string MelleVexDeviceId { get; set; }
        public string MelleVexDeviceIdSource { get; set; }
        public string MelleVexDiskIdHash { get; set; }
        public string MelleVexMacHash { get; set; }
        public string MelleVexPhone { get; set; }
        public string MelleVexSelectedOpenId { get; set; }
        public string GameRoot { get; set; }
        public string ActiveProfileKey { get; set; }
        public string PreferredLauncherUiMode { get; set; }
    }

    /// <summary>
    /// One login choice for an account. It carries its own role fields and also a ServerRoles list,
    /// which no constructor creates, so ServerRoles is null until assigned.
    /// </summary>
    public sealed class MelleVexLoginOption
    {
        public string OpenId { get; set; }
        public int Platform { get; set; }
        public string CanonicalOpenId { get; set; }
        public int Status { get; set; }
        public string AliasLastLoginTime { get; set; }
        public string LastPhoneVerifySuccessTime { get; set; }
        public int ServerId { get; set; }
        public string LastLoginTime { get; set; }
        public int LmServerId { get; set; }
        public bool HasRole { get; set; }
        public uint PlayerId { get; set; }
        public string RoleName { get; set; }
        public uint RoleLevel { get; set; }
        public int VipLevel { get; set; }
        public string PlayerLastLoginTime { get; set; }
        public string LastLoginLocation { get; set; }
        public bool IsDefault { get; set; }
        public bool IsSelected { get; set; }
        public bool CanLogin { get; set; }
        public string LoginUnavailableReason { get; set; }
        public string Error { get; set; }
        public List<MelleVexServerRoleOption> ServerRoles { get; set; }

        public override string ToString()
        {
            // Shows OpenId when it is non-empty; otherwise it returns CanonicalOpenId as it is,
            // which may itself be null.
            return string.IsNullOrEmpty(OpenId)
                ? CanonicalOpenId
                : OpenId;
        }
    }

    public sealed class MelleVexServerRoleOption
    {
        public int ServerId { get; set; }
        public string ServerName { get; set; }
        public bool IsLastServer { get; set; }
        public bool HasRole { get; set; }
        public uint PlayerId { get; set; }
        public string RoleName { get; set; }
        public uint RoleLevel { get; set; }
        public int VipLevel { get; set; }
        public string LastLoginTime { get; set; }
        public string LastLogoutTime { get; set; }
        public string LastLoginLocation { get; set; }
        public string DisplayText { get; set; }
        public string Error { get; set; }

        public override string ToString()
        {
            // A non-empty DisplayText takes priority over the built label.
            if (!string.IsNullOrEmpty(DisplayText))
            {
                return DisplayText;
            }
            // For example, ServerId 12 with HasRole, RoleName "A" and RoleLevel 30 gives "12服 / A
            // / Lv.30"; without a role it gives "12服 / (无)".
            return ServerId + "服 / " + (HasRole ? RoleName + " / Lv." + RoleLevel : "(无)");
        }
    }

    public sealed class MelleVexSelectedAuth
    {
        public string OpenId { get; set; }
        public string AccessToken { get; set; }
        public string Platform { get; set; }
        public string PlatformData { get; set; }
        public int ExpiresIn { get; set; }
    }

    public sealed class MelleVexAccountState
    {
        public MelleVexAccountState()
        {
            // Options starts as an empty list and its setter is private, so callers fill it in
            // place rather than replace it.
            Options = new List<MelleVexLoginOption>();
        }

        public string Phone { get; set; }
        public string SelectedOpenId { get; set; }
        public string DefaultOpenId { get; set; }
        public List<MelleVexLoginOption> Options { get; private set; }
        public MelleVexSelectedAuth SelectedAuth { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Chooses in three passes: the first option flagged IsSelected, else the first whose
        /// OpenId equals a non-empty SelectedOpenId, else the first option, and null for an empty
        /// list. For example, with no flags set and SelectedOpenId "b", options a and b give b.
        /// </summary>
        public MelleVexLoginOption CurrentPlayer
        {
            get
            {
                if (Options == null)
                {
                    return null;
                }

                for (int i = 0; i < Options.Count; i++)
                {
                    if (Options[i].IsSelected)
                    {
                        return Options[i];
                    }
                }

                for (int i = 0; i < Options.Count; i++)
                {
                    // The OpenId match is ordinal and case-sensitive, and it is skipped when
                    // SelectedOpenId is null or empty.
                    if (!string.IsNullOrEmpty(SelectedOpenId) && Options[i].OpenId == SelectedOpenId)
                    {
                        return Options[i];
                    }
                }

                return Options.Count > 0 ? Options[0] : null;
            }
        }
    }

    public sealed class MelleVexAccountQueryResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public MelleVexAccountState State { get; set; }

        public bool IsOk
        {
            // Only Code 0 counts as success; Msg and State are not checked, so State may still be
            // null when IsOk is true.
            get { return Code == 0; }
        }
    }

    public sealed class MelleVexServerRolesQueryResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string CanonicalOpenId { get; set; }
        public int LastServerId { get; set; }
        public int LastLmServerId { get; set; }
        public string LastLoginTime { get; set; }
        public List<MelleVexServerRoleOption> Roles { get; set; }

        public bool IsOk
        {
            // Code 0 alone decides success here too, and Roles may be null because nothing creates
            // it.
            get { return Code == 0; }
        }
    }

    public sealed class MelleVexOwnedServerGroup
    {
        public MelleVexOwnedServerGroup()
        {
            // ServerIds starts empty and has a private setter, so it is filled in place.
            ServerIds = new List<int>();
        }

        public string OpenId { get; set; }
        public string CanonicalOpenId { get; set; }
        public bool IsCurrent { get; set; }
        public int LastLoginServerId { get; set; }
        public List<int> ServerIds { get; private set; }
    }

    public sealed class MelleVexCanonicalSwitchResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string CanonicalOpenId { get; set; }

        public bool IsOk
        {
            // Success is Code 0 only, whether or not CanonicalOpenId is set.
            get { return Code == 0; }
        }
    }
}
