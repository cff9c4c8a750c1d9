/*
 * Records an application start for the name and version in the first two arguments, archives each
 * further argument as a custom event named Example, then prints both ids.
 */
using System;
using AnalyticsEngineNET;

namespace AnalyticsEngineExample
{
    // Usage: AnalyticsEngineExample.exe <name> <version> [custom event text ...]
    public static class Program
    {
        public static void Main(string[] args)
        {
            AnalyticsEngine engine = AnalyticsEngine.Instance;
            // With fewer than two arguments this indexing throws IndexOutOfRangeException before
            // anything is recorded.
            engine.ApplicationStartupEvent(args[0], args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                engine.StoreCustomEvent("Example", args[i]);
            }
            Console.WriteLine("UserId:    " + engine.GetUserId());
            Console.WriteLine("SessionId: " + engine.GetSessionId());
        }
    }
}
