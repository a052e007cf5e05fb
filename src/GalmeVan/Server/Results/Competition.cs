/*
 * Holds one competition with its fixtures and converts it to and from JSON. toJSON writes dates as
 * "yyyy-MM-dd HH:mm:ss" and nests each fixture's own JSON. parseJSON reads that form back and
 * rebuilds the fixtures through Fixture.parseJSON. Any date that cannot be parsed falls back to
 * the value the constructor sets.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;

namespace GalmeVan.Server.Results
{
	/// <summary>
	/// Because the class is its own comparer, an instance can be handed to collections or queries
	/// so that competitions with the same competitionId count as one.
	/// </summary>
	public class Competition : IResult, IEqualityComparer<Competition>
	{
		public string competitionId { get; set; }
		public string name { get; set; }
		public string description { get; set; }
		public DateTime startDate { get; set; }
		public DateTime endDate { get; set; }
		public DateTime currentServerDateTime { get; set; }
		public List<Fixture> fixtures { get; set; }
		public string status { get; set; }


		public Competition() 
		{
			fixtures = new List<Fixture>();
			currentServerDateTime = System.DateTime.Now;
			// Both dates start a year ahead and the status starts as "future", so a competition
			// that was never filled reads as not yet started.
			startDate = System.DateTime.Now.AddYears(1);
			endDate = System.DateTime.Now.AddYears(1);
			status = "future";
		}

		public bool Equals(Competition x, Competition y)
		{
			return x.competitionId == y.competitionId;
		}

		public int GetHashCode(Competition competition)
		{
			return competition.competitionId.GetHashCode ();
		}


		public string toJSON()
		{
			JSONClass result = new JSONClass();
			result["competitionId"] = competitionId;
			result["name"] = name;
			result["description"] = description;
			result["startDate"] = startDate.ToString("yyyy-MM-dd HH:mm:ss");
			result["endDate"] = endDate.ToString("yyyy-MM-dd HH:mm:ss");
			result["currentServerDateTime"] = currentServerDateTime.ToString("yyyy-MM-dd HH:mm:ss");
			result["status"] = status;
			foreach (Fixture fixture in fixtures) {
				// Index -1 appends, so the fixtures become a JSON array in list order.
				result ["fixtures"] [-1] = JSONNode.Parse (fixture.toJSON ());
			}
			return result.ToJSON(1);
		}

		public void parseJSON(String json)
		{
			JSONNode n = JSONNode.Parse (json);
			// Input that cannot be parsed leaves every field as it was.
			if (n==null)
			{
				return;
			}
			competitionId = n["competitionId"].Value;
			name = n["name"].Value;
			description = n["description"].Value;
			status = n["status"].Value;
			try
			{
				// A missing or malformed date throws FormatException, which is caught here so that
				// one bad date does not stop the rest of the parse.
				currentServerDateTime = DateTime.Parse (n["currentServerDateTime"].Value); 
			}
			catch (FormatException)
			{
				currentServerDateTime = System.DateTime.Now;
			}

			try
			{
				startDate = DateTime.Parse (n["startDate"].Value); 
			}
			catch (FormatException)
			{
				startDate = System.DateTime.Now.AddYears(1);
			}
			try
			{
				endDate = DateTime.Parse (n["endDate"].Value); 
			}
			catch (FormatException)
			{
				endDate = System.DateTime.Now.AddYears(1);
			}
			// Each successful parse replaces the fixtures rather than merging them.
			fixtures = new List<Fixture> ();
			foreach (object fixtureObject in n["fixtures"].AsArray)
			{
				Fixture fixture = new Fixture ();
				fixture.parseJSON (fixtureObject.ToString ());
				fixtures.Add (fixture);
			}
		}


	}
}
