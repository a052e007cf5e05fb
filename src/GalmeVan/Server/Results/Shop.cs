/*
 * A list of shop items that serializes as a JSON array of ShopItem objects and rebuilds itself
 * from that array.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;


namespace GalmeVan.Server.Results
{
	public class Shop : List<ShopItem>, IResult
	{
		public string toJSON()
		{
			// A bare array of shop item objects, the form parseJSON reads.
			JSONArray result = new JSONArray();
			foreach (ShopItem shopItem in this)
			{
				result[-1] = JSONNode.Parse (shopItem.toJSON ());
			}
			return result.ToJSON(1);
		}
		
		public void parseJSON(String json)
		{
			
			JSONNode n = JSONNode.Parse (json);
			// Input that cannot be parsed returns before Clear, so the list keeps its previous
			// items.
			if (null == n)
			{
				return;
			}
			Clear ();
			foreach (JSONClass jsonClass in n.AsArray)
			{
				ShopItem shopItem = new ShopItem ();
				shopItem.parseJSON (jsonClass.ToString());
				Add (shopItem);
			}

		}
	}
}
