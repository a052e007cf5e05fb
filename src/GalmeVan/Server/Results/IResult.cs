/*
 * Contract for results that serialise themselves to JSON and fill themselves from it.
 */
namespace GalmeVan.Server.Results {
	public interface IResult{
		
		string toJSON();
		
		void parseJSON(string json);
	}

}
