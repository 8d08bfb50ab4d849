using System;

namespace Example
{
    /// <summary>
    /// Runs the plugin in the host: dotnet run --project example -- [--world NAME]
    /// [--character NAME] [--prefabs FILE] [--server-config FILE], then console lines on the input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string world = "Dev";
            string character = "Viking";
            string prefabs = "example/prefabs.txt";
            string serverConfig = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--world": world = args[i + 1]; break;
                    case "--character": character = args[i + 1]; break;
                    case "--prefabs": prefabs = args[i + 1]; break;
                    case "--server-config": serverConfig = args[i + 1]; break;
                    default: Console.WriteLine("Unknown option: " + args[i]); return;
                }
            }
            Host.LoadPlugins(serverConfig);
            Host host = new Host(prefabs);
            host.Open(world, character);
            string line;
            while (!host.Done && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Run(line);
            }
            if (!host.Done) { host.Save(); }
        }
    }
}
