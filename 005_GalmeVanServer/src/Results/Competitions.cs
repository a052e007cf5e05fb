using System;
using System.Collections.Generic;
using SimpleJSON;


namespace GalmeVan.Server.Results
{
	/// <summary>
	/// Expects the reply to be a bare JSON array of competitions.
	/// </summary>
	public class Competitions : List<Competition>, IResult
	{

		public string toJSON()
		{
			JSONClass result = new JSONClass();
			foreach (Competition competition in this)
			{
				result["competitions"][-1] = competition.toJSON ();
			}
			return result.ToJSON(1);
		}
		
		public void parseJSON(String json)
		{
			
			JSONNode n = JSONNode.Parse (json);
			// Cleared before the null check, so unparsable input leaves the list empty, unlike
			// Shop.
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
