// Stand-in for the lab server's HTTP API (see Program.cs): Basic auth with user = password = equipment id,
// JSON envelope {"status","version","responseDate","message","result":[...]} as the gateways' ServerApiClient reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServerStub
{
    public static class HttpStub
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static void Start(string address, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{address}:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The list a JSON file {"&lt;equipmentId&gt;": [...]} holds for this equipment; null when it has none.</summary>
        public static object[] ListFor(string file, string equipmentId)
        {
            var all = (Dictionary<string, object>)Serializer.DeserializeObject(File.ReadAllText(file));
            return all.TryGetValue(equipmentId, out var list) ? (object[])list : null;
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var equipmentId = EquipmentIdOf(request.Headers["Authorization"]);
            object[] result = null;
            int status = 200;
            string message;
            try
            {
                if (request.HttpMethod != "GET" || !Program.Routes.TryGetValue(request.Url.AbsolutePath, out var route))
                    (status, message) = (404, "Не найдено: " + request.Url.AbsolutePath);
                else if (equipmentId == null || (result = route(request, equipmentId)) == null)
                    (status, message) = (401, "Неверные учётные данные оборудования");
                else
                    message = "Записей: " + result.Length;
            }
            catch (Exception ex)
            {
                (status, message) = (500, ex.Message);
            }

            var body = Serializer.Serialize(new Dictionary<string, object>
            {
                ["status"] = status == 200 ? "success" : "error",
                ["version"] = "1.0",
                ["responseDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["message"] = message,
                ["result"] = result ?? new object[0]
            });
            var bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = status;
                if (status == 401)
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"server-stub\"");
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                Console.WriteLine($"HTTP {request.HttpMethod} {request.Url.PathAndQuery} equipment={equipmentId ?? "-"} -> {status} {message}");
            }
            catch (Exception ex)
            {
                // The client's connection is already gone: this one request ends, the stand-in goes on serving.
                Console.WriteLine($"HTTP {request.HttpMethod} {request.Url.PathAndQuery} -> ответ не отправлен: {ex.Message}");
            }
        }

        /// <summary>Equipment id from "Basic base64(id:id)"; null when absent, malformed or user != password.</summary>
        private static string EquipmentIdOf(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
                return pair.Length == 2 && pair[0].Length > 0 && pair[0] == pair[1] ? pair[0] : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
