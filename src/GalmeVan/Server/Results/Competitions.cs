/*
 * A list of competitions that serializes as a JSON array of Competition objects and rebuilds
 * itself from that array. parseJSON empties the list first, so input that cannot be parsed leaves
 * the list empty.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;


namespace GalmeVan.Server.Results
{
	public class Competitions : List<Competition>, IResult
	{

		public string toJSON()
		{
			// A bare array of competition objects, the form parseJSON reads.
			JSONArray result = new JSONArray();
			foreach (Competition competition in this)
			{
				result[-1] = JSONNode.Parse (competition.toJSON ());
			}
			return result.ToJSON(1);
		}
		
		public void parseJSON(String json)
		{
			
			JSONNode n = JSONNode.Parse (json);
			Clear ();
			if (n==null)
			{
				return;
			}
			foreach (JSONClass jsonClass in n.AsArray)
			{
				Competition competition = new Competition ();
				competition.parseJSON (jsonClass.ToString());
				Add (competition);
			}

		}
	}
}
