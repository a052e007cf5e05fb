/*
 * Keeps a scene-persistent cache of competitions with their fixtures, plus news and shop items,
 * stored in RegistryManagerUnity local properties, and passes refresh and submit requests to a
 * GalmeVan.Server.TorriTroManager. Awake builds that manager from the inspector fields and
 * restores cached competitions into Competitions. Start restores the cached shop and sends the
 * first shop, competition-list and selected-competition requests. Update adds up elapsed time and,
 * once more than dataRefreshInterval seconds have passed, drains the manager's queued responses,
 * sorts them by result type and hands each group to a Process method. Each Process method updates
 * the in-memory properties, rewrites the matching local sections and raises a named GameEvent so
 * listeners can re-read the properties.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

namespace LorvoLor {

	/// <summary>
	/// Persistent singleton that caches competitions, fixtures, news and shop items locally, sends
	/// requests through TorriTroManager, and raises game events when responses are processed.
	/// </summary>
	public class TorriTroManagerUnity : MonoBehaviour {
		/// <summary>
		/// Connection settings set in the inspector; together with appId they are read in Awake
		/// only when the manager is first built.
		/// </summary>
		public string serverURL = "";
		public string urlPath = "";
		public string userName = "";
		public string password = "";
		public string appId = "";

		/// <summary>
		/// Created in Awake and used by every request and by ProcessTorriTroData; it stays null
		/// until Awake has built it, and the public Refresh and Submit methods check for that.
		/// </summary>
		private GalmeVan.Server.TorriTroManager torriTroManager;

		/// <summary>
		/// Seconds added up by Update since the last response drain; set to zero in Awake and again
		/// after each drain.
		/// </summary>
		private float timeSinceLastDataRefresh;
		/// <summary>
		/// Drain interval in seconds; Update uses a strict greater-than, so the added-up time must
		/// go above 2 before responses are processed.
		/// </summary>
		public const float dataRefreshInterval = 2f;
		
		/// <summary>
		/// Static so it outlives the destroyed instance; once OnApplicationQuit sets it, this class
		/// never resets it, and Instance returns null from then on instead of creating a new object
		/// during shutdown.
		/// </summary>
		private static bool applicationIsQuitting = false;
		
		/// <summary>
		/// Gives appId only after Awake has built the manager; before that, or on a duplicate that
		/// returned early from Awake, it gives an empty string.
		/// </summary>
		public string AppId {
			get {
				if (torriTroManager != null) {
					return (appId);
				} else {
					return ("");
				}
			}
		}

		/// <summary>
		/// Cached competitions keyed by competitionId, each holding its own fixtures list; created
		/// empty in Awake, filled from local properties by ParseCachedCompetitions, then replaced
		/// or updated by the Process methods.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, GalmeVan.Server.Results.Competition> Competitions {
			get;
			set;
		}

		/// <summary>
		/// The selected competition, fixture and team ids are restored from the 'competitions'
		/// section at startup and feed the shop request keys and RefreshNews; this class does not
		/// write them back to local storage.
		/// </summary>
		public string SelectedCompetition {
			get;
			set;
		}

		public string SelectedFixture {
			get;
			set;
		}

		public string SelectedTeam {
			get;
			set;
		}

		/// <summary>
		/// Latest News response, replaced as a whole by ProcessNews; null until one arrives.
		/// </summary>
		public GalmeVan.Server.Results.News News {
			get;
			set;
		}

		public System.Collections.Generic.Dictionary<string, GalmeVan.Server.Results.LeagueTable> LeagueTables {
			get {
				System.Collections.Generic.Dictionary<string,GalmeVan.Server.Results.LeagueTable> result = new System.Collections.Generic.Dictionary<string,GalmeVan.Server.Results.LeagueTable>();
				GalmeVan.Server.Results.LeagueTable dummyLeagueTable = new GalmeVan.Server.Results.LeagueTable();
				dummyLeagueTable.Add(new GalmeVan.Server.Results.LeagueTable.LeagueTableItem("Liverpool", 10, 5, 3, 2, 1000000000L, 800000000L, 200000000L, 17));
				dummyLeagueTable.Add(new GalmeVan.Server.Results.LeagueTable.LeagueTableItem("Everton", 9, 5, 3, 1, 1000000000L, 800000000L, 200000000L, 16));
				dummyLeagueTable.Add(new GalmeVan.Server.Results.LeagueTable.LeagueTableItem("Manchester", 8, 2, 5, 1, 1000000000L, 800000000L, 200000000L, 10));
				result.Add("80057bce-95ed-6106-ca21-af96c321ae95", dummyLeagueTable);
				return result;
			}
			set {
			}
		}
		
		/// <summary>
		/// Start fills it from the cached 'shop' section, and ProcessShop replaces it with each
		/// server response.
		/// </summary>
		public GalmeVan.Server.Results.Shop Shop {
			get;
			set;
		}

		// === SINGLETON IMPLEMENTATION ===
		
		private static TorriTroManagerUnity _instance;
		
		/// <summary>
		/// Lazy accessor: returns the existing instance; otherwise it finds or creates the named
		/// singleton GameObject, marks it persistent, and uses any TorriTroManagerUnity already in
		/// the scene before adding a new component to that object.
		/// </summary>
		public static TorriTroManagerUnity Instance {
			
			get {
				
				// We can't get back the instance and Unity already destroyed the singleton instance during OnApplicationQuit.
				// This occurs when the MonoSingleton is spawned in a MonoBehavior's OnDestroy method:
				// https://docs.unity3d.com/ScriptReference/MonoBehaviour.OnDestroy.html
				
				if (applicationIsQuitting == true) {
					Debug.LogWarning("[Singleton] Instance 'TorriTroManagerUnity' already destroyed on application quit. Won't create again - returning null.");
					return null;
				}
				
					// Only the first access, or the first after OnApplicationQuit clears
					// _instance, does the lookup; later calls return the stored reference.
					if ( _instance == null ) {
						
						string goName = "(singleton) " + typeof(TorriTroManagerUnity).ToString ();
						
						// Looking the object up by its fixed name first lets an existing singleton
						// object be reused instead of creating a second one with the same name.
						GameObject gameObject = GameObject.Find(goName);
						
						if (gameObject == null) {
							gameObject = new GameObject (goName);
						}
						
						// Applied whether the object was found or just created, so the object and
						// any component added to it below survive scene loads.
						DontDestroyOnLoad ( gameObject );
						
						_instance = (TorriTroManagerUnity) FindObjectOfType ( typeof(TorriTroManagerUnity) );
						
						// Singleton requires lazy instantiation so we'll add a component dynamically here if no instance already exists
						
						if ( _instance == null ) {
							
							// We already managed dynamically creating a game object that will be persistent between scenes
							
							// add a component dynamically to a new game object containing everything we need
							
							_instance = gameObject.AddComponent <TorriTroManagerUnity> ();
						}		
					}
					
					return _instance;
			}
		}

		/// <summary>
		/// Protected, so code outside the class and its subclasses cannot construct it with new;
		/// instances come from AddComponent or the scene. It only logs.
		/// </summary>
		protected TorriTroManagerUnity() {
			Debug.Log ("TorriTroManagerUnity constructor");
		}

		/// <summary>
		/// Runs before Start; sets up the manager and the Competitions dictionary that Start,
		/// Update and the Process methods use, unless this component turns out to be a duplicate
		/// and destroys itself.
		/// </summary>
		void Awake () {

			Debug.Log ("TorriTroManagerUnity awake " + serverURL);

			// Destroy duplicate(s) of this singleton that may have been created

			string goName = "(singleton) " + typeof(TorriTroManagerUnity).ToString ();

			// The named object is the one Instance creates; if it exists and is not this
			// component's own object, this copy is redundant.
			GameObject singletonGameObject = GameObject.Find(goName);

			if ((singletonGameObject != null) && (singletonGameObject != gameObject)) {
				// Destroy only takes effect after the current Update loop, so the early return
				// below is what stops this copy from building its own manager and parsing the
				// cache.
				Destroy(gameObject);
				Debug.LogWarning ("destroying singleton copy of " + goName);
				return;
			}

			timeSinceLastDataRefresh = 0f;
		
			if (torriTroManager == null) {
				
				// Every request goes through this single manager, which receives the inspector
				// field values as they are at this point.
				torriTroManager = new GalmeVan.Server.TorriTroManager (serverURL, urlPath, userName, password, appId);
			}

			// Must exist before ParseCachedCompetitions adds to it and before ProcessFixture looks
			// up keys in it.
			Competitions = new System.Collections.Generic.Dictionary<string, GalmeVan.Server.Results.Competition> ();


			// The coroutine has no yield before its loop finishes, so StartCoroutine runs the
			// whole restore at once, and Competitions is already filled when Awake returns.
			StartCoroutine(ParseCachedCompetitions());


		}

		/// <summary>
		/// Rebuilds Competitions from local properties. The 'competitions' section holds the
		/// selections and a ';'-separated id list; each 'competition_&lt;id&gt;' section holds
		/// name, description, startDate and a ';'-separated fixture id list; each
		/// 'fixture_&lt;id&gt;' section holds the fixture fields. For example, allCompetitions
		/// 'a;b' with competition_a allFixtures 'f1' gives two competitions, the first with one
		/// fixture read from fixture_f1.
		/// </summary>
		IEnumerator ParseCachedCompetitions() {

			SelectedCompetition = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competitions", "selectedCompetition");
			SelectedFixture = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competitions", "selectedFixture");
			SelectedTeam = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competitions", "selectedTeam");

			string allCompetitions = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competitions", "allCompetitions");

			Debug.Log ("TorriTroManagerUnity awake allCompetitions" + allCompetitions);
			
			// Nothing cached, either on a first run or after ProcessCompetitions wrote an empty
			// list, leaves Competitions empty.
			if ((allCompetitions == null) || (allCompetitions.Length == 0)) {

				yield break;
			}

			char[] competitionDelimiters = { ';' };

			System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

			// RemoveEmptyEntries drops blanks, so a trailing or doubled ';' does not produce an
			// empty id.
			string[] competitionIds = allCompetitions.Split(competitionDelimiters, System.StringSplitOptions.RemoveEmptyEntries);

			foreach(string competitionId in competitionIds) {

				Debug.Log ("TorriTroManagerUnity awake 1");

				GalmeVan.Server.Results.Competition competition = new GalmeVan.Server.Results.Competition ();

				competition.competitionId = competitionId;

				// The cached currentServerDateTime is not read back; a restored competition takes
				// the local clock at load time.
				competition.currentServerDateTime = System.DateTime.Now;

				try {

					string startDate = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competition_" + competitionId, "startDate");

					// A missing, empty or unparsable date falls back to one year before the
					// current local time, so a restored date is always set. Parsing uses the
					// invariant culture, the same culture the Process methods use with ToString
					// when they write dates.
					if ((startDate != null) && (startDate.Length > 0)) {
						competition.startDate = System.DateTime.Parse (startDate, invariantCulture);
					} else {
						competition.startDate = System.DateTime.Now;
						competition.startDate = competition.startDate.AddYears (-1);
					}

				} catch (System.FormatException) {
					competition.startDate = System.DateTime.Now;
					competition.startDate = competition.startDate.AddYears (-1);
				}

				Debug.Log ("TorriTroManagerUnity awake 2");

				competition.name = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competition_" + competitionId, "competitionName");

				competition.description = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competition_" + competitionId, "competitionDescription");

				// A competition whose fixture list is missing or empty is added with no fixtures
				// from the cache.
				string fixtureIds = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competition_" + competitionId, "allFixtures");

				if ((fixtureIds == null) || (fixtureIds.Length == 0)) {
					
					Competitions.Add(competitionId, competition);
				
				} else {

					Debug.Log ("TorriTroManagerUnity awake 3 " + fixtureIds);
					
					string[] allFixtureIds = fixtureIds.Split(competitionDelimiters, System.StringSplitOptions.RemoveEmptyEntries);
					
					foreach(string fixtureId in allFixtureIds) {

						Debug.Log ("TorriTroManagerUnity awake 4 " + fixtureId);

						GalmeVan.Server.Results.Fixture fixture = new GalmeVan.Server.Results.Fixture ();
					
						fixture.fixtureId = fixtureId;

						fixture.competitionId = competitionId;

						try {

							string startDate = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("fixture_" + fixtureId, "startDate");

							Debug.Log ("TorriTroManagerUnity awake 4.1 " + startDate);

							// Only null is tested here; an empty string reaches DateTime.Parse,
							// throws FormatException and lands in the catch, which applies the
							// same one-year-ago fallback.
							if (startDate != null) {

								Debug.Log ("TorriTroManagerUnity awake 4.2 ");
								fixture.startDate = System.DateTime.Parse (startDate, invariantCulture);
								Debug.Log ("TorriTroManagerUnity awake 4.3 ");

							} else {

								Debug.Log ("TorriTroManagerUnity awake 4.4 ");
								fixture.startDate = System.DateTime.Now;
								fixture.startDate = fixture.startDate.AddYears (-1);
								Debug.Log ("TorriTroManagerUnity awake 4.5 ");

							}
						
						} catch (System.FormatException) {

							Debug.Log ("TorriTroManagerUnity awake 4.6 ");

							fixture.startDate = System.DateTime.Now;
							fixture.startDate = fixture.startDate.AddYears(-1);

							Debug.Log ("TorriTroManagerUnity awake 4.7 ");
							
						}

						Debug.Log ("TorriTroManagerUnity awake 5 " + fixture.startDate.ToString(invariantCulture));

						try {
													
							string endDate = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("fixture_" + fixtureId, "endDate");
							
							// endDate follows the same rule as startDate: missing, empty or
							// unparsable gives a year before now.
							if ((endDate != null) && (endDate.Length > 0)) {
								fixture.endDate = System.DateTime.Parse(endDate, invariantCulture);
							} else {
								fixture.endDate = System.DateTime.Now;
								fixture.endDate = fixture.endDate.AddYears(-1);
							}
							
						} catch (System.FormatException) {
							
							fixture.endDate = System.DateTime.Now;
							fixture.endDate = fixture.endDate.AddYears(-1);
							
						}

						Debug.Log ("TorriTroManagerUnity awake 6");

						fixture.status = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "status");

						fixture.description = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "description");

						fixture.teamAName = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "teamAName");
						
						string teamAScoreStr = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "teamAScore");
						
						// Scores are stored as decimal strings, as the Process methods write them;
						// a missing or empty value becomes 0.
						if (!string.IsNullOrEmpty(teamAScoreStr)) {
							fixture.teamAScore = System.Convert.ToInt64(teamAScoreStr);
						} else {
							fixture.teamAScore = 0;
						}
						
						fixture.teamBName = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "teamBName");
						
						string teamBScoreStr = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("fixture_" + fixtureId, "teamBScore");
						
						if (!string.IsNullOrEmpty(teamBScoreStr)) {
							fixture.teamBScore = System.Convert.ToInt64(teamBScoreStr);
						} else {
							fixture.teamBScore = 0;
						}

						Debug.Log ("TorriTroManagerUnity awake 7");


						// Fixtures are appended in the order of the cached id list.
						competition.fixtures.Add(fixture);
					}

					// Added only after all its fixtures are built, so this loop never leaves a
					// half-filled entry in Competitions.
					Competitions.Add(competitionId, competition);
				}
				
			}

			yield return null;
		}

		public void RefreshAccountId() {

			if (torriTroManager != null) {
				torriTroManager.AccountId = CalteTro.AccountManagerUnity.Instance.AccountId;
			}

		}


		// Use this for initialization
		void Start () {

			// Sets the account before the first requests below are sent.
			RefreshAccountId ();


			// parse cached shop
			
			Shop = new GalmeVan.Server.Results.Shop ();
			
			// Each key in the 'shop' section holds one item's JSON, written by ProcessShop as
			// 'item_<itemKey>'; blank values are skipped rather than parsed.
			foreach (string shopItemKey in CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalPropertyKeys("shop")) {
				
				string shopItemJSON = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty("shop", shopItemKey);
				
				if (! string.IsNullOrEmpty(shopItemJSON)) {
					
					GalmeVan.Server.Results.ShopItem shopItem = new GalmeVan.Server.Results.ShopItem();
					
					shopItem.parseJSON(shopItemJSON);
					
					Shop.Add(shopItem);
					
				}				
			}

			// Shop request keys are the section names for the current selections. For example,
			// SelectedCompetition 'c1', SelectedFixture null and SelectedTeam 't9' give
			// 'competition_c1', 'fixture_' and 'team_t9', since adding null to a string adds
			// nothing.
			System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();

			keys.Add("competition_" + SelectedCompetition);
			keys.Add("fixture_" + SelectedFixture);
			keys.Add("team_" + SelectedTeam);

			// Start assumes Awake created torriTroManager; a duplicate destroyed in Awake
			// still runs no Start, since Destroy happens before it.
			torriTroManager.RequestGetShop(keys);


			// Start only sends these requests; their responses are handled later by the drain in
			// Update, not here.
			RefreshCompetitions ();

			if (!string.IsNullOrEmpty (SelectedCompetition)) {
				torriTroManager.RequestGetCompetition(SelectedCompetition);
			}

		}


		/// <summary>
		/// Clears the static reference and sets the quitting flag, so objects whose OnDestroy
		/// reaches Instance during shutdown get null rather than creating a new singleton.
		/// </summary>
		public virtual void OnApplicationQuit() {
			
			// release reference on exit
			_instance = null;
			applicationIsQuitting = true;
		}


		/// <summary>
		/// These Refresh and Submit methods only pass requests to the manager and do nothing if
		/// Awake has not built it yet; any results are applied when Update next drains the
		/// manager's responses.
		/// </summary>
		public void RefreshCompetitions() {
			
			if (torriTroManager != null) {
				torriTroManager.RequestSearchAllCompetitions(null);
			}
			
		}

		public void RefreshCompetition(string competitionId) {
			
			if (torriTroManager != null) {
				torriTroManager.RequestGetCompetition(competitionId);
			}
			
		}
	

		public void RefreshFixture(string fixtureId) {
			
			if (torriTroManager != null) {
				torriTroManager.RequestGetFixture(fixtureId);
			}
			
		}

		/// <summary>
		/// A false flag sends null for that id; a true flag sends the current selection, which may
		/// itself be null or empty.
		/// </summary>
		public void RefreshNews(bool includeCompetition, bool includeFixture) {

			if (torriTroManager != null) {

				string competitionId = null;
				
				if (includeCompetition) {
					
					competitionId = SelectedCompetition;
				}
				
				string fixtureId = null;
				
				if (includeFixture) {
					
					fixtureId = SelectedFixture;
				}


				torriTroManager.RequestGetNews(competitionId, fixtureId);
			}
			
		}

		/// <summary>
		/// Builds the same three selection keys as Start, so the request reflects the selections at
		/// the time of the call.
		/// </summary>
		public void RefreshShop() {

			if (torriTroManager != null) {


				System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
				
				keys.Add("competition_" + SelectedCompetition);
				keys.Add("fixture_" + SelectedFixture);
				keys.Add("team_" + SelectedTeam);

				
				torriTroManager.RequestGetShop (keys);
			}
			
		}

		/// <summary>
		/// ShopActivity results drained later become 'ConfirmedShopActivity' events through
		/// ProcessShopActivity.
		/// </summary>
		public void SubmitShopActivity(GalmeVan.Server.Results.ShopActivity shopActivity) {
			
			if (torriTroManager != null) {
				torriTroManager.RequestSubmitShopActivity(shopActivity);

			}

		}
		


		/// <summary>
		/// Competitions is not changed here; cached scores change only when a later Competition or
		/// Fixture response is processed.
		/// </summary>
		public void SubmitScore(string fixtureId, string team, long score) {

			if (torriTroManager != null) {
				torriTroManager.RequestSubmitScore(fixtureId, team, score);
			}

		}
		


		// Update is called once per frame
		void Update () {

			// Frame time adds up, and the counter goes back to 0 rather than dropping by the
			// interval, so any overshoot is lost. With 0.5 s frames it reads 0.5, 1.0, 1.5, 2.0
			// (not above 2), then 2.5, which starts the drain on the fifth frame.
			timeSinceLastDataRefresh += Time.deltaTime;

			if (timeSinceLastDataRefresh > dataRefreshInterval) {
				
				ProcessTorriTroData();
				
				timeSinceLastDataRefresh = 0f;
				
			}

		}


		/// <summary>
		/// Pulls all queued responses once and splits them by result type with is/as filters; a
		/// response of any other type is ignored. The order matters: the competition list replaces
		/// the cache first, then single competitions are merged into it, then fixtures, so a
		/// fixture arriving in the same batch as its competition finds it in Competitions.
		/// </summary>
		private void ProcessTorriTroData() {

			// Updates the account id before processResponses, the same assignment RefreshAccountId
			// makes.
			torriTroManager.AccountId = CalteTro.AccountManagerUnity.Instance.AccountId;

			System.Collections.Generic.List<object> serverResponses = torriTroManager.processResponses();

			ProcessCompetitions(serverResponses.Where(item => item is GalmeVan.Server.Results.Competitions).Select(item => item as GalmeVan.Server.Results.Competitions).ToList());

			ProcessCompetition(serverResponses.Where(item => item is GalmeVan.Server.Results.Competition).Select(item => item as GalmeVan.Server.Results.Competition).ToList());

			ProcessFixture(serverResponses.Where(item => item is GalmeVan.Server.Results.Fixture).Select(item => item as GalmeVan.Server.Results.Fixture).ToList());

			ProcessShopActivity(serverResponses.Where(item => item is GalmeVan.Server.Results.ShopActivity).Select(item => item as GalmeVan.Server.Results.ShopActivity).ToList());


			ProcessNews(serverResponses.Where(item => item is GalmeVan.Server.Results.News).Select(item => item as GalmeVan.Server.Results.News).ToList());
			
			ProcessShop(serverResponses.Where(item => item is GalmeVan.Server.Results.Shop).Select(item => item as GalmeVan.Server.Results.Shop).ToList());

		}



		/// <summary>
		/// Rebuilds the cache from the first Competitions response in the batch and ignores any
		/// others. It deletes the local sections of every competition and fixture in the stored id
		/// list, clears Competitions, writes each server competition and its fixtures back, and
		/// stores the new id list. Competitions missing from the response therefore vanish from
		/// both memory and local storage.
		/// </summary>
		private void ProcessCompetitions(System.Collections.Generic.List<GalmeVan.Server.Results.Competitions> serverCompetitionsList) {
			
			GalmeVan.Server.Results.Competitions serverCompetitions = serverCompetitionsList.FirstOrDefault ();

			if (serverCompetitions == null) return;
			
			// Ids come from storage rather than from Competitions, so sections written by earlier
			// runs are removed as well.
			string[] existingCompetitionIds = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competitions", "allCompetitions").Split (new char[]{';'});
			
			foreach (string existingCompetitionId in existingCompetitionIds) {
				
				string[] existingFixtureIds = CoreWebServicesUnity.RegistryManagerUnity.Instance.GetLocalProperty ("competition_" + existingCompetitionId, "allFixtures").Split (new char[]{';'});
				
				foreach (string existingFixtureId in existingFixtureIds) {
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.DeleteLocalSection ("fixture_" + existingFixtureId);
				}
				
				CoreWebServicesUnity.RegistryManagerUnity.Instance.DeleteLocalSection ("competition_" + existingCompetitionId);
			}
			
			System.Collections.Generic.HashSet<string> allCompetitionIds = new System.Collections.Generic.HashSet<string> ();

			System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

			// Cleared only after the stored sections have been deleted.
			Competitions.Clear ();

			foreach (GalmeVan.Server.Results.Competition serverCompetition in serverCompetitions) {
				
				Competitions [serverCompetition.competitionId] = serverCompetition;
				
				allCompetitionIds.Add (serverCompetition.competitionId);
				
				// Dates are written with the invariant culture so ParseCachedCompetitions can read
				// them back with the same culture.
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "currentServerDateTime", serverCompetition.currentServerDateTime.ToString (invariantCulture));
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "competitionName", serverCompetition.name);
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "competitionDescription", serverCompetition.description);
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "startDate", serverCompetition.startDate.ToString (invariantCulture));
				
				// A HashSet drops duplicate fixture ids, so each id appears once in the stored ';'
				// list, in whatever order the set enumerates them.
				System.Collections.Generic.HashSet<string> allFixtureIds = new System.Collections.Generic.HashSet<string> ();
				
				foreach (GalmeVan.Server.Results.Fixture serverFixture in serverCompetition.fixtures) {
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "startDate", serverFixture.startDate.ToString (invariantCulture));
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "endDate", serverFixture.endDate.ToString (invariantCulture));
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "status", serverFixture.status);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "description", serverFixture.description);
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAName", serverFixture.teamAName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAScore", "" + serverFixture.teamAScore);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBName", serverFixture.teamBName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBScore", "" + serverFixture.teamBScore);
					
					allFixtureIds.Add (serverFixture.fixtureId);
				}
				
				// An empty string is written when there are no fixtures, which
				// ParseCachedCompetitions reads as a competition without fixtures.
				if (allFixtureIds.Count > 0) {
					string[] allFixtureIdsArray = new string[allFixtureIds.Count];
					allFixtureIds.CopyTo (allFixtureIdsArray);
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "allFixtures", string.Join (";", allFixtureIdsArray));
					
				} else {
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "allFixtures", "");
				}
			}
			
			// The competition id list follows the same rule: ids {a, b} give 'a;b', and none gives
			// an empty string, which makes the next startup restore nothing.
			if (allCompetitionIds.Count > 0) {
				
				string[] allCompetitionIdsArray = new string[allCompetitionIds.Count];
				allCompetitionIds.CopyTo (allCompetitionIdsArray);
				
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competitions", "allCompetitions", string.Join (";", allCompetitionIdsArray));
			} else {
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competitions", "allCompetitions", "");
			}
			
			// Raised only when a Competitions response was processed, after storage and
			// Competitions have both been rewritten.
			CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("RefreshCompetitions"));
			
		}



		private void ProcessShopActivity(System.Collections.Generic.List<GalmeVan.Server.Results.ShopActivity> shopActivities) {

			foreach (GalmeVan.Server.Results.ShopActivity shopActivity in shopActivities) {

				// One event per activity, with the payload '<itemKey>;<activityType>', where
				// activityType is turned into text by ToString.
				CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("ConfirmedShopActivity", shopActivity.itemKey + ";" + shopActivity.activityType.ToString()));

			}

		}


		/// <summary>
		/// Merges single competition responses: each one replaces its entry in Competitions or adds
		/// a new one, and rewrites its own section and its fixtures' sections without deleting
		/// anything. The stored 'allCompetitions' list is left as it is, and allFixtures is
		/// rewritten only when the competition has at least one fixture, so an empty fixture list
		/// keeps the previously stored ids.
		/// </summary>
		private void ProcessCompetition(System.Collections.Generic.List<GalmeVan.Server.Results.Competition> serverCompetitions) {

			if (serverCompetitions.Count == 0) {
				return;
			}

			System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

			foreach (GalmeVan.Server.Results.Competition serverCompetition in serverCompetitions) {

				Debug.Log ("TorriTroManagerUnity ProcessCompetition");
				
				Competitions [serverCompetition.competitionId] = serverCompetition;
				
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "currentServerDateTime", serverCompetition.currentServerDateTime.ToString (invariantCulture));
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "competitionName", serverCompetition.name);
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "competitionDescription", serverCompetition.description);
				CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "startDate", serverCompetition.startDate.ToString (invariantCulture));
				
				System.Collections.Generic.HashSet<string> allFixtureIds = new System.Collections.Generic.HashSet<string> ();
				
				foreach (GalmeVan.Server.Results.Fixture serverFixture in serverCompetition.fixtures) {
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "startDate", serverFixture.startDate.ToString (invariantCulture));
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "endDate", serverFixture.endDate.ToString (invariantCulture));
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "status", serverFixture.status);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "description", serverFixture.description);
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAName", serverFixture.teamAName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAScore", "" + serverFixture.teamAScore);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBName", serverFixture.teamBName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBScore", "" + serverFixture.teamBScore);
					
					allFixtureIds.Add (serverFixture.fixtureId);
				}
				
				if (allFixtureIds.Count > 0) {
					string[] allFixtureIdsArray = new string[allFixtureIds.Count];
					allFixtureIds.CopyTo (allFixtureIdsArray);
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("competition_" + serverCompetition.competitionId, "allFixtures", string.Join (";", allFixtureIdsArray));
					
				}				
			}

			// One event for the whole batch, raised after every competition in it has been stored.
			CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("RefreshCompetition"));

		}


		/// <summary>
		/// Inserts or replaces individual fixtures in their competition's list by fixtureId and
		/// mirrors them into 'fixture_&lt;id&gt;' sections; the competition's stored allFixtures
		/// list is not changed here.
		/// </summary>
		private void ProcessFixture(System.Collections.Generic.List<GalmeVan.Server.Results.Fixture> serverFixtures) {

			if (serverFixtures.Count > 0) {

				System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

				foreach (GalmeVan.Server.Results.Fixture serverFixture in serverFixtures) {
					
					// A fixture whose competitionId is not in Competitions yet, for example before
					// any competition list has arrived, is skipped; the rest of the batch goes on.
					if (!Competitions.ContainsKey(serverFixture.competitionId)) {
						continue;
					}
					// FindIndex returns -1 when the id is absent, which leads to the append
					// branch; otherwise the cached fixture is replaced and keeps its position in
					// the list.
					int fixtureIndex = Competitions[serverFixture.competitionId].fixtures.FindIndex(x => x.fixtureId == serverFixture.fixtureId);
					
					if (fixtureIndex >= 0) {
						
						Competitions[serverFixture.competitionId].fixtures[fixtureIndex] = serverFixture;
						
					} else {
						
						Competitions[serverFixture.competitionId].fixtures.Add(serverFixture);
					}
					
					
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "startDate", serverFixture.startDate.ToString (invariantCulture));
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "endDate", serverFixture.endDate.ToString (invariantCulture));
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "status", serverFixture.status);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "description", serverFixture.description);
					
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAName", serverFixture.teamAName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamAScore", "" + serverFixture.teamAScore);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBName", serverFixture.teamBName);
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty ("fixture_" + serverFixture.fixtureId, "teamBScore", "" + serverFixture.teamBScore);
				}
				
				// Raised whenever the batch held any fixtures, even if every one was skipped
				// because its competition was unknown.
				CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("RefreshFixtures"));

			}
		}



		/// <summary>
		/// Each News response wipes the 'news' section and rewrites it, so when a batch holds
		/// several, only the last one remains in storage and in News.
		/// </summary>
		private void ProcessNews(System.Collections.Generic.List<GalmeVan.Server.Results.News> newsResponses) {

			if (newsResponses.Count == 0) {
				return;
			}

			foreach (GalmeVan.Server.Results.News news in newsResponses) {
				
				// delete all cached news
				
				CoreWebServicesUnity.RegistryManagerUnity.Instance.DeleteLocalSection("news");
				
				int newsItemCount = 0;
				
				foreach (GalmeVan.Server.Results.INewsItem newsItem in news) {
					
					// Items are keyed by position and stored as their ToString text; a response
					// with three items writes item_0, item_1 and item_2.
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty("news", "item_" + newsItemCount, newsItem.ToString());
					newsItemCount++;
					
				}
				
				News = news;				
			}
			
			CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("RefreshNews"));
			
		}



		/// <summary>
		/// Same replace-all pattern as ProcessNews: each Shop response deletes the 'shop' section,
		/// writes every item as JSON under 'item_&lt;itemKey&gt;' and becomes Shop, so the last
		/// response in a batch wins. Start reads exactly these entries back on the next run.
		/// </summary>
		private void ProcessShop(System.Collections.Generic.List<GalmeVan.Server.Results.Shop> shopResponses) {

			if (shopResponses.Count == 0) {
				return;
			}

			foreach (GalmeVan.Server.Results.Shop shop in shopResponses) {
				
				// delete all cached shop
				
				CoreWebServicesUnity.RegistryManagerUnity.Instance.DeleteLocalSection("shop");
				
				foreach (GalmeVan.Server.Results.ShopItem shopItem in shop) {
					
					// Keyed by itemKey, so two items with the same key in one response leave only
					// the later JSON in storage, while Shop itself still holds both.
					CoreWebServicesUnity.RegistryManagerUnity.Instance.SetLocalProperty("shop", "item_" + shopItem.itemKey, shopItem.toJSON());
					
				}
				
				Shop = shop;				
			}
			
			// Raised once for each batch that contained at least one Shop response.
			CoreWebServicesUnity.Events.instance.Raise (new CoreWebServicesUnity.GameEvent ("RefreshShop"));

		}

	}

}
