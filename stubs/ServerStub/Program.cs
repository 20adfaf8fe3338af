// Stand-in for the lab server ("ЕНОТ"): its HTTP API (pending orders, Basic auth EquipmentId:EquipmentId)
// and its HL7/MLLP result receiver (answers each message with an ACK). Not part of the product.
// Start: mono ServerStub.exe <httpPort> <mllpPort> <orders.json> [notifications.json|-] [bindAddress]
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace ServerStub
{
    public static partial class Program
    {
        /// <summary>HTTP GET routes: path -> handler(request, equipmentId) giving the envelope's "result" list, or null -> 401.</summary>
        public static readonly Dictionary<string, Func<HttpListenerRequest, string, object[]>> Routes =
            new Dictionary<string, Func<HttpListenerRequest, string, object[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Hook for more routes in other files (e.g. notifications, args[3]); no-op when absent.</summary>
        static partial void AddRoutes(string[] args);

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ServerStub.exe <httpPort> <mllpPort> <orders.json> [notifications.json|-] [bindAddress]");
                return 2;
            }
            var address = args.Length > 4 ? args[4] : "127.0.0.1";
            var ordersFile = args[2];
            // orders.json: {"<equipmentId>": [ {order}, ... ]}; read on every request, so edits apply at once
            Routes["/api/research/pending/"] = (request, equipmentId) => HttpStub.ListFor(ordersFile, equipmentId);
            AddRoutes(args);

            HttpStub.Start(address, int.Parse(args[0]));
            MllpStub.Start(address, int.Parse(args[1]));
            Console.WriteLine($"HTTP http://{address}:{args[0]}/  MLLP {address}:{args[1]}  orders {ordersFile}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
