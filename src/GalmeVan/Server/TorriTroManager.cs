/*
 * Client for a competition server, reached through the shared WebServiceDispatcher. Each Request
 * method checks its inputs, returns without doing anything if a required one is null, and
 * otherwise queues an HTTP call tagged with a TorriTroData that holds the expected response type.
 * processResponses later drains this manager's finished responses and uses that tag to choose a
 * parser. It returns a mixed list of Competition, Competitions, Fixture, Shop, News and
 * ShopActivity objects, which callers tell apart by type. AppId comes from the constructor, while
 * AccountId is optional and goes into request bodies only when it is set.
 */
using System;
using CoreWebServices;
using WebServicesCommon;
using System.Collections.Generic;
using GalmeVan.Server.Results;
using SimpleJSON;
 
namespace GalmeVan.Server
{
	public class TorriTroManager
	{
		/// <summary>
		/// Depending on the call, this is sent as account_id, as accountId, or as the fixture's
		/// deviceId.
		/// </summary>
		public string AccountId { get; set;}
		public string AppId { get; set; }

		public TorriTroManager(string serverURL, string URLPath, string userName, string password, string appId)
		{
			WebServiceDispatcher.Instance.Register(this, serverURL + URLPath, userName, password);
			AppId = appId;
		}

		public enum TorriTroServerResponseType
		{
			GetCompetition,
			GetCompetitions,
			GetFixture,
			SubmitScore,
			GetRegistry,
			SetRegistry,
			GetNews,
			GetShop,
			SubmitShopActivity
		}



		/// <summary>
		/// The state object passed to the dispatcher; it comes back as response.State, so
		/// processResponses knows which result class to build.
		/// </summary>
		private class TorriTroData
		{
			public TorriTroServerResponseType torriTroServerResponseType { get; set; }
			public string returnValue { get; internal set; }
		}



		public void RequestGetCompetition(string competitionId)
		{
			if (AppId == null || competitionId==null)
				return;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetCompetition;
			Console.WriteLine("TorriTroManager RequestGetCompetition " + competitionId);
			// The ids are concatenated into the path exactly as given.
			WebServiceDispatcher.Instance.Get(this, "/competitions/appId/"+AppId+"/id/"+competitionId,	null, RequestPriority.High, torriTroData);
		}


		public void RequestGetAllCompetitions()
		{
			if (AppId == null)
				return;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetCompetitions;
			// This request and the search share the GetCompetitions tag, so both replies are
			// parsed as Competitions.
			WebServiceDispatcher.Instance.Get(this,	"/competitions/appId/"+AppId, null, RequestPriority.High, torriTroData);
		}

		public void RequestSearchAllCompetitions(List<string> tags)
		{

			if (AppId == null)
				return;

			JSONClass	requestClass = new JSONClass();
			requestClass["app_id"] = AppId;
			if (AccountId!=null)
				requestClass["account_id"] = AccountId;
			
			// The tags array is always sent, and it is empty when tags is null or empty.
			requestClass["tags"] = new JSONArray();
			if(tags!=null)
				foreach (string tag in tags)
				{
					requestClass["tags"][-1] = tag;
				}
			
			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetCompetitions;
			// The keys here use underscores (app_id) while the news search uses appId, so each
			// endpoint keeps the spelling shown.
			WebServiceDispatcher.Instance.Post(this, "/competitions/appId/" + AppId + "/search", null, requestClass.ToJSON (1), RequestPriority.High, torriTroData);
		}

		public void RequestGetFixture(string fixtureId)
		{
			// Unlike most requests, this one does not require AppId.
			if (fixtureId == null)
				return;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetFixture;
			WebServiceDispatcher.Instance.Get (this, "/fixtures/" + fixtureId, null, RequestPriority.High, torriTroData);
		}

		public void RequestSubmitScore(string fixtureId, string team, long score)
		{
			if (fixtureId == null || team == null)
				return;

			Fixture fixture = new Fixture ();
			fixture.fixtureId = fixtureId;
			// Only the named side's score is set: "teamA" with 5 sets teamAScore to 5, and any
			// other team value sends the fixture with neither score set.
			if (team == "teamA")
				fixture.teamAScore = score;
			else if (team == "teamB")
				fixture.teamBScore = score;
			fixture.deviceId = AccountId;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.SubmitScore;
			// The alt=scoreIncrement query parameter goes along with the PUT body.
			var parameters = new Dictionary<string, string>
			{
				{"alt", "scoreIncrement" }
			};
			WebServiceDispatcher.Instance.Put(this, "/fixtures/" + fixtureId, parameters, fixture.toJSON(), RequestPriority.High, torriTroData);
		}

		public void RequestGetNews(string competitionId, string fixtureId)
		{
			if (AppId == null)
				return;
			
			JSONClass	requestClass = new JSONClass();
			requestClass["appId"] = AppId;
			if (competitionId!=null)
				requestClass["competitionId"] = competitionId;
			if (fixtureId!=null)
				requestClass["fixtureId"] = fixtureId;
			if (AccountId!=null)
				requestClass["accountId"] = AccountId;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetNews;
			WebServiceDispatcher.Instance.Post(this, "/news/search", null, requestClass.ToJSON (1), RequestPriority.High, torriTroData);
		}

		public void RequestGetShop(List<string> tags)
		{
			if (AppId == null)
				return;

			JSONClass	requestClass = new JSONClass();
			requestClass["app_id"] = AppId;
			if (AccountId!=null)
				requestClass["account_id"] = AccountId;

			requestClass["tags"] = new JSONArray();
			if(tags!=null)
				foreach (string tag in tags)
				{
					requestClass["tags"][-1] = tag;
				}

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.GetShop;
			WebServiceDispatcher.Instance.Post(this, "/shops/search", null, requestClass.ToJSON (1), RequestPriority.High, torriTroData);
		}

		public void RequestSubmitShopActivity(ShopActivity shopActivity)
		{
			if (AppId == null)
				return;

			
			JSONClass	requestClass = new JSONClass();
			if (AccountId!=null)
				requestClass["account_id"] = AccountId;
			
			JSONClass	activityClass = new JSONClass();
			activityClass["shop_item_id"] = shopActivity.itemKey;
			activityClass["activity_type"] = shopActivity.activityType.ToString();
			// Each call sends one activity, wrapped in a one-element shop_activities array; the
			// body carries no app id even though AppId is required.
			requestClass["shop_activities"][-1] = activityClass;

			var torriTroData = new TorriTroData();
			torriTroData.torriTroServerResponseType = TorriTroServerResponseType.SubmitShopActivity;
			WebServiceDispatcher.Instance.Post(this, "/shop-activities", null, requestClass.ToJSON (1), RequestPriority.High, torriTroData);
		}

		public List<System.Object> processResponses()
		{
			List<System.Object>torriTroResults = new List<System.Object>();
			foreach(IResponse response in WebServiceDispatcher.Instance.GetResponses(this))
			{
				// Responses with empty bodies are skipped.
				if (!String.IsNullOrEmpty(response.StringResult))
				{
					TorriTroServerResponseType torriTroServerResponseType = (response.State as TorriTroData).torriTroServerResponseType;
					// SubmitScore, GetRegistry and SetRegistry have no case here, so their replies
					// are drained and discarded.
					switch (torriTroServerResponseType)
					{
					case TorriTroServerResponseType.GetCompetition:
						Console.WriteLine("TorriTroManager processCompetitionResponses "+ response.StringResult);
						Competition competition = new Competition ();
						competition.parseJSON (response.StringResult);
						torriTroResults.Add (competition);
						break;
					case TorriTroServerResponseType.GetCompetitions:
						Competitions competitions = new Competitions ();
						competitions.parseJSON (response.StringResult);
						torriTroResults.Add (competitions);
						break;
					case TorriTroServerResponseType.GetFixture:
						Fixture fixture = new Fixture ();
						fixture.parseJSON (response.StringResult);
						torriTroResults.Add (fixture);
						break;
					case TorriTroServerResponseType.GetShop:
						Shop shop = new Shop ();
						shop.parseJSON (response.StringResult);
						torriTroResults.Add (shop);
						break;
					case TorriTroServerResponseType.GetNews:
						News news = new News ();
						news.parseJSON (response.StringResult);
						torriTroResults.Add (news);
						break;
					case TorriTroServerResponseType.SubmitShopActivity:
						JSONNode checkResponse = JSONNode.Parse(response.StringResult);
						// Each entry of the returned shop_activities array becomes its own
						// ShopActivity, so one submission can add several results.
						if (checkResponse ["shop_activities"] != null)
						{
							foreach (JSONClass jsonClass in checkResponse["shop_activities"].AsArray)
							{
								ShopActivity parsedShopActivity = new ShopActivity ();
								parsedShopActivity.parseJSON (jsonClass.ToString ());
								torriTroResults.Add(parsedShopActivity);
							}
						}
						break;
					}
				}
			}
			// Results keep the order in which the dispatcher returned them.
			return (torriTroResults);
		}
	}
}
