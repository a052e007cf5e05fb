/*
 * Records a shop item being bought or dismissed, keyed by the item's key, and round-trips it as
 * JSON under the keys shop_item_id and activity_type.
 */
using System;
using SimpleJSON;

namespace GalmeVan.Server.Results
{
	public class ShopActivity : IResult
	{
		public enum ShopActivityType {dismissed, purchased};
		
		public string 	itemKey {get; set;}
		public ShopActivityType 	activityType {get; set;}
		
		public ShopActivity ()
		{
		}
	
		public ShopActivity (string itemKey, ShopActivityType activityType)
		{
			this.itemKey = itemKey;
			this.activityType = activityType;
		}
		
		public string toJSON (){
			JSONClass jsonObjectTree = new JSONClass ();
			jsonObjectTree ["shop_item_id"] = itemKey;
			jsonObjectTree ["activity_type"] = activityType.ToString ();
			
			return jsonObjectTree.ToJSON (1);
		}
		
		public void parseJSON (string json)
		{
			JSONNode jsonObjects = JSON.Parse (json);
			// When SimpleJSON returns null for the input, the object keeps its earlier values.
			if (jsonObjects == null) {
				return;
			}

			this.itemKey = jsonObjects ["shop_item_id"].Value;
			
			try 
			{
				// toJSON writes the enum name, so "purchased" or "dismissed" parse back; any other
				// text, empty included, throws ArgumentException and falls back to dismissed after
				// logging.
				this.activityType = (ShopActivityType) Enum.Parse (typeof(ShopActivityType), jsonObjects ["activity_type"].Value);
			}
			catch (ArgumentException e) 
			{
				Console.WriteLine ("'{0}' is not a member of the shop activity enumeration.", jsonObjects ["activity_type"].Value);

				this.activityType = ShopActivityType.dismissed;
			}

		}
	}
}
