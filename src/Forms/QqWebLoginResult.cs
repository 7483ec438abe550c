namespace GameLauncher.Forms
{
    /// <summary>
    /// Ticket captured from the QQ web login page. Raw keeps the input it was read from.
    /// </summary>
    public sealed class QqWebLoginResult
    {
        public string OpenId { get; set; }
        public string OpenKey { get; set; }
        public string Pf { get; set; }
        public string PfKey { get; set; }
        public string UserIp { get; set; }
        public string Param { get; set; }
        public string Raw { get; set; }
    }
}
