/*
 * Describes a purchasable shop item with key, name, description and integer price, sent to and
 * from JSON under shop_item_id, name, description and price.
 */
using SimpleJSON;

namespace GalmeVan.Server.Results
{
	public class ShopItem : IResult
	{
		public string 	itemKey {get; set;}
		public string	name {get; set;}
		public string 	description {get; set;}
		public int 		price {get; set;}
		
		public ShopItem ()
		{
		}
	
		/// <summary>
		/// Leaves description unset, so it stays null until assigned or parsed.
		/// </summary>
		public ShopItem (string itemKey, string itemName, int price)
		{
			this.itemKey = itemKey;
			this.name = itemName;
			this.price = price;
		}	
		
		public string toJSON (){
			JSONClass jsonObjectTree = new JSONClass ();
			jsonObjectTree ["shop_item_id"] = itemKey;
			jsonObjectTree ["name"] = name;
			jsonObjectTree ["description"] = description;
			// Price is set through AsInt, and parseJSON reads it back the same way.
			jsonObjectTree ["price"].AsInt = price;
		
			return jsonObjectTree.ToJSON (1);
		}
		
		public void parseJSON (string json)
		{
			JSONNode jsonObjects = JSON.Parse (json);
			// When SimpleJSON returns null for the input, every field keeps its earlier value.
			if (jsonObjects == null) {
				return;
			}

			this.itemKey = jsonObjects ["shop_item_id"].Value;
			this.name = jsonObjects ["name"].Value;
			this.description = jsonObjects ["description"].Value;
			this.price = jsonObjects ["price"].AsInt;
		}
	}
}
