// Test helpers: a fresh data folder for the engine's dataPath, folders copied, bundles, an empty
// scene, frames run until a condition holds or the run settles, a press, a fresh RequestOperator,
// and a small HTTP listener on 127.0.0.1 that records what it is asked.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LEGO.Base;
using UnityEngine;
using Xunit;

namespace Tests
{
    static class EngineFixture
    {
        /// <summary>
        /// A new folder that Application.dataPath points at, holding a copy of the shipped Assets/.
        /// </summary>
        public static string NewDataPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "abtests", Guid.NewGuid().ToString("N"));
            string shipped = Path.Combine(RepositoryRoot(), "Assets");
            CopyTree(shipped, path);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", path);
            return path;
        }

        public static string RepositoryRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Project.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Write(string root, string relative, byte[] bytes)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static string Write(string root, string relative, string text) => Write(root, relative, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Every file under the folder from, copied to the same place under the folder to.
        /// </summary>
        public static void CopyTree(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                Write(to, Path.GetRelativePath(from, file), File.ReadAllBytes(file));
        }

        /// <summary>
        /// A bundle in the stand-in's format: a zip of named entries.
        /// </summary>
        public static byte[] Bundle(params (string name, string text)[] entries) =>
            Bundle(entries.Select(e => (e.name, Encoding.UTF8.GetBytes(e.text))).ToArray());

        public static byte[] Bundle(params (string name, byte[] bytes)[] entries)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var (name, bytes) in entries)
                {
                    using Stream entry = zip.CreateEntry(name).Open();
                    entry.Write(bytes, 0, bytes.Length);
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// Every root object, active or not, destroyed at once, so the next run starts on an empty scene.
        /// </summary>
        public static void DestroyAll()
        {
            foreach (Transform root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).ToList())
                UnityEngine.Object.DestroyImmediate(root.gameObject);
        }

        public static RequestOperator NewOperator(int queues = 1, int maxInProgress = 5)
        {
            if (RequestOperator.Instance != null)
                UnityEngine.Object.DestroyImmediate(RequestOperator.Instance.gameObject);
            var go = new GameObject("RequestOperator");
            go.SetActive(false);
            var op = go.AddComponent<RequestOperator>();
            op.NumberOfQueues = queues;
            op.MaxSimultaneousAssetsInProgress = maxInProgress;
            go.SetActive(true);
            return op;
        }

        /// <summary>
        /// Runs frames until the condition holds; requests finish on their own time, so this waits
        /// up to ten seconds.
        /// </summary>
        public static void RunUntil(Func<bool> done, Action eachFrame = null)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10))
                    throw new TimeoutException("The condition did not hold in time");
                EnginePlayer.RunFrame();
                eachFrame?.Invoke();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Runs until nothing has waited (input, scene load, request) for 120 frames in a row.
        /// </summary>
        public static void Settle()
        {
            int quiet = 0;
            RunUntil(() => (quiet = EnginePlayer.IsIdle ? quiet + 1 : 0) >= 120);
        }

        /// <summary>
        /// A click on the object, which must be there, then settles.
        /// </summary>
        public static void Press(GameObject target)
        {
            Assert.NotNull(target);
            EnginePlayer.QueueClickOn(target);
            Settle();
        }
    }

    /// <summary>
    /// Serves files by path on 127.0.0.1 and records each request line and its headers. While Gate
    /// is closed, answers wait.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentQueue<HttpListenerRequest> Requests = new ConcurrentQueue<HttpListenerRequest>();
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        public string Base { get; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Base + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Requests.Enqueue(context.Request);
                    Gate.Wait(TimeSpan.FromSeconds(10));
                    if (Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                });
            }
        }

        public void Dispose()
        {
            Gate.Set();
            _listener.Close();
        }
    }
}
