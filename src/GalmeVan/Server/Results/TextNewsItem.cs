namespace GalmeVan.Server.Results
{
//{ "type":"text", "message":"Games are about to start, come and join us" }

	public class TextNewsItem : INewsItem
	{
		/// <summary>
		/// Free text shown in the news feed, for example a notice that games are starting.
		/// </summary>
		public string message{get; set;}
	
		public NewsItemType GetNewsItemType ()
		{
			return NewsItemType.text;
		}
	}
}
