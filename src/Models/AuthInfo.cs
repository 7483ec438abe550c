/*
 * Holds the login values read for a launch, plus a free-form Extra map that the constructor
 * creates empty; IsValid needs only OpenId and OpenKey to be non-empty, so Platform and the rest
 * may be missing.
 */
using System.Collections.Generic;

namespace GameLauncher.Models
{
    public sealed class AuthInfo
    {
        public AuthInfo()
        {
            Extra = new Dictionary<string, string>();
        }

        public string OpenId { get; set; }
        public string OpenKey { get; set; }
        public string Platform { get; set; }
        public string UserInfoRaw { get; set; }
        public Dictionary<string, string> Extra { get; private set; }
        public string RawCommandLine { get; set; }

        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(OpenId) && !string.IsNullOrEmpty(OpenKey);
            }
        }
    }
}
