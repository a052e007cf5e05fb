/*
 * Reads the device position from Unity's Input.location and writes it as invariant-culture text.
 * The result is either "lat,lon" or the "location.latitude=…;location.longitude=…" pairs that
 * Utilities.MapToDictionary can split.
 */
using System.Globalization;
using UnityEngine;

namespace CalteTro
{
    /// <summary>
    /// The device's location through Input.location, in the keys of
    /// LocationServerManager.LocationMandatoryKeys.
    /// </summary>
    public class LocationServiceProvider : ILocationServiceProvider
    {
        /// <summary>
        /// Set by UpdatedLocation, so a location service started by other code does not count until
        /// this provider has asked for it.
        /// </summary>
        private bool requested = false;

        /// <summary>
        /// True once a reading follows UpdatedLocation.
        /// </summary>
        public bool IsLocationUpdated
        {
            get { return requested && Input.location.status == LocationServiceStatus.Running; }
        }

        public string LastCoordinates
        {
            get { return Format(Input.location.lastData.latitude) + "," + Format(Input.location.lastData.longitude); }
        }

        public string LastLocation
        {
            get { return Location(Format(Input.location.lastData.latitude), Format(Input.location.lastData.longitude)); }
        }

        public void UpdatedLocation(string mode = "")
        {
            requested = true;
            Input.location.Start();
        }

        public string GetLocationFromLatLon(double latitude, double longitude)
        {
            return Location(Format(latitude), Format(longitude));
        }

        private static string Location(string latitude, string longitude)
        {
            return "location.latitude=" + latitude + ";location.longitude=" + longitude;
        }

        private static string Format(System.IConvertible value)
        {
            // The invariant culture keeps '.' as the decimal mark, so 48.85 stays "48.85" even
            // where the device locale would write "48,85" and clash with the comma in
            // LastCoordinates.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
