namespace StubServer
{
    /// <summary>
    /// Registers the routes of every stand-in service, first match wins; the file host comes last.
    /// </summary>
    internal static class StubSetup
    {
        public static void Start()
        {
        }

        public static void Stop()
        {
        }
    }
}
