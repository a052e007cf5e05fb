/*
 * Hosts the scripts outside the editor. Main reads a server URL and a run time. Scene.Build then
 * creates one configured GameObject per manager, plus a camera and two billboards. A loop calls
 * Engine.Step until the time is up, and then Application.Quit runs. Every object goes through Add,
 * which keeps the object inactive while its fields are set, so the managers already hold their
 * server settings when they wake.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using CalteTro;
using LorvoLor;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Does the engine's part for the scripts: builds the scene, runs frames in real time for the
    /// given seconds, then quits.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string serverUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080";
            // Parsed with the invariant culture, so "12.5" means twelve and a half seconds under
            // any locale; text that is not a number throws before anything is built.
            double seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 30;
            Scene.Build(serverUrl);
            Stopwatch clock = Stopwatch.StartNew();
            // Each pass steps once and then sleeps at least 20 ms, so at most about 50 steps run
            // per second, roughly 1500 in the default 30 seconds.
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Engine.Step();
                Thread.Sleep(20);
            }
            Application.Quit();
        }
    }

    public static class Scene
    {
        public const string AppId = "example-app";

        /// <summary>
        /// A GameObject per manager, its inspector fields pointing at the server before it is
        /// activated; a main camera; a 2D and a 3D billboard in view.
        /// </summary>
        public static void Build(string serverUrl)
        {
            // The object name matches the one that Awake and the Instance getters look up, here
            // "(singleton) CalteTro.AccountManagerUnity". Awake therefore keeps this object, and
            // later Instance calls return it instead of creating a blank one.
            Add<AccountManagerUnity>("(singleton) " + typeof(AccountManagerUnity), m => { m.serverURL = serverUrl; m.urlPath = "/account"; m.appId = AppId; });
            Add<AnalyticsManagerUnity>("(singleton) " + typeof(AnalyticsManagerUnity), m => { m.serverURL = serverUrl; m.urlPath = "/analytics"; m.appId = AppId; });
            Add<AdManagerUnity>("(singleton) " + typeof(AdManagerUnity), m => { m.serverURL = serverUrl; m.urlPath = "/ads"; m.appId = AppId; });
            Add<LocationManagerUnity>("(singleton) " + typeof(LocationManagerUnity), m => { m.ServerURL = serverUrl; m.URLPath = "/location"; m.AppId = AppId; });
            Add<TorriTroManagerUnity>("(singleton) " + typeof(TorriTroManagerUnity), m => { m.serverURL = serverUrl; m.urlPath = "/sports"; m.appId = AppId; });
            Add<ResourceManagerUnity>("(singleton) " + typeof(ResourceManagerUnity), m =>
            {
                m.resourceServerUrl = serverUrl;
                m.resourceUrlPath = "/assets";
                m.fileRepositoryUrl = serverUrl;
                m.fileUrlPath = "/files";
            });
            Add<Camera>("Main Camera", c => { });

            Add<AdBillboard>("Billboard 2D", b =>
            {
                RectTransform rect = b.gameObject.AddComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(40, 40);
                rect.sizeDelta = new Vector2(320, 180);
                b.gameObject.AddComponent<UnityEngine.UI.Image>();
                b.inventoryId = "inventory-2d";
                b.billboardType = AdBillboard.BillboardType.Billboard2D;
            });
            Add<AdBillboard>("Billboard 3D", b =>
            {
                b.gameObject.AddComponent<Renderer>().bounds = new Bounds(new Vector3(0, 0, 10), new Vector3(4, 2, 0.1f));
                b.inventoryId = "inventory-3d";
                b.billboardType = AdBillboard.BillboardType.Billboard3D;
            });
        }

        /// <summary>
        /// Unity runs Awake only when the object becomes active. Adding the component to an
        /// inactive object and activating it after setup lets Awake build its server manager from
        /// the fields set here, not from empty defaults.
        /// </summary>
        private static T Add<T>(string name, Action<T> setup) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setup(component);
            go.SetActive(true);
            return component;
        }
    }
}
