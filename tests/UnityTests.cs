/*
 * Runs a Unity scene against a stub back end and checks what the client code does with it. The
 * constructor-injected StubFixture loads the scene before every test. Its Frames call steps the
 * scene until a condition holds or a limit runs out, and reports which happened. Each test
 * triggers a manager singleton or raises an event, then checks three things: the JSON bodies the
 * stub recorded as posted, the GameEvents captured by Listen, and the properties stored through
 * RegistryManagerUnity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalteTro;
using CoreWebServices;
using CoreWebServicesUnity;
using GalmeVan.Server.Results;
using LorvoLor;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so they share the scene and the
    /// singletons without racing.
    /// </summary>
    [Collection("Back end")]
    public class UnityTests
    {
        private readonly StubFixture stub;
        /// <summary>
        /// xUnit makes a new instance for each test, so this list starts empty every time and holds
        /// only events raised while Listen was attached.
        /// </summary>
        private readonly List<string> raised = new List<string>();

        public UnityTests(StubFixture stub)
        {
            this.stub = stub;
            // Called from the constructor, so it runs before each test.
            stub.Scene();
        }

        private void Listen(GameEvent e)
        {
            // An empty parameter leaves a trailing space, so a refresh event is recorded as
            // "RefreshCompetitions " and the expected strings below end in a space.
            raised.Add(e.EventName + " " + e.EventParameter);
        }

        [Fact]
        public void BillboardsShowTheAdAndChangeWithTheAssignment()
        {
            UnityEngine.UI.Image image = GameObject.Find("Billboard 2D").GetComponent<UnityEngine.UI.Image>();
            Renderer renderer = GameObject.Find("Billboard 3D").GetComponent<Renderer>();
            Assert.True(stub.Frames(() => image.sprite != null && renderer.material.mainTexture != null, 40));
            // The widths are taken once both textures exist, so the next wait can spot the switch
            // to another ad by a changed width.
            int width2D = image.sprite.texture.width, width3D = renderer.material.mainTexture.width;
            Assert.Equal(Color.white, image.color);
            Assert.True(stub.Frames(() => image.sprite.texture.width != width2D && renderer.material.mainTexture.width != width3D, 40));
        }

        [Fact]
        public void VisibleBillboardExposureIsPosted()
        {
            // Passes only once the stub has recorded an exposure for inventory-3d from this device
            // whose accumulated T component is above 1.
            Assert.True(stub.Frames(() => stub.Posted("/analytics/inventoryviews").Any(p =>
                p["inventoryViews"][0]["inventoryId"] == "inventory-3d" && p["deviceId"] == AccountManagerUnity.Instance.DeviceId &&
                p["inventoryViews"][0]["viewabilityComponents"]["T"].AsFloat > 1), 40));
        }

        [Fact]
        public void LocationIsSubmittedWithItsTagsUnlessTrackingIsOff()
        {
            LocationManagerUnity location = LocationManagerUnity.Instance;
            // Turns location tracking off for "quiet", so the next submission must not add its
            // "muted" tag to any post. The final assertion checks this.
            RegistryManagerUnity.Instance.SetLocalProperty("LocationTracking", "quiet", "false");
            location.SubmitLocation("quiet", "muted", "yes");
            location.SubmitLocation("match", "team", "Reds");
            // Flattens the name/value objects into a dictionary. ToDictionary would throw if one
            // post held the same property name twice.
            System.Func<JSONNode, Dictionary<string, string>> properties = p => p["properties"].AsArray.ToDictionary(n => n["name"].Value, n => n["value"].Value);
            Assert.True(stub.Frames(() => stub.Posted("/location/locations").Any(p => properties(p).ContainsKey("team")), 10));
            // Last is used because earlier submissions or tests may have posted other locations.
            JSONNode posted = stub.Posted("/location/locations").Last(p => properties(p).ContainsKey("team"));
            // The stub reports 51.5, -0.125, and the text of these numbers is sent unchanged.
            Assert.Equal("51.5", posted["location"]["latitude"].Value);
            Assert.Equal("-0.125", posted["location"]["longitude"].Value);
            Assert.Equal(AccountManagerUnity.Instance.AccountId, posted["location"]["account_id"].Value);
            Assert.Equal(Example.Scene.AppId, posted["location"]["app_id"].Value);
            Assert.DoesNotContain("muted", properties(posted).Keys);

            Assert.Equal("51.5,-0.125", location.GetLastCoordinates());
            Assert.Equal("location.latitude=51.5;location.longitude=-0.125", location.GetLastLocation());
            // A whole number is formatted without decimals, so -2 stays "-2", not "-2.0".
            Assert.Equal("location.latitude=1.25;location.longitude=-2", location.GetLocationFromLatLon(1.25, -2));
        }

        [Fact]
        public void IpAddressBecomesAnAccountProperty()
        {
            LocationManagerUnity.Instance.SubmitIPAddress();
            Assert.True(stub.Frames(() => stub.Posted("/account/properties").Any(p =>
                p[0]["name"] == "ip_address" && p[0]["value"] == "127.0.0.1" && p[0]["account_id"] == AccountManagerUnity.Instance.AccountId), 15));
        }

        [Fact]
        public void SportsRebuildsTheCacheAndEachRefreshRaisesItsEvent()
        {
            // This snapshot was taken before this test refreshed anything. Its C9 entry is checked
            // against the rebuilt cache at the end.
            Competition cached = stub.CompetitionsAtStart["C9"];
            Assert.Equal("Cached Cup", cached.name);
            Assert.Equal(4, cached.fixtures.Single(f => f.fixtureId == "F9").teamAScore);

            TorriTroManagerUnity sports = TorriTroManagerUnity.Instance;
            Events.instance.AddListener<GameEvent>(Listen);
            try
            {
                sports.RefreshCompetitions();
                // The list refresh must complete before the selection and the single-item
                // refreshes.
                Assert.True(stub.Frames(() => raised.Contains("RefreshCompetitions "), 10));
                sports.SelectedCompetition = "C1";
                sports.RefreshCompetition("C1");
                sports.RefreshFixture("F1");
                sports.RefreshNews(true, false);
                sports.RefreshShop();
                // The confirmation event's parameter is the item key and the activity type, joined
                // by ';'.
                sports.SubmitShopActivity(new ShopActivity("ball", ShopActivity.ShopActivityType.purchased));
                string[] expected = { "RefreshCompetition ", "RefreshFixtures ", "RefreshNews ", "RefreshShop ", "ConfirmedShopActivity ball;purchased" };
                Assert.True(stub.Frames(() => expected.All(raised.Contains), 15));
            }
            finally
            {
                // Detached in finally so a failed wait doesn't leave Listen recording for later
                // tests.
                Events.instance.RemoveListener<GameEvent>(Listen);
            }
            Assert.Equal("Winter Cup", sports.Competitions["C1"].name);
            // C9 is gone after the refresh, so the cache was rebuilt from the response, not merged
            // with it.
            Assert.False(sports.Competitions.ContainsKey("C9"));
            // A competition's fixture ids are stored as one ';'-joined property.
            Assert.Equal("F1;F2", RegistryManagerUnity.Instance.GetLocalProperty("competition_C1", "allFixtures"));
            Assert.Equal("Opening match", RegistryManagerUnity.Instance.GetLocalProperty("fixture_F1", "description"));
            Assert.Equal(2, sports.News.Count);
            Assert.Equal(new[] { "ball", "kit" }, sports.Shop.Select(i => i.itemKey));
        }

        [Fact]
        public void CheckForUpdatesDownloadsUnpacksAndLoadsTheConfig()
        {
            ResourceManagerUnity resources = ResourceManagerUnity.Instance;
            // As on a new device: nothing of the asset is cached yet.
            RegistryManagerUnity.Instance.DeleteLocalSection("resource_pack1");
            // Turned on only for this download and reset in finally.
            resources.UseProgressBar = true;
            Events.instance.AddListener<GameEvent>(Listen);
            try
            {
                resources.CheckForUpdates("pack1");
                Assert.True(stub.Frames(() => raised.Contains("DynamicResourceChanged pack1"), 20));
            }
            finally
            {
                Events.instance.RemoveListener<GameEvent>(Listen);
                resources.UseProgressBar = false;
            }
            // The parameter holds key=value lines separated by newlines, starting with AppId and
            // AssetId.
            Assert.Contains(raised, e => e.StartsWith("DynamicResourceUpdate AppId=" + Example.Scene.AppId + "\nAssetId=pack1\nVersion="));
            Assert.Contains(raised, e => e.StartsWith("DownloadStarted pack1,"));
            Assert.Contains(raised, e => e.StartsWith("UnpackCompleted pack1,"));
            Assert.Contains("AssetReady pack1", raised);
            Assert.Equal("night", RegistryManagerUnity.Instance.GetLocalProperty("pack1_settings", "theme"));
            Assert.Equal("Config", RegistryManagerUnity.Instance.GetLocalProperty("resource_pack1", "type"));

            // Past the refresh interval the cached asset is looked up again once a second at most,
            // not on every frame.
            int lookups = 0;
            // Counts only lookups for pack1. Interlocked keeps concurrent callbacks from losing
            // increments.
            WebServiceDispatcher.RequestDelegate onSent = r => { if (r.UrlPath == "/lookup" && r.UrlParams["asset_id"] == "pack1") Interlocked.Increment(ref lookups); };
            WebServiceDispatcher.Instance.OnRequestSent += onSent;
            resources.RefreshTimeInSec = 1;
            try
            {
                // The condition never holds, so this just runs the scene for the whole 2.5 limit.
                stub.Frames(() => false, 2.5);
            }
            finally
            {
                // Restored so later tests don't see a one-second refresh interval.
                resources.RefreshTimeInSec = 600;
                WebServiceDispatcher.Instance.OnRequestSent -= onSent;
            }
            // With a one-second interval over 2.5, a throttled lookup runs one to three times; a
            // lookup on every frame would be far more.
            Assert.InRange(lookups, 1, 3);
        }

        [Fact]
        public void LoadResourceEventStartsTheLookup()
        {
            bool looked = false;
            // |= keeps the flag set once a matching lookup has been seen.
            WebServiceDispatcher.RequestDelegate onSent = r => looked |= r.UrlPath == "/lookup" && r.UrlParams["asset_id"] == "other-pack";
            WebServiceDispatcher.Instance.OnRequestSent += onSent;
            try
            {
                Events.instance.Raise(new GameEvent("LoadResource", "other-pack"));
                Assert.True(stub.Frames(() => looked, 5));
            }
            finally
            {
                WebServiceDispatcher.Instance.OnRequestSent -= onSent;
            }
        }

        [Fact]
        public void SpriteLoadsFromTheUnpackedAssetAndIsCached()
        {
            ResourceManagerUnity resources = ResourceManagerUnity.Instance;
            System.Func<string> cachePath = () => RegistryManagerUnity.Instance.GetLocalProperty("resource_pack1", "cache_path");
            // The download is started only when no earlier test has already cached pack1.
            if (cachePath() == "")
                resources.CheckForUpdates("pack1");
            Assert.True(stub.Frames(() => cachePath() != "", 20));
            // A missing file and an unknown pack both give null. The next check shows that neither
            // call marked logo.png as loaded.
            Assert.Null(resources.LoadDynamicResource<Sprite>("pack1", "images", "missing.png"));
            Assert.Null(resources.LoadDynamicResource<Sprite>("no-pack", "images", "logo.png"));
            Assert.False(resources.IsDynamicResourceLoaded("pack1", "images", "logo.png"));

            Sprite sprite = resources.LoadDynamicResource<Sprite>("pack1", "images", "logo.png");
            Assert.Equal(2, sprite.texture.width);
            Assert.True(resources.IsDynamicResourceLoaded("pack1", "images", "logo.png"));
            // A repeat load returns the same cached Sprite instance.
            Assert.Same(sprite, resources.LoadDynamicResource<Sprite>("pack1", "images", "logo.png"));
            // The same file can also be loaded as a Texture2D; its width matches the sprite's
            // texture.
            Assert.Equal(2, resources.LoadDynamicResource<Texture2D>("pack1", "images", "logo.png").width);
        }
    }
}
