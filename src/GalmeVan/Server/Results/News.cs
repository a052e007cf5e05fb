/*
 * Reads a news feed made of a creation time and a list of items. Each item becomes a ScoreNewsItem
 * or a TextNewsItem according to its "type" field, and items of any other type are skipped. The
 * feed is read-only, so toJSON throws.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;


namespace GalmeVan.Server.Results
{
	public class News : List<INewsItem>, IResult
	{

		public DateTime createdWhen { get; set; }

		public News() {}
		public void parseJSON(String json)
		{
			JSONNode jsonObjects = JSONNode.Parse (json);
			try
			{
				createdWhen = DateTime.Parse (jsonObjects["createdWhen"].Value); 
			}
			catch (FormatException)
			{
				createdWhen = System.DateTime.Now;
			}
			// Items are appended, so parsing into a feed that is already in use adds to what it
			// holds.
			foreach (JSONClass jsonClass in jsonObjects["items"].AsArray)
			{
				INewsItem newsItem = null;
				if (jsonClass["type"].Value == "score")
				{
					newsItem = new ScoreNewsItem { playerName = jsonClass["player_name"].Value,team = jsonClass["team"].Value, score = jsonClass["score"].AsInt };
				}
				if (jsonClass["type"].Value == "text")
				{
					newsItem = new TextNewsItem { message = jsonClass["message"].Value };
				}
				if (newsItem!=null)
					Add (newsItem);
			}
		}
		public string toJSON()
		{
			throw new NotSupportedException ();
		}
	}
}
