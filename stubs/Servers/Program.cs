// Starts the stand-ins of the outside servers on 127.0.0.1: the loyalty service, the remote service
// (websocket) and the back-office REST server, each on its own port, with their data from a JSON
// file. Each line typed on the input is sent to the connected terminals as a JSON-RPC request.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Servers.exe DATA.json LOYALTY_PORT REMOTE_PORT BACKOFFICE_PORT");
                return;
            }
            var data = JObject.Parse(File.ReadAllText(args[0]));
            using (var loyalty = new LoyaltyServer(int.Parse(args[1]), (JObject)data["loyalty"]))
            using (var remote = new RemoteServer(int.Parse(args[2]), (string)data["remote"]["key"]))
            using (var backOffice = new BackOfficeServer(int.Parse(args[3]), (JObject)data["backOffice"]))
            {
                Console.WriteLine($"loyalty service {loyalty.Url}, remote service {remote.Url}, back office {backOffice.Url}");
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim().Length > 0) remote.Send(line);
            }
        }
    }
}
