/*
 * Tags news items as score or text so callers can branch on kind.
 */
namespace GalmeVan.Server.Results
{
	public enum NewsItemType{score, text};
	
	public interface INewsItem{

		NewsItemType GetNewsItemType();
	}
}
