/*
 * Sends form-encoded POST requests to an account API to list the login options tied to a phone
 * number, to list a player's roles across servers using phone-linked or QQ credentials, and to
 * change which OpenID is the default. The query methods return result objects instead of throwing.
 * The API base URL and a device identity are fixed in the constructor, and every phone-based
 * request appends the same device fields built from them; the QQ request sends none. Responses are
 * read as JSON dictionaries, the status comes from "ret" or else "code", and a hardware mismatch
 * is rewritten to a login-expired message. Lenient converters turn missing or unparsable fields
 * into defaults, so one bad field does not fail a whole response.
 */
using System;
using System.Collections.Generic;
using GameLauncher.Models;
using GameLauncher.Utils;
using System.Web.Script.Serialization;

namespace GameLauncher.Core
{
    /// <summary>
    /// Each instance reads the machine snapshot once, so all calls on one instance send the same
    /// device fields to the same base URL.
    /// </summary>
    public sealed class MelleVexAccountService
    {
        /// <summary>
        /// Fallback base URL when no server profile supplies one or reading the profile throws;
        /// InferAccountApiBaseUrl also uses it for blank input.
        /// </summary>
        private const string DefaultAccountApiBaseUrl = "https://account-api.example";
        /// <summary>
        /// Status code that NormalizeErrorMessage treats as a hardware mismatch, replacing the
        /// server's message with LoginExpiredMessage.
        /// </summary>
        public const int HardwareMismatchCode = -13;
        /// <summary>
        /// Shown instead of the server's text for a hardware mismatch, asking the user to log in
        /// again with their phone.
        /// </summary>
        public const string LoginExpiredMessage = "登录信息已过期，请重新用手机登录";

        private readonly string _accountApiBaseUrl;
        /// <summary>
        /// Sent as device_id; a non-AUTO app setting overrides the value taken from the snapshot.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// Supplies the source and hash fields that BuildDeviceSecurityFields appends to
        /// phone-based requests.
        /// </summary>
        private readonly MachineSecuritySnapshot _deviceSnapshot;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public MelleVexAccountService()
        {
            // The snapshot must be read before ResolveEffectiveDeviceId, because the device ID
            // falls back to the snapshot's value.
            _deviceSnapshot = MachineIdentityService.GetSecuritySnapshot();
            _deviceId = ResolveEffectiveDeviceId(_deviceSnapshot);
            _accountApiBaseUrl = ResolveAccountApiBaseUrl();
        }

        /// <summary>
        /// An explicit non-blank URL wins over the profile and loses its trailing slashes, so
        /// appending a path such as /phoneopenidroles.ashx never gives a double slash; blank input
        /// falls back to ResolveAccountApiBaseUrl.
        /// </summary>
        public MelleVexAccountService(string accountApiBaseUrl)
        {
            _accountApiBaseUrl = string.IsNullOrWhiteSpace(accountApiBaseUrl)
                ? ResolveAccountApiBaseUrl()
                : accountApiBaseUrl.TrimEnd('/');
            _deviceSnapshot = MachineIdentityService.GetSecuritySnapshot();
            _deviceId = ResolveEffectiveDeviceId(_deviceSnapshot);
        }

        /// <summary>
        /// Tries the profile's explicit AccountApiBaseUrl first, then one inferred from its general
        /// ApiBaseUrl, then the default; any exception while reading the profile also yields the
        /// default.
        /// </summary>
        private static string ResolveAccountApiBaseUrl()
        {
            try
            {
                var profile = ServerProfileManager.Instance?.CurrentProfile;
                if (profile != null && profile.MelleVex != null)
                {
                    if (!string.IsNullOrWhiteSpace(profile.MelleVex.AccountApiBaseUrl))
                    {
                        return profile.MelleVex.AccountApiBaseUrl.TrimEnd('/');
                    }

                    if (!string.IsNullOrWhiteSpace(profile.MelleVex.ApiBaseUrl))
                    {
                        return InferAccountApiBaseUrl(profile.MelleVex.ApiBaseUrl);
                    }
                }
            }
            catch
            {
            }

            // Reached when there is no profile or MelleVex section, when both URLs are blank, or
            // when the profile lookup threw.
            return DefaultAccountApiBaseUrl;
        }

        /// <summary>
        /// Passing 0 as the server ID leaves out the v=2 and target_serverid fields.
        /// </summary>
        public MelleVexAccountQueryResult QueryPhoneOpenIds(string phone, AuthInfo auth, string targetOpenId)
        {
            return QueryPhoneOpenIds(phone, auth, targetOpenId, 0);
        }

        /// <summary>
        /// Posts the phone number, the caller's OpenID and token, and the device fields to
        /// phoneopenidroles.ashx. On code 0 the rows are parsed into State; on any other code no
        /// state is parsed and Msg goes through NormalizeErrorMessage.
        /// </summary>
        public MelleVexAccountQueryResult QueryPhoneOpenIds(string phone, AuthInfo auth, string targetOpenId, int targetServerId)
        {
            // A missing or invalid login returns -1 without any network call.
            if (auth == null || !auth.IsValid)
            {
                return new MelleVexAccountQueryResult { Code = -1, Msg = "星辉登录态无效" };
            }

            try
            {
                // Every value is escaped with Uri.EscapeDataString, and a null phone or credential
                // is sent as an empty field rather than left out.
                var post = "phone=" + Uri.EscapeDataString(phone ?? string.Empty) +
                           "&openid=" + Uri.EscapeDataString(auth.OpenId ?? string.Empty) +
                           "&access_token=" + Uri.EscapeDataString(auth.OpenKey ?? string.Empty) +
                           BuildDeviceSecurityFields();
                if (!string.IsNullOrWhiteSpace(targetOpenId))
                {
                    post += "&target_openid=" + Uri.EscapeDataString(targetOpenId);
                }
                // v=2 and target_serverid are always sent together; ParseOption reads the matching
                // target_* fields from each row.
                if (targetServerId > 0)
                {
                    post += "&v=2&target_serverid=" + Uri.EscapeDataString(targetServerId.ToString());
                }
                var responseText = HttpHelper.PostString(_accountApiBaseUrl + "/phoneopenidroles.ashx", post);
                // Only the length is logged here, while the other requests log the full body.
                Logger.Debug("星辉手机号OpenID查询响应长度: " + (responseText ?? string.Empty).Length);

                // Valid JSON that is not an object, such as an array, also gives null here and
                // returns the parse-failure result.
                var root = _json.DeserializeObject(responseText) as Dictionary<string, object>;
                if (root == null)
                {
                    return new MelleVexAccountQueryResult { Code = -1, Msg = "账号列表响应解析失败" };
                }

                // "ret" wins over "code". If ret is missing or not an integer, code is used, and
                // if both fail the result is -1. Example: {"ret":"x","code":0} gives 0.
                var code = ToInt(GetValue(root, "ret"), ToInt(GetValue(root, "code"), -1));
                var msg = ToStringValue(GetValue(root, "msg"));
                if (code != 0)
                {
                    return new MelleVexAccountQueryResult
                    {
                        Code = code,
                        Msg = NormalizeErrorMessage(code, msg)
                    };
                }

                return new MelleVexAccountQueryResult
                {
                    Code = 0,
                    Msg = msg,
                    State = ParseState(root)
                };
            }
            catch (Exception ex)
            {
                // Network and JSON errors end here; the exception text is appended to Msg.
                Logger.Error("星辉手机号OpenID查询异常", ex);
                return new MelleVexAccountQueryResult { Code = -1, Msg = "账号列表请求失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Sends the phone credentials plus canonical_openid and the device fields, and returns
        /// that OpenID's roles across servers through the parser it shares with the QQ variant.
        /// </summary>
        public MelleVexServerRolesQueryResult QueryOpenIdServerRoles(string phone, AuthInfo auth, string canonicalOpenId)
        {
            if (auth == null || !auth.IsValid)
            {
                // Every failure path sets Roles to an empty list rather than null, so callers can
                // iterate it without checking.
                return new MelleVexServerRolesQueryResult { Code = -1, Msg = "星辉登录态无效", Roles = new List<MelleVexServerRoleOption>() };
            }

            try
            {
                var post =
                    "phone=" + Uri.EscapeDataString(phone ?? string.Empty) +
                    "&openid=" + Uri.EscapeDataString(auth.OpenId ?? string.Empty) +
                    "&access_token=" + Uri.EscapeDataString(auth.OpenKey ?? string.Empty) +
                    "&canonical_openid=" + Uri.EscapeDataString(canonicalOpenId ?? string.Empty) +
                    BuildDeviceSecurityFields();
                var responseText = HttpHelper.PostString(_accountApiBaseUrl + "/openidserverroles.ashx", post);
                Logger.Debug("星辉OpenID全服角色查询响应: " + responseText);

                return ParseServerRolesResponse(responseText, "全服角色响应解析失败");
            }
            catch (Exception ex)
            {
                Logger.Error("星辉OpenID全服角色查询异常", ex);
                return new MelleVexServerRolesQueryResult { Code = -1, Msg = "全服角色请求失败: " + ex.Message, Roles = new List<MelleVexServerRoleOption>() };
            }
        }

        /// <summary>
        /// QQ variant: it needs a valid login whose platform AuthPlatform.IsQqGame accepts. It
        /// sends auth_type=qq with openid, openkey and pf, and appends no device fields.
        /// </summary>
        public MelleVexServerRolesQueryResult QueryQqOpenIdServerRoles(AuthInfo auth)
        {
            if (auth == null || !auth.IsValid || !AuthPlatform.IsQqGame(auth.Platform))
            {
                return new MelleVexServerRolesQueryResult { Code = -1, Msg = "QQ登录态无效", Roles = new List<MelleVexServerRoleOption>() };
            }

            try
            {
                // pf comes from the login's extra values and becomes qqgame when it is absent or
                // blank.
                var pf = GetAuthExtra(auth, "pf");
                if (string.IsNullOrWhiteSpace(pf))
                {
                    pf = "qqgame";
                }

                var post =
                    "auth_type=qq" +
                    "&openid=" + Uri.EscapeDataString(auth.OpenId ?? string.Empty) +
                    "&openkey=" + Uri.EscapeDataString(auth.OpenKey ?? string.Empty) +
                    "&pf=" + Uri.EscapeDataString(pf);

                // userip is added only when the login carries one.
                var userIp = GetAuthExtra(auth, "userip");
                if (!string.IsNullOrWhiteSpace(userIp))
                {
                    post += "&userip=" + Uri.EscapeDataString(userIp);
                }

                // Same endpoint as QueryOpenIdServerRoles, but with a different set of fields.
                var responseText = HttpHelper.PostString(_accountApiBaseUrl + "/openidserverroles.ashx", post);
                Logger.Debug("QQ OpenID全服角色查询响应: " + responseText);

                return ParseServerRolesResponse(responseText, "QQ全服角色响应解析失败");
            }
            catch (Exception ex)
            {
                Logger.Error("QQ OpenID全服角色查询异常", ex);
                return new MelleVexServerRolesQueryResult { Code = -1, Msg = "QQ全服角色请求失败: " + ex.Message, Roles = new List<MelleVexServerRoleOption>() };
            }
        }

        /// <summary>
        /// Asks the server to make canonicalOpenId the default for the phone. Unlike the list
        /// queries, it returns the code and message for any code, together with the
        /// canonical_openid field from the response.
        /// </summary>
        public MelleVexCanonicalSwitchResult SetCanonicalOpenId(string phone, AuthInfo auth, string canonicalOpenId)
        {
            if (auth == null || !auth.IsValid)
            {
                return new MelleVexCanonicalSwitchResult { Code = -1, Msg = "星辉登录态无效" };
            }

            try
            {
                var post = "phone=" + Uri.EscapeDataString(phone ?? string.Empty) +
                           "&openid=" + Uri.EscapeDataString(auth.OpenId ?? string.Empty) +
                           "&access_token=" + Uri.EscapeDataString(auth.OpenKey ?? string.Empty) +
                           "&canonical_openid=" + Uri.EscapeDataString(canonicalOpenId ?? string.Empty) +
                           BuildDeviceSecurityFields();
                var responseText = HttpHelper.PostString(_accountApiBaseUrl + "/setCanonicalOpenid.ashx", post);
                Logger.Debug("星辉默认OpenID切换响应: " + responseText);

                var root = _json.DeserializeObject(responseText) as Dictionary<string, object>;
                if (root == null)
                {
                    return new MelleVexCanonicalSwitchResult { Code = -1, Msg = "切换响应解析失败" };
                }

                var code = ToInt(GetValue(root, "ret"), ToInt(GetValue(root, "code"), -1));
                return new MelleVexCanonicalSwitchResult
                {
                    Code = code,
                    Msg = NormalizeErrorMessage(code, ToStringValue(GetValue(root, "msg"))),
                    CanonicalOpenId = ToStringValue(GetValue(root, "canonical_openid"))
                };
            }
            catch (Exception ex)
            {
                Logger.Error("星辉默认OpenID切换异常", ex);
                return new MelleVexCanonicalSwitchResult { Code = -1, Msg = "切换请求失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Builds the state from a successful phoneopenidroles response. It reads the top-level
        /// fields, an optional selected_auth object, and one option per row of combo_items, or of
        /// data when combo_items is missing or not an array.
        /// </summary>
        private MelleVexAccountState ParseState(Dictionary<string, object> root)
        {
            var state = new MelleVexAccountState
            {
                Phone = ToStringValue(GetValue(root, "phone")),
                SelectedOpenId = ToStringValue(GetValue(root, "selected_openid")),
                DefaultOpenId = ToStringValue(GetValue(root, "default_openid")),
                Message = ToStringValue(GetValue(root, "msg"))
            };

            // SelectedAuth stays unset unless the response holds a JSON object under
            // selected_auth.
            var selectedAuthRaw = GetValue(root, "selected_auth") as Dictionary<string, object>;
            if (selectedAuthRaw != null)
            {
                state.SelectedAuth = new MelleVexSelectedAuth
                {
                    OpenId = ToStringValue(GetValue(selectedAuthRaw, "openid")),
                    AccessToken = ToStringValue(GetValue(selectedAuthRaw, "access_token")),
                    Platform = ToStringValue(GetValue(selectedAuthRaw, "platform")),
                    PlatformData = ToStringValue(GetValue(selectedAuthRaw, "platform_data")),
                    ExpiresIn = ToInt(GetValue(selectedAuthRaw, "expires_in"), 0)
                };
            }
            var items = GetValue(root, "combo_items") as object[];
            if (items == null)
            {
                items = GetValue(root, "data") as object[];
            }
            if (items != null)
            {
                for (var i = 0; i < items.Length; i++)
                {
                    // Rows that are not JSON objects are skipped rather than failing the whole
                    // parse.
                    var row = items[i] as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }

                    state.Options.Add(ParseOption(row));
                }
            }

            return state;
        }

        /// <summary>
        /// Maps one row to a login option; a positive target_serverid makes the target_* fields
        /// replace the row's own server and role fields.
        /// </summary>
        private static MelleVexLoginOption ParseOption(Dictionary<string, object> row)
        {
            var openId = ToStringValue(GetValue(row, "openid"));
            var canonicalOpenId = ToStringValue(GetValue(row, "canonical_openid"));
            // A row without an openid takes its canonical_openid as its OpenId.
            if (string.IsNullOrWhiteSpace(openId))
            {
                openId = canonicalOpenId;
            }

            var serverId = ToInt(GetValue(row, "serverid"), 0);
            var lmserverId = ToInt(GetValue(row, "lmserverid"), 0);
            var hasRole = ToBool(GetValue(row, "has_role"), false);
            var playerId = ToUInt(GetValue(row, "playerid"), 0u);
            var name = ToStringValue(GetValue(row, "name"));
            var roleLevel = ToUInt(GetValue(row, "role_level"), 0u);
            var vipLevel = ToInt(GetValue(row, "vip_level"), 0);
            var playerLastLoginTime = ToStringValue(GetValue(row, "player_lastlogintime"));
            var lastLoginLocation = ToStringValue(GetValue(row, "player_lastlogin_location"));
            var error = ToStringValue(GetValue(row, "error"));

            var targetServerId = ToInt(GetValue(row, "target_serverid"), 0);
            // Example: serverid 3 with target_serverid 7 and target_has_role false gives ServerId
            // and LmServerId 7, HasRole false, PlayerId 0, and empty name, level and login fields.
            // Nothing from the role on server 3 remains.
            if (targetServerId > 0)
            {
                var targetHasRole = ToBool(GetValue(row, "target_has_role"), false);
                serverId = targetServerId;
                lmserverId = targetServerId;
                hasRole = targetHasRole;
                playerId = targetHasRole ? ToUInt(GetValue(row, "target_playerid"), 0u) : 0u;
                name = targetHasRole ? ToStringValue(GetValue(row, "target_name")) : string.Empty;
                roleLevel = targetHasRole ? ToUInt(GetValue(row, "target_role_level"), 0u) : 0u;
                vipLevel = targetHasRole ? ToInt(GetValue(row, "target_vip_level"), 0) : 0;
                playerLastLoginTime = targetHasRole ? ToStringValue(GetValue(row, "target_player_lastlogintime")) : string.Empty;
                lastLoginLocation = targetHasRole ? ToStringValue(GetValue(row, "target_player_lastlogin_location")) : string.Empty;
                // error is replaced by target_error whether or not the target has a role.
                error = ToStringValue(GetValue(row, "target_error"));
            }

            // CanLogin defaults to true when can_login is missing, while the other flags default
            // to false; ServerRoles starts empty and is not filled here.
            return new MelleVexLoginOption
            {
                OpenId = openId,
                Platform = ToInt(GetValue(row, "platform"), 0),
                CanonicalOpenId = canonicalOpenId,
                Status = ToInt(GetValue(row, "status"), 0),
                AliasLastLoginTime = ToStringValue(GetValue(row, "alias_last_login_time")),
                LastPhoneVerifySuccessTime = ToStringValue(GetValue(row, "last_phone_verify_success_time")),
                ServerId = serverId,
                LastLoginTime = ToStringValue(GetValue(row, "lastlogin_time")),
                LmServerId = lmserverId,
                HasRole = hasRole,
                PlayerId = playerId,
                RoleName = name,
                RoleLevel = roleLevel,
                VipLevel = vipLevel,
                PlayerLastLoginTime = playerLastLoginTime,
                LastLoginLocation = lastLoginLocation,
                IsDefault = ToBool(GetValue(row, "is_default"), false),
                IsSelected = ToBool(GetValue(row, "is_selected"), false),
                CanLogin = ToBool(GetValue(row, "can_login"), true),
                LoginUnavailableReason = ToStringValue(GetValue(row, "login_unavailable_reason")),
                Error = error,
                ServerRoles = new List<MelleVexServerRoleOption>()
            };
        }

        /// <summary>
        /// Maps one entry of a roles array; missing or unparsable fields become 0, false or empty
        /// strings.
        /// </summary>
        private static MelleVexServerRoleOption ParseServerRole(Dictionary<string, object> row)
        {
            return new MelleVexServerRoleOption
            {
                ServerId = ToInt(GetValue(row, "serverid"), 0),
                ServerName = ToStringValue(GetValue(row, "server_name")),
                IsLastServer = ToBool(GetValue(row, "is_last_server"), false),
                HasRole = ToBool(GetValue(row, "has_role"), false),
                PlayerId = ToUInt(GetValue(row, "playerid"), 0u),
                RoleName = ToStringValue(GetValue(row, "name")),
                RoleLevel = ToUInt(GetValue(row, "role_level"), 0u),
                VipLevel = ToInt(GetValue(row, "vip_level"), 0),
                LastLoginTime = ToStringValue(GetValue(row, "lastlogintime")),
                LastLogoutTime = ToStringValue(GetValue(row, "lastlogouttime")),
                LastLoginLocation = ToStringValue(GetValue(row, "lastlogin_location")),
                DisplayText = ToStringValue(GetValue(row, "display_text")),
                Error = ToStringValue(GetValue(row, "error"))
            };
        }

        /// <summary>
        /// Shared by both role queries. Unlike QueryPhoneOpenIds, it fills the last-server fields
        /// and the role list even for a non-zero code, so callers must check Code.
        /// </summary>
        private MelleVexServerRolesQueryResult ParseServerRolesResponse(string responseText, string parseErrorMessage)
        {
            var root = _json.DeserializeObject(responseText) as Dictionary<string, object>;
            if (root == null)
            {
                return new MelleVexServerRolesQueryResult { Code = -1, Msg = parseErrorMessage, Roles = new List<MelleVexServerRoleOption>() };
            }

            var code = ToInt(GetValue(root, "ret"), ToInt(GetValue(root, "code"), -1));
            var msg = ToStringValue(GetValue(root, "msg"));
            var result = new MelleVexServerRolesQueryResult
            {
                Code = code,
                Msg = NormalizeErrorMessage(code, msg),
                CanonicalOpenId = ToStringValue(GetValue(root, "canonical_openid")),
                LastServerId = ToInt(GetValue(root, "last_serverid"), 0),
                LastLmServerId = ToInt(GetValue(root, "last_lmserverid"), 0),
                LastLoginTime = ToStringValue(GetValue(root, "lastlogin_time")),
                Roles = new List<MelleVexServerRoleOption>()
            };

            // A missing or non-array roles value leaves Roles empty, and entries that are not
            // objects are skipped.
            var items = GetValue(root, "roles") as object[];
            if (items != null)
            {
                for (var i = 0; i < items.Length; i++)
                {
                    var row = items[i] as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }

                    result.Roles.Add(ParseServerRole(row));
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the four escaped device fields. A missing snapshot or value is sent as an empty
        /// field rather than left out, and the snapshot is read again only if none was captured at
        /// construction.
        /// </summary>
        private string BuildDeviceSecurityFields()
        {
            var snapshot = _deviceSnapshot ?? MachineIdentityService.GetSecuritySnapshot();
            var deviceId = string.IsNullOrWhiteSpace(_deviceId) ? string.Empty : _deviceId;
            var deviceIdSource = snapshot != null ? (snapshot.DeviceIdSource ?? string.Empty) : string.Empty;
            var diskIdHash = snapshot != null ? (snapshot.DiskIdHash ?? string.Empty) : string.Empty;
            var macHash = snapshot != null ? (snapshot.MacHash ?? string.Empty) : string.Empty;
            return "&device_id=" + Uri.EscapeDataString(deviceId) +
                   "&device_id_source=" + Uri.EscapeDataString(deviceIdSource) +
                   "&disk_id_hash=" + Uri.EscapeDataString(diskIdHash) +
                   "&mac_hash=" + Uri.EscapeDataString(macHash);
        }

        /// <summary>
        /// An XH_DEVICE_ID setting that is neither blank nor AUTO (any case, ignoring surrounding
        /// spaces) goes to MelleVexPaymentService.ResolveDeviceId. Otherwise the snapshot's
        /// DeviceId is normalized, and with no snapshot the blank or AUTO setting goes to
        /// ResolveDeviceId.
        /// </summary>
        private static string ResolveEffectiveDeviceId(MachineSecuritySnapshot snapshot)
        {
            var configured = System.Configuration.ConfigurationManager.AppSettings["XH_DEVICE_ID"];
            if (!string.IsNullOrWhiteSpace(configured) && !string.Equals(configured.Trim(), "AUTO", StringComparison.OrdinalIgnoreCase))
            {
                return MelleVexPaymentService.ResolveDeviceId(configured);
            }

            if (snapshot != null)
            {
                return MelleVexPaymentService.NormalizeDeviceId(snapshot.DeviceId);
            }

            return MelleVexPaymentService.ResolveDeviceId(configured);
        }

        /// <summary>
        /// Removes a trailing /MelleVex segment (any case) to get the account API root; for
        /// example, x/MelleVex/ becomes x. Without that suffix, only trailing slashes are removed.
        /// </summary>
        private static string InferAccountApiBaseUrl(string xhApiBaseUrl)
        {
            var baseUrl = string.IsNullOrWhiteSpace(xhApiBaseUrl) ? DefaultAccountApiBaseUrl : xhApiBaseUrl.TrimEnd('/');
            if (!baseUrl.EndsWith("/MelleVex", StringComparison.OrdinalIgnoreCase))
            {
                return baseUrl;
            }

            return baseUrl.Substring(0, baseUrl.Length - "/MelleVex".Length);
        }

        /// <summary>
        /// Returns null for a null dictionary, a null key or a missing key, and the To* converters
        /// map null to their fallback.
        /// </summary>
        private static object GetValue(Dictionary<string, object> raw, string key)
        {
            if (raw == null || key == null || !raw.ContainsKey(key))
            {
                return null;
            }

            return raw[key];
        }

        /// <summary>
        /// Every missing case returns an empty string rather than null, so callers need only an
        /// IsNullOrWhiteSpace check.
        /// </summary>
        private static string GetAuthExtra(AuthInfo auth, string key)
        {
            if (auth == null || auth.Extra == null || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            string value;
            if (!auth.Extra.TryGetValue(key, out value))
            {
                return string.Empty;
            }

            return value ?? string.Empty;
        }

        /// <summary>
        /// Null becomes an empty string; any other value goes through Convert.ToString.
        /// </summary>
        private static string ToStringValue(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Either the code or a server message equal to the hardware-mismatch text after trimming
        /// maps to LoginExpiredMessage. Every other message, including null, passes through
        /// unchanged.
        /// </summary>
        private static string NormalizeErrorMessage(int code, string msg)
        {
            if (code == HardwareMismatchCode ||
                string.Equals((msg ?? string.Empty).Trim(), "硬件不匹配", StringComparison.OrdinalIgnoreCase))
            {
                return LoginExpiredMessage;
            }

            return msg;
        }

        /// <summary>
        /// Parses the value's string form, so JSON numbers and numeric strings both work; null,
        /// decimals such as 1.5, and values outside the int range return fallback.
        /// </summary>
        private static int ToInt(object value, int fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            int parsed;
            return int.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Works the same way as ToInt for uint, so a negative value such as -1 also returns
        /// fallback.
        /// </summary>
        private static uint ToUInt(object value, uint fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            uint parsed;
            return uint.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Accepts true or false text in any case first, then integers, where any non-zero value is
        /// true. Example: 2 gives true, while "yes" gives fallback.
        /// </summary>
        private static bool ToBool(object value, bool fallback)
        {
            if (value == null)
            {
                return fallback;
            }

            bool parsedBool;
            if (bool.TryParse(Convert.ToString(value), out parsedBool))
            {
                return parsedBool;
            }

            int parsedInt;
            if (int.TryParse(Convert.ToString(value), out parsedInt))
            {
                return parsedInt != 0;
            }

            return fallback;
        }
    }
}
