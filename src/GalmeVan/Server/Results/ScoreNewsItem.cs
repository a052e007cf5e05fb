namespace GalmeVan.Server.Results
{
//{ "type":"score", "player_name":"bobby", "team":"Team X", "score":1 }

	public class ScoreNewsItem : INewsItem
	{
		/// <summary>
		/// Maps to player_name in the service's JSON, while the property uses camel case.
		/// </summary>
		public string playerName { get; set; }	//player who scored
		public string team { get; set; }	//player who scored's team
		public int score { get; set; }	//player's score
	
		public NewsItemType GetNewsItemType ()
		{
			return NewsItemType.score;
		}
	}
}
