/*
 * Location source: LocationManagerUnity calls UpdatedLocation, then polls IsLocationUpdated and
 * reads LastLocation.
 */
namespace CalteTro
{
    public interface ILocationServiceProvider
    {
        bool IsLocationUpdated { get; }
        
        string LastCoordinates { get; }

        string LastLocation { get; }
        
        void UpdatedLocation(string mode = "");

        string GetLocationFromLatLon(double latitude, double longitude);
    }
}
