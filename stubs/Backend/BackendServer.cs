// Stand-in for the web services the app calls (configuration, building-instruction, brick and avatar
// services): an HttpListener on 127.0.0.1 that serves and stores what the app's requests ask for, from
// a data folder. With UNITY_WEB_BASE set to its Base, https://HOST/PATH?QUERY arrives as
// Base/HOST/PATH?QUERY.
//
// GET (and any request without a write below): the file DATA/HOST/PATH@QUERY (the query as sent),
// else DATA/HOST/PATH; a trailing '/' is dropped; no file is a 404. In a text answer the placeholder
// {BACKEND} stands for this server's Base, so configuration answers can point back at it.
//
// Writes, the avatar service's outfits: DIR is the folder of the write's URL, its store is
// DATA/HOST/DIR/list (the user's outfits: <Outfits><Outfit>…</Outfit>…</Outfits>) and DATA/HOST/DIR/active
// (the current outfit), which the GETs then serve:
//   DIR/add       <AddOutfitRequest> (Items, Lxfml, OutfitId to update, SetActive): stores the outfit
//                 and a placeholder image DIR/images/ID.png; answers <AddOutfitResponse> with
//                 OutfitId and ImageUrl;
//   DIR/setactive <SetActiveOutfitRequest> (OutfitId): makes it the current outfit;
//   DIR/delete/ID (any method): removes the outfit (and the current one if it was);
//   DIR/share     <ShareOutfitRequest> (Culture, OutfitXml): keeps it as DIR/shared/ID.xml and answers
//                 <ShareOutfitResponse> with ShareId.
// Each request is logged to the console.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Backend
{
    public sealed class BackendServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly object store = new object();

        // Each request as logged: METHOD /HOST/PATH?QUERY -> STATUS.
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Log = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public string DataFolder { get; }
        public string Base { get; }

        // Port 0 takes a free one; the setting BACKEND_PORT names one for the start.
        public BackendServer(string dataFolder, int port = 0)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Base = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Base + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string raw = request.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            string query = q < 0 ? "" : raw.Substring(q + 1);
            string[] segments = (q < 0 ? raw : raw.Substring(0, q)).Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 404;
            byte[] answer = new byte[0];
            try
            {
                if (segments.Length >= 2 && !segments.Any(s => s == ".." || s.Contains('\\')))
                {
                    lock (store) (status, answer) = Write(segments, body) ?? Read(segments, query);
                }
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException)
            {
                status = 400;
                answer = Encoding.UTF8.GetBytes(e.Message);
            }
            Log.Enqueue($"{request.HttpMethod} {raw} -> {status}");
            Console.WriteLine($"Backend: {request.HttpMethod} {raw}{(body.Length > 0 ? $" ({body.Length} bytes)" : "")} -> {status}");
            context.Response.StatusCode = status;
            try { context.Response.OutputStream.Write(answer, 0, answer.Length); context.Response.Close(); }
            catch (HttpListenerException) { }
        }

        string Local(params string[] segments) => Path.Combine(new[] { DataFolder }.Concat(segments).ToArray());

        (int, byte[]) Read(string[] segments, string query)
        {
            string path = Local(segments);
            if (query.Length > 0 && File.Exists(path + "@" + query)) path += "@" + query;
            if (!File.Exists(path)) return (404, new byte[0]);
            byte[] bytes = File.ReadAllBytes(path);
            string text = Encoding.UTF8.GetString(bytes);
            return (200, text.Contains("{BACKEND}") ? Encoding.UTF8.GetBytes(text.Replace("{BACKEND}", Base)) : bytes);
        }

        // The avatar service's writes; null for any other request.
        (int, byte[])? Write(string[] segments, string body)
        {
            string last = segments[^1];
            bool delete = segments.Length >= 3 && segments[^2] == "delete";
            if (!delete && (body.Length == 0 || (last != "add" && last != "setactive" && last != "share"))) return null;
            string[] dir = segments.Take(segments.Length - (delete ? 2 : 1)).ToArray();
            string listFile = Local(dir.Append("list").ToArray()), activeFile = Local(dir.Append("active").ToArray());
            XDocument list = File.Exists(listFile) ? XDocument.Load(listFile) : new XDocument(new XElement("Outfits"));
            XElement Find(string id) => list.Root.Elements("Outfit").FirstOrDefault(o => string.Equals((string)o.Element("OutfitId"), id, StringComparison.OrdinalIgnoreCase));
            string Field(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;
            void SetActive(XElement outfit) => Save(activeFile, new XElement(outfit).ToString());

            if (delete)
            {
                XElement gone = Find(last);
                if (gone == null) return (404, new byte[0]);
                gone.Remove();
                Save(listFile, list.ToString());
                if (File.Exists(activeFile) && string.Equals((string)XElement.Load(activeFile).Element("OutfitId"), last, StringComparison.OrdinalIgnoreCase))
                    File.Delete(activeFile);
                return Ok(new XElement("DeleteOutfitResponse", new XElement("OutfitId", last)));
            }

            XElement request = XElement.Parse(body);
            switch (last)
            {
                case "add":
                {
                    string id = Field(request, "OutfitId") ?? Guid.NewGuid().ToString();
                    string image = string.Join("/", new[] { Base }.Concat(dir.Select(Uri.EscapeDataString))) + "/images/" + id + ".png";
                    Find(id)?.Remove();
                    var outfit = new XElement("Outfit", new XElement("OutfitId", id), new XElement("ImageUrl", image),
                        new XElement("Created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")), new XElement("IsCustom", "true"),
                        new XElement("Items", Field(request, "Items") ?? ""), new XElement("Lxfml", Field(request, "Lxfml") ?? ""));
                    list.Root.Add(outfit);
                    Save(listFile, list.ToString());
                    Save(Local(dir.Concat(new[] { "images", id + ".png" }).ToArray()), Png);
                    if (Field(request, "SetActive") == "true") SetActive(outfit);
                    return Ok(new XElement("AddOutfitResponse", new XElement("OutfitId", id), new XElement("ImageUrl", image)));
                }
                case "setactive":
                {
                    XElement outfit = Find(Field(request, "OutfitId"));
                    if (outfit == null) return (404, new byte[0]);
                    SetActive(outfit);
                    return Ok(new XElement("SetActiveOutfitResponse", new XElement("OutfitId", (string)outfit.Element("OutfitId"))));
                }
                default:
                {
                    string id = Guid.NewGuid().ToString();
                    Save(Local(dir.Concat(new[] { "shared", id + ".xml" }).ToArray()), Field(request, "OutfitXml") ?? "");
                    return Ok(new XElement("ShareOutfitResponse", new XElement("ShareId", id)));
                }
            }
        }

        static (int, byte[]) Ok(XElement answer) => (200, Encoding.UTF8.GetBytes(answer.ToString()));

        static void Save(string path, object content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
            else File.WriteAllText(path, (string)content);
        }

        // A 1x1 white PNG, the stored outfit's image.
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

        public void Dispose() => listener.Close();
    }
}
