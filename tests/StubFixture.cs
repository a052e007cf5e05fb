using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GalmeVan.Server.Results;
using LorvoLor;
using SimpleJSON;
using StubServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("Back end")]
    public class BackEndCollection : ICollectionFixture<StubFixture>
    {
    }

    /// <summary>
    /// One stub server for the whole run (the dispatcher and the Unity singletons are static), set
    /// as the proxy and the device location; the scene, as the example builds it, on first use.
    /// </summary>
    public class StubFixture
    {
        public readonly Server Server;
        public readonly string Url;
        public Dictionary<string, Competition> CompetitionsAtStart;

        public StubFixture()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            Server = new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Server.Start();
            Environment.SetEnvironmentVariable("http_proxy", Url);
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", "51.5,-0.125");
            Application.persistentDataPath = NewFolder();
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static bool Until(Func<bool> done, double seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (done())
                    return true;
                Thread.Sleep(40);
            }
            return done();
        }

        public List<JSONNode> Posted(string path)
        {
            lock (Server.Posted)
                return Server.Posted.ContainsKey(path) ? Server.Posted[path].ToList() : new List<JSONNode>();
        }

        /// <summary>
        /// Builds the scene once, over a registry saved by an earlier session that cached one
        /// competition.
        /// </summary>
        public void Scene()
        {
            if (CompetitionsAtStart != null)
                return;
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "registry.json"),
                "{\"competitions\":{\"allCompetitions\":\"C9\"},\"competition_C9\":{\"competitionName\":\"Cached Cup\",\"allFixtures\":\"F9\"}," +
                "\"fixture_F9\":{\"teamAName\":\"Owls\",\"teamAScore\":\"4\"}}");
            Example.Scene.Build(Url);
            CompetitionsAtStart = new Dictionary<string, Competition>(TorriTroManagerUnity.Instance.Competitions);
        }

        /// <summary>
        /// Runs frames until done, or false after the given seconds.
        /// </summary>
        public bool Frames(Func<bool> done, double seconds = 30)
        {
            return Until(() => { Engine.Step(); return done(); }, seconds);
        }
    }
}
