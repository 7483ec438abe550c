/*
 * Result holders that pair a numeric Code with a message, where IsOk is true only when Code is 0;
 * the login variant adds an OpenID and access token, and the verify variant adds platform data.
 */
using GameLauncher.Models;
using GameLauncher.Utils;
using System.Web.Script.Serialization;

namespace GameLauncher.Core
{
    public sealed class XhResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }

        public bool IsOk { get { return Code == 0; } }
    }

    public sealed class XhLoginResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string OpenId { get; set; }
        public string AccessToken { get; set; }

        public bool IsOk { get { return Code == 0; } }
    }

    public sealed class XhVerifyResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string PlatformData { get; set; }

        public bool IsOk { get { return Code == 0; } }
    }
}
