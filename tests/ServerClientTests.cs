/*
 * Tests each server client against the shared stub server: ads, analytics, location, account,
 * sports results and asset files. Requests are queued asynchronously, and answers arrive through
 * each manager's process call. Results polls that call and keeps only values of the wanted type
 * until a predicate holds. Because replies from other tests can share a queue, predicates pick
 * answers by content, such as an account id or key. Several tests build a second manager over the
 * same folder after SaveSession, to check what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelbeTia.AccountServer;
using BelbeTia.AdServer;
using BelbeTia.AnalyticsServer;
using BelbeTia.LocationServer;
using GalmeVan.Server;
using GalmeVan.Server.Results;
using SimpleJSON;
using Xunit;

namespace Tests
{
    class MeasuredAd : IMeasuredAd
    {
        public string InventoryId { get; set; }
        public string AssignmentId { get; set; }
        public float ExposureTime { get; set; }
        public bool IsVisible { get; set; }
        public bool PreviouslyVisible { get; set; }
        public bool ContentUpdated { get; set; }
    }

    [Collection("Back end")]
    public class ServerClientTests
    {
        private readonly StubFixture stub;
        /// <summary>
        /// The stub serves files from this folder, and the tests compare downloaded bytes and sizes
        /// against it.
        /// </summary>
        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// xUnit injects the single StubFixture shared by the "Back end" collection.
        /// </summary>
        public ServerClientTests(StubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>
        /// Each poll appends only the items of type T from one process call, then tests done on the
        /// whole list. On timeout the partial list is returned, so a following Single or First
        /// fails.
        /// </summary>
        private static List<T> Results<T>(Func<IEnumerable<object>> process, Func<List<T>, bool> done)
        {
            List<T> results = new List<T>();
            StubFixture.Until(() => { results.AddRange(process().OfType<T>()); return done(results); });
            return results;
        }

        [Fact]
        public void AdsDownloadMediaReportChangesAndKeepTheCache()
        {
            string folder = StubFixture.NewFolder();
            AdServerManager ads = new AdServerManager(stub.Url, "/ads", null, null, folder, "app");
            ads.GetAssignment("inventory-test", new List<string> { "sport" });
            // processResponses returns the inventory ids that changed, and the loop waits until
            // "inventory-test" is among them.
            Assert.True(StubFixture.Until(() => ads.processResponses().Contains("inventory-test")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataPath, "ads/ad1.png")), ads.GetMediaForInventory("inventory-test"));
            Assert.Equal("inventory-test-0", ads.GetAssignmentForInventory("inventory-test"));
            Assert.Null(ads.GetMediaForInventory("unknown"));

            // A second request for the same inventory yields ad2 and replaces the media reported
            // for it.
            ads.GetAssignment("inventory-test", null);
            Assert.True(StubFixture.Until(() => ads.processResponses().Contains("inventory-test")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataPath, "ads/ad2.png")), ads.GetMediaForInventory("inventory-test"));
            ads.SaveSession();

            // After SaveSession, the cache folder holds both downloaded files, keyed by file name.
            MediaCache cache = new MediaCache(folder + "/adCache/");
            Assert.Equal(new[] { "ad1.png", "ad2.png" }, cache.Keys.OrderBy(k => k));
            // The third assignment names ad1 again, which the new manager finds cached.
            AdServerManager restarted = new AdServerManager(stub.Url, "/ads", null, null, folder, "app");
            restarted.GetAssignment("inventory-test", null);
            Assert.True(StubFixture.Until(() => restarted.processResponses().Contains("inventory-test")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(DataPath, "ads/ad1.png")), restarted.GetMediaForInventory("inventory-test"));
            // The id ends in -2, against -0 for the first request, so this is a later assignment
            // rather than a reload of the first.
            Assert.Equal("inventory-test-2", restarted.GetAssignmentForInventory("inventory-test"));
        }

        [Fact]
        public void AnalyticsPostsExposuresOverOneSecondOnceTheyEnd()
        {
            AnalyticsServerManager analytics = new AnalyticsServerManager(stub.Url, "/analytics", null, null, "app");
            analytics.AccountId = "account-a";
            MeasuredAd brief = new MeasuredAd { InventoryId = "brief", AssignmentId = "b-1", IsVisible = true };
            MeasuredAd seen = new MeasuredAd { InventoryId = "seen", AssignmentId = "s-1", IsVisible = true };
            analytics.RegisterMeasuredAd(brief);
            analytics.RegisterMeasuredAd(seen);
            // Each tick adds 0.5 s. "brief" is visible for two ticks (1.0 s) and "seen" for three
            // (1.5 s). Each is posted only after it turns invisible.
            analytics.MeasureAdsExposure(0.5f);
            analytics.MeasureAdsExposure(0.5f);
            brief.IsVisible = false;
            analytics.MeasureAdsExposure(0.5f);
            seen.IsVisible = false;
            analytics.MeasureAdsExposure(0.5f);

            // Only the first element of each post's inventoryViews array is read, so each post is
            // treated as one view.
            Func<List<JSONNode>> views = () => stub.Posted("/analytics/inventoryviews").Select(p => p["inventoryViews"][0]).ToList();
            Assert.True(StubFixture.Until(() => views().Any(v => v["inventoryId"] == "seen")));
            JSONNode view = views().Single(v => v["inventoryId"] == "seen");
            Assert.Equal("s-1", view["assignmentId"].Value);
            // 0.5 × 3 visible ticks gives the expected 1.5 s total exposure.
            Assert.Equal(1.5f, view["viewabilityComponents"]["T"].AsFloat);
            // brief reached exactly 1.0 s. The test requires that this not count as over one
            // second, so no view is posted.
            Assert.DoesNotContain(views(), v => v["inventoryId"] == "brief");
        }

        [Fact]
        public void LocationIsPostedAndReturned()
        {
            LocationServerManager location = new LocationServerManager(stub.Url, "/location", null, null, StubFixture.NewFolder());
            // Both "latitude" and "location.latitude" are given. The checks below show that the
            // returned location uses 48.85 and the posted one takes its longitude from
            // "location.longitude".
            location.PushLocationData(new Dictionary<string, string> {
                { "account_id", "account-l" }, { "app_id", "app" }, { "latitude", "48.85" }, { "location.latitude", "0" },
                { "location.longitude", "2.35" }, { "radius", "5" } });
            // Matching on account_id skips location replies and posts made by other tests.
            Func<LocationServerManager.LocationData, bool> ours = d => d.ToJson()["location"]["account_id"] == "account-l";
            LocationServerManager.LocationData returned = Results<LocationServerManager.LocationData>(() => location.ProcessResponses(), r => r.Any(ours)).First(ours);
            Assert.Equal("48.85", (string)returned.ToJson()["location"]["latitude"]);
            JSONNode posted = stub.Posted("/location/locations").Last(p => p["location"]["account_id"] == "account-l");
            Assert.Equal("2.35", posted["location"]["longitude"].Value);
            // Every entry is also posted as a named property, in the order given. The sixth entry,
            // index 5, is "radius".
            Assert.Equal("radius", posted["properties"][5]["name"].Value);
        }

        [Fact]
        public void AccountIdsAndLoginStateSurviveANewManager()
        {
            string folder = StubFixture.NewFolder();
            AccountServerManager account = new AccountServerManager(stub.Url, "/account", null, null, folder, "device-1", "app");
            // Before any login, the account id equals the device id and the user counts as logged
            // out.
            Assert.Equal("device-1", account.AccountId);
            Assert.False(account.IsLoggedIn);
            // An empty id does not log the user in. Only a non-empty one does.
            account.SetAccountId("");
            account.SetAccountId("user-1");
            Assert.True(account.IsLoggedIn);
            account.SaveSession();

            AccountServerManager again = new AccountServerManager(stub.Url, "/account", null, null, folder, "device-2", "app");
            // The saved device id wins over the "device-2" passed to the new manager, and the
            // logged-in account id is restored.
            Assert.Equal("device-1", again.DeviceId);
            Assert.Equal("user-1", again.AccountId);
            again.ResetAccountId();
            Assert.False(again.IsLoggedIn);
        }

        [Fact]
        public void AccountLocalDataInBothForms()
        {
            AccountServerManager account = new AccountServerManager(stub.Url, "/account", null, null, StubFixture.NewFolder(), "device-3", "app");
            // The "broken" segment has no "=" and is dropped. The keyed set on the next line then
            // replaces only level, giving "level=4;score=10".
            account.SetLocalData(AccountServerManager.UserPropertyType.user_activities, "level=3;broken;score=10");
            account.SetLocalData(AccountServerManager.UserPropertyType.user_activities, "level", "4");
            Assert.Equal("level=4;score=10", account.GetLocalData(AccountServerManager.UserPropertyType.user_activities));
            Assert.Equal("10", account.GetLocalData(AccountServerManager.UserPropertyType.user_activities, "score"));
            Assert.Equal("", account.GetLocalData(AccountServerManager.UserPropertyType.user_activities, "missing"));
        }

        [Fact]
        public void AccountCloudDataCoinsNotificationsAndSearch()
        {
            AccountServerManager account = new AccountServerManager(stub.Url, "/account", null, null, StubFixture.NewFolder(), "device-4", "app");
            account.SetAccountId("user-4");
            Func<List<object>> process = () => account.ProcessResponses();
            account.SetCloudData(AccountServerManager.UserPropertyType.user_properties, "colour", "red");
            // Waits until the cloud write is acknowledged before reading it back.
            Results<AccountServerManager.AccountData>(process, r => r.Any(d => d.Key == "colour"));

            // Each answer is awaited by its parsed value, since other tests' replies share the queue.
            account.GetCloudData(AccountServerManager.UserPropertyType.user_properties);
            // A fetch of the whole section returns one AccountData with a null Key and the
            // "key=value" string as its Value.
            Assert.Contains(Results<AccountServerManager.AccountData>(process, r => r.Any(d => d.Value == "colour=red")), d => d.Key == null);
            account.GetCloudData(AccountServerManager.UserPropertyType.user_properties, "colour");
            Assert.Contains(Results<AccountServerManager.AccountData>(process, r => r.Any(d => d.Key == "colour")), d => d.Value == "red");
            account.SearchData(new[] { "user-4", "nobody" }, new[] { "colour" });
            Assert.Contains(Results<AccountServerManager.AccountData>(process, r => r.Any(d => d.Value == "colour=red")), d => d.Key == null);

            // Coins start at 0 in this fresh folder. +5 gives 5, then −2 gives 3, which the reply
            // and account.Coins must both show.
            account.UpdateCoins("coins_change=5");
            Assert.Equal(5, Results<AccountServerManager.AccountCoins>(process, r => r.Count > 0).Single().Coins);
            account.UpdateCoins("coins_change=-2");
            AccountServerManager.AccountCoins coins = Results<AccountServerManager.AccountCoins>(process, r => r.Count > 0).Single();
            Assert.Equal(-2, coins.CoinsChange);
            Assert.Equal(3, coins.Coins);
            Assert.Equal(3, account.Coins);

            account.RegisterForNotifications("token-4", "server-1", "TEST", "game", "news");
            // The registration body must carry the account id set earlier with SetAccountId.
            Assert.True(StubFixture.Until(() => stub.Posted("/account/notification-registry").Any(p => p["token_id"] == "token-4" && p["account_id"] == "user-4")));

            // The quotes in the value check that escaping survives the round trip to the server.
            account.SetCloudData(AccountServerManager.UserPropertyType.user_properties, "motto", "say \"hi\"");
            Assert.Contains(Results<AccountServerManager.AccountData>(process, r => r.Any(d => d.Key == "motto")), d => d.Value == "say \"hi\"");
        }

        [Fact]
        public void SportsRequestsAreParsedAndScoresAdd()
        {
            TorriTroManager sports = new TorriTroManager(stub.Url, "/sports", null, null, "app");
            sports.AccountId = "user-s";
            sports.RequestGetAllCompetitions();
            sports.RequestGetCompetition("C1");
            sports.RequestGetFixture("F2");
            sports.RequestGetNews("C1", null);
            sports.RequestGetShop(new List<string> { "team_T1" });
            sports.RequestSubmitShopActivity(new ShopActivity("kit", ShopActivity.ShopActivityType.purchased));
            // Waits until every kind of result has arrived, identifying the fixture and shop
            // activity by id, since other replies can share the queue.
            List<object> results = Results<object>(() => sports.processResponses(),
                r => new[] { typeof(Competitions), typeof(Competition), typeof(News), typeof(Shop) }.All(t => r.Any(t.IsInstanceOfType)) &&
                    r.OfType<Fixture>().Any(f => f.fixtureId == "F2") && r.OfType<ShopActivity>().Any(a => a.itemKey == "kit"));

            Competition winter = results.OfType<Competitions>().First().Single(c => c.competitionId == "C1");
            Assert.Equal(new[] { "F1", "F2" }, winter.fixtures.Select(f => f.fixtureId));
            Assert.Equal("Blues", winter.fixtures[0].teamBName);
            Competitions again = new Competitions();
            // Serialising and re-parsing the competitions must keep nested fixture fields such as
            // team names.
            again.parseJSON(results.OfType<Competitions>().First().toJSON());
            Assert.Equal("Blues", again.Single(c => c.competitionId == "C1").fixtures[0].teamBName);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), results.OfType<Competition>().First().startDate);
            Fixture second = results.OfType<Fixture>().First(f => f.fixtureId == "F2");
            Assert.Equal("Greens", second.teamAName);
            News news = results.OfType<News>().First();
            Assert.Equal(3, Assert.IsType<ScoreNewsItem>(news[0]).score);
            Assert.Equal("Sam", ((ScoreNewsItem)news[0]).playerName);
            Assert.Equal(NewsItemType.text, news[1].GetNewsItemType());
            Assert.Equal(new[] { 150, 400 }, results.OfType<Shop>().First().Select(i => i.price));
            Assert.Equal(ShopActivity.ShopActivityType.purchased, results.OfType<ShopActivity>().First(a => a.itemKey == "kit").activityType);

            // The score is read first and the check is relative to it, because earlier runs
            // against the same stub may already have added points.
            long before = second.teamBScore;
            sports.RequestSubmitScore("F2", "teamB", 3);
            // Each round requests F2 again and waits for the reply. The loop ends once teamBScore
            // has grown by exactly the 3 submitted.
            Assert.True(StubFixture.Until(() =>
            {
                sports.RequestGetFixture("F2");
                return Results<Fixture>(() => sports.processResponses(), r => r.Count > 0).Any(f => f.fixtureId == "F2" && f.teamBScore == before + 3);
            }));
        }

        [Fact]
        public void AssetLookupDownloadAndCorruptDownload()
        {
            ResourceServerManager resources = new ResourceServerManager(stub.Url, "/assets", null, null, StubFixture.NewFolder());
            FileServerManager files = new FileServerManager(stub.Url, "/files", null, null, StubFixture.NewFolder());
            // The lookup for the unknown asset yields no AssetInfo, so Single sees only pack1's.
            resources.Lookup("app", "no-such-asset");
            resources.Lookup("app", "pack1");
            ResourceServerManager.AssetInfo info = Results<ResourceServerManager.AssetInfo>(() => resources.ProcessResponses(), r => r.Count > 0).Single();
            Assert.Equal("pack1.zip", info.FileName);
            Assert.Equal(new FileInfo(Path.Combine(DataPath, "assets/pack1.zip")).Length, info.Size);
            Assert.Equal(ResourceServerManager.FileType.Config, info.Type);

            List<FileServerManager.FileState> states = new List<FileServerManager.FileState>();
            // States are recorded as FileUpdated fires while Update is pumped below, which gives
            // the order of the download stages.
            files.FileUpdated += f => states.Add(f.State);
            Assert.True(files.Download(info));
            Assert.True(StubFixture.Until(() => { files.Update(); return states.Contains(FileServerManager.FileState.Completed); }));
            Assert.Equal(FileServerManager.FileState.Download, states[0]);
            Assert.Contains(FileServerManager.FileState.Unpack, states);
            // The archive is unpacked into a folder named after the asset under CachePath, and the
            // archive's own top folder sits inside it.
            Assert.True(File.Exists(Path.Combine(files.CachePath, "pack1", "pack1", "images", "logo.png")));

            states.Clear();
            // Lowercasing the hash makes it differ from the file's, and the download must end as
            // Corrupted.
            info.Hash = info.Hash.ToLower();
            files.Download(info);
            Assert.True(StubFixture.Until(() => { files.Update(); return states.Count > 0 && states.Last() != FileServerManager.FileState.Download; }));
            Assert.Equal(FileServerManager.FileState.Corrupted, states.Last());
            info.Type = ResourceServerManager.FileType.Unknown;
            // An asset of Unknown type is refused at once with false.
            Assert.False(files.Download(info));
        }
    }
}
