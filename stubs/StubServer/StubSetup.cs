namespace StubServer
{
    /// <summary>
    /// Registers the routes of every stand-in service, first match wins; the file host comes last.
    /// </summary>
    internal static class StubSetup
    {
        public static void Start()
        {
            WebPages.Register();
            AuthService.Register();
            AccountService.Register();
            GameServerService.Register();
            BillingService.Start();
            ResourceHost.Start();
        }

        public static void Stop()
        {
            BillingService.Stop();
        }
    }
}
