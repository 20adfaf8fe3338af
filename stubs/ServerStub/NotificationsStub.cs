// Stand-in for the lab server's client-notification endpoint (see Program.cs), read by
// EasyAnalyzerGateway.ClientNotifications.Api.ClientNotificationTransport:
// GET /api/notifications/pending/?appVersion=<v>, same Basic auth and envelope as /api/research/pending/.
namespace ServerStub
{
    public static partial class Program
    {
        static partial void AddRoutes(string[] args)
        {
            if (args.Length < 4 || args[3] == "-")
                return;
            var file = args[3];
            // notifications.json: {"<equipmentId>": [ {"id":1,"title":"…","message":"…","createdAt":"…","isVisual":true}, ... ]},
            // read on every request
            Routes["/api/notifications/pending/"] = (request, equipmentId) => HttpStub.ListFor(file, equipmentId);
        }
    }
}
