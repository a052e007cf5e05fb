// Stand-in for the servers that can't be had here: the ad, analytics, location, account, sports
// game, asset lookup and file servers, each under its own path prefix, and the outside IP-check
// page, answered as a proxy. It listens on 127.0.0.1 only and computes its answers from what it is
// sent and from its data folder (ads/*.png, sports.json, assets/*.zip). Not the real servers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using SimpleJSON;

namespace StubServer
{
    public class Server
    {
        private static readonly string[] Collections = { "accounts", "devices", "activities", "properties" };
        private static readonly string[] RecordKeys = { "account_id", "device_id", "name" };

        private readonly TcpListener listener;
        private readonly string dataPath;
        private readonly JSONClass sports;
        private readonly Dictionary<string, int> assignments = new Dictionary<string, int>();
        private readonly Dictionary<string, List<JSONClass>> records = Collections.ToDictionary(c => c, c => new List<JSONClass>());
        private readonly Dictionary<string, int> coins = new Dictionary<string, int>();

        /// <summary>
        /// Every POST and PUT body, parsed, under its path (for example "/analytics/inventoryviews").
        /// </summary>
        public readonly Dictionary<string, List<JSONNode>> Posted = new Dictionary<string, List<JSONNode>>();

        public Server(int port, string dataPath)
        {
            this.dataPath = dataPath;
            sports = (JSONClass)JSON.Parse(File.ReadAllText(Path.Combine(dataPath, "sports.json")));
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            new Server(port, data).Start();
            Console.WriteLine("Stub server on http://127.0.0.1:" + port + "/ serving " + data);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Handle(client));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                List<byte> head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.Skip(head.Count - 4).ToArray()) != "\r\n\r\n")
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head.Add((byte)b);
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] requestLine = lines[0].Split(' ');
                Dictionary<string, string> headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2))
                    .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());
                if (headers.ContainsKey("expect"))
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                byte[] body = new byte[headers.ContainsKey("content-length") ? int.Parse(headers["content-length"]) : 0];
                for (int read = 0; read < body.Length; )
                    read += stream.Read(body, read, body.Length - read);

                int status = 200;
                byte[] answer;
                try
                {
                    answer = Route(requestLine[0], requestLine[1], Encoding.UTF8.GetString(body), ((IPEndPoint)client.Client.RemoteEndPoint).Address, ref status);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Stub server: " + lines[0] + ": " + ex);
                    status = 500;
                    answer = new byte[0];
                }
                if (answer == null)
                {
                    status = 404;
                    answer = new byte[0];
                }
                Write(stream, "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Text(object json)
        {
            return json == null ? null : Encoding.UTF8.GetBytes(json.ToString());
        }

        /// <summary>
        /// The answer's bytes, or null for 404.
        /// </summary>
        private byte[] Route(string method, string target, string body, IPAddress caller, ref int status)
        {
            // A proxy request names a whole URL: this stands in for the outside IP-check page.
            if (target.StartsWith("http://"))
                return Encoding.ASCII.GetBytes("<html><head><title>Current IP Check</title></head><body>Current IP Address: " + caller + "</body></html>");

            string[] parts = target.Split(new[] { '?' }, 2);
            string path = parts[0];
            Dictionary<string, string> query = parts.Length < 2 ? new Dictionary<string, string>() : parts[1].Split('&')
                .Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));
            string[] segments = path.Trim('/').Split('/');
            JSONNode sent = JSON.Parse(body);
            if (method != "GET")
            {
                lock (Posted)
                {
                    if (!Posted.ContainsKey(path))
                        Posted[path] = new List<JSONNode>();
                    Posted[path].Add(sent);
                }
            }

            lock (this)
            {
                switch (segments[0])
                {
                    case "ads":
                        return Ads(segments, sent);
                    case "analytics":
                    case "location":
                        return Text("{\"received\":" + Posted[path].Count + "}");
                    case "account":
                        return Text(Account(method, string.Join("/", segments.Skip(1).ToArray()), query, sent));
                    case "sports":
                        return Text(Sports(method, segments, query, sent));
                    case "assets":
                        return Text(Lookup(query["app_id"], query["asset_id"]));
                    case "files":
                        string file = Path.Combine(Path.Combine(dataPath, "assets"), Path.GetFileName(segments[3]));
                        return File.Exists(file) ? File.ReadAllBytes(file) : null;
                }
            }
            return null;
        }

        /// <summary>
        /// Each assignment for an inventory takes the next media file of ads/, so successive
        /// assignments change.
        /// </summary>
        private byte[] Ads(string[] segments, JSONNode sent)
        {
            string[] media = Directory.GetFiles(Path.Combine(dataPath, "ads"), "*.png").OrderBy(f => f).ToArray();
            if (segments[1] == "media")
            {
                string file = media.FirstOrDefault(f => Path.GetFileName(f) == segments[2]);
                return file == null ? null : File.ReadAllBytes(file);
            }
            string inventoryId = sent["inventoryId"];
            int count;
            assignments.TryGetValue(inventoryId, out count);
            assignments[inventoryId] = count + 1;
            string chosen = media[count % media.Length];
            JSONClass answer = new JSONClass();
            answer["assignmentId"] = inventoryId + "-" + count;
            answer["mediaIds"][-1]["mediaId"] = Path.GetFileName(chosen);
            answer["mediaIds"][0]["lastChanged"] = File.GetLastWriteTime(chosen).ToString("yyyy-MM-dd HH:mm:ss");
            return Text(answer);
        }

        private string Account(string method, string collection, Dictionary<string, string> query, JSONNode sent)
        {
            if (collection == "notification-registry")
            {
                JSONClass registered = new JSONClass();
                registered["registered"] = sent["token_id"].Value;
                return registered.ToString();
            }
            if (collection == "properties/coins")
            {
                string accountId = sent["account_id"];
                int balance, change = sent["coins_change"].AsInt;
                coins.TryGetValue(accountId, out balance);
                coins[accountId] = balance + change;
                return "{\"data\":{\"value\":" + coins[accountId] + "},\"coins_change\":" + change + "}";
            }
            if (!records.ContainsKey(collection))
                return null;
            List<JSONClass> found = new List<JSONClass>();
            if (method == "GET")
                // A query key filters only the records that have that field.
                found = records[collection].Where(r => query.All(q => r[q.Key] == null || r[q.Key].Value == q.Value)).ToList();
            else if (sent is JSONClass)
            {
                // A search: the properties of the given accounts, with the given names if any.
                List<string> ids = sent["account_ids"].AsArray.Select(n => n.Value).ToList();
                List<string> names = sent["properties"].AsArray.Select(n => n.Value).ToList();
                found = records[collection].Where(r => ids.Contains(r["account_id"]) && (names.Count == 0 || names.Contains(r["name"]))).ToList();
            }
            else
            {
                foreach (JSONClass record in sent.AsArray)
                {
                    // A record is the one with the same account, device and name, where it has them.
                    JSONClass stored = records[collection].FirstOrDefault(r => RecordKeys.All(k => record[k] == null || r[k].Value == record[k].Value));
                    if (stored == null)
                        records[collection].Add(stored = new JSONClass());
                    foreach (KeyValuePair<string, JSONNode> field in record)
                        stored[field.Key] = field.Value;
                    found.Add(stored);
                }
            }
            JSONArray data = new JSONArray();
            found.ForEach(data.Add);
            return "{\"data\":" + data + "}";
        }

        private JSONNode Sports(string method, string[] segments, Dictionary<string, string> query, JSONNode sent)
        {
            JSONArray competitions = sports["competitions"].AsArray;
            foreach (JSONNode competition in competitions)
                competition["currentServerDateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            switch (segments[1])
            {
                case "competitions":
                    // competitions/appId/{appId}, .../search and .../id/{id}
                    if (segments.Length > 5)
                        return competitions.FirstOrDefault(c => c["competitionId"] == segments[5]);
                    return competitions;
                case "fixtures":
                    JSONNode fixture = competitions.SelectMany(c => c["fixtures"].AsArray).FirstOrDefault(f => f["fixtureId"] == segments[2]);
                    if (fixture != null && method == "PUT" && query.ContainsKey("alt") && query["alt"] == "scoreIncrement")
                    {
                        fixture["teamAScore"] = (fixture["teamAScore"].AsLong + sent["teamAScore"].AsLong).ToString();
                        fixture["teamBScore"] = (fixture["teamBScore"].AsLong + sent["teamBScore"].AsLong).ToString();
                    }
                    return fixture;
                case "news":
                    return sports["news"];
                case "shops":
                    return sports["shop"];
                case "shop-activities":
                    // Takes the activities whose item is in the shop.
                    JSONClass taken = new JSONClass();
                    taken["shop_activities"] = new JSONArray();
                    foreach (JSONNode activity in sent["shop_activities"].AsArray)
                        if (sports["shop"].AsArray.Any(item => item["shop_item_id"] == activity["shop_item_id"].Value))
                            taken["shop_activities"].Add(activity);
                    return taken;
            }
            return null;
        }

        /// <summary>
        /// The package assets/{assetId}.zip with its real size and MD5; Config when it holds a
        /// config.json, else Bundle.
        /// </summary>
        private string Lookup(string appId, string assetId)
        {
            string file = Path.Combine(Path.Combine(dataPath, "assets"), Path.GetFileName(assetId) + ".zip");
            if (!File.Exists(file))
                return "{\"status\":0}";
            JSONClass data = new JSONClass();
            data["app_id"] = appId;
            data["app_name"] = appId;
            data["asset_id"] = assetId;
            data["asset_name"] = assetId;
            data["version"] = File.GetLastWriteTimeUtc(file).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            data["file_name"] = Path.GetFileName(file);
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
                data["hash"] = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            data["size"].AsInt = (int)new FileInfo(file).Length;
            using (ZipFile zip = new ZipFile(file))
                data["type"] = zip.GetEntry("config.json") != null ? "Config" : "Bundle";
            data["description"] = "";
            return "{\"status\":1,\"data\":" + data + "}";
        }
    }
}
