// Stand-in for the 1HOME gateway, not the real device: runs OneHomeGateway on 127.0.0.1 and applies the lines typed on its console.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Gateway
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8090;
            string token = "standin-token";
            string data = Path.Combine(AppContext.BaseDirectory, "devices.json");

            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value != null && args[i] == "--port") port = int.Parse(value, CultureInfo.InvariantCulture);
                else if (value != null && args[i] == "--token") token = value;
                else if (value != null && args[i] == "--data") data = value;
                else
                {
                    Console.WriteLine("Usage: Gateway [--port N] [--token T] [--data file]");
                    return 2;
                }
            }

            var gateway = new OneHomeGateway(data, token, port);
            gateway.Start();
            Console.WriteLine("1HOME stand-in (not the real device) on http://127.0.0.1:" + gateway.Port + ", token [" + token + "], data [" + data + "].");
            Console.WriteLine("Console: " + OneHomeGateway.ConsoleUsage + " | quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit" || line.Trim() == "exit")
                {
                    gateway.Stop();
                    return 0;
                }
                gateway.ApplyConsoleLine(line);
            }

            // No console input (e.g. started in the background): keep serving until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
