/*
 * Sends location records to the location service through the shared WebServiceDispatcher.
 * PushLocationData turns a flat key/value dictionary into a LocationData, posts its JSON to
 * "/locations" and passes the same object as request state. ProcessResponses later returns the
 * states of this manager's responses that are LocationData.
 */
using System.Collections.Generic;
using WebServicesCommon;
using SimpleJSON;
using CoreWebServices;

namespace BelbeTia.LocationServer
{
    public class LocationServerManager
    {
        private readonly object _lock = new object();

        // Constructors
        public LocationServerManager(string serverURL, string URLPath,
            string userName, string password, string persistentDataPath)
        {
            // Initialize the communication with the server
            WebServiceDispatcher dispatcher = WebServiceDispatcher.Instance;
            dispatcher.Register(this, serverURL + URLPath, userName, password);
        }

        public static string[] LocationMandatoryKeys = 
        {
            "account_id",
            "app_id",
            "location.latitude",
            "location.longitude",
            "radius"
        };

        public class LocationData
        {
            private string accountId = "";
            private string appId = "";
            private string longitude = "";
            private string latitude = "";
            private string radius = "";
            private Dictionary<string, string> properties = new Dictionary<string, string>();

            /// <summary>
            /// Plain names win over the dotted "location." forms for latitude and longitude; a
            /// missing key leaves its field "".
            /// </summary>
            public static LocationData Parse(Dictionary<string, string> keyValues)
            {
                LocationData location = new LocationData();

                if (keyValues.ContainsKey("account_id"))
                {
                    location.accountId = keyValues["account_id"];
                }

                if (keyValues.ContainsKey("app_id"))
                {
                    location.appId = keyValues["app_id"];
                }

                if (keyValues.ContainsKey("longitude"))
                {
                    location.longitude = keyValues["longitude"];
                }
                else if (keyValues.ContainsKey("location.longitude"))
                {
                    location.longitude = keyValues["location.longitude"];
                }

                if (keyValues.ContainsKey("latitude"))
                {
                    location.latitude = keyValues["latitude"];
                }
                else if (keyValues.ContainsKey("location.latitude"))
                {
                    location.latitude = keyValues["location.latitude"];
                }

                if (keyValues.ContainsKey("radius"))
                {
                    location.radius = keyValues["radius"];
                }

                // The caller's dictionary is kept by reference, not copied, so later changes to it
                // show up in ToJson; every entry, including the location fields, is also repeated
                // as a property.
                location.properties = keyValues;

                return location;
            }

            /// <summary>
            /// Example: {"account_id":"A","latitude":"1"} gives
            /// {"location":{"account_id":"A","app_id":"","longitude":"","latitude":"1","radius":""},"properties":[{"name":"account_id","value":"A"},{"name":"latitude","value":"1"}]}.
            /// </summary>
            public JSONClass ToJson()
            {
                JSONClass location = new JSONClass();
                location["account_id"] = accountId;
                location["app_id"] = appId;
                location["longitude"] = longitude;
                location["latitude"] = latitude;
                location["radius"] = radius;

                var properties = new JSONArray();
                foreach (KeyValuePair<string, string> kvp in this.properties)
                {
                    JSONClass property = new JSONClass();
                    property["name"] = kvp.Key;
                    property["value"] = kvp.Value;
                    properties.Add(property);
                }

                JSONClass obj = new JSONClass();
                obj["location"] = location;
                obj["properties"] = properties;
                return obj;
            }

            public string ToJsonString()
            {
                return ToJson().ToString();
            }
        }
    
        // Public methods
        public List<LocationData> ProcessResponses()
        {
            List<LocationData> responses = new List<LocationData>();

            foreach (IResponse response in WebServiceDispatcher.Instance.GetResponses(this)) {
                // Selection is by state type alone; the response body is not read.
                LocationData data = response.State as LocationData;
                if (data != null)
                {
                    responses.Add(data);
                }
            }

            return responses;
        }

        public bool PushLocationData(Dictionary<string, string> keyValues)
        {
            // The result is always true and says nothing about the post.
            LocationData locationData = LocationData.Parse(keyValues);

            WebServiceDispatcher.Instance.Post(
                this,
                "/locations",
                null,
                locationData.ToJsonString(),
                RequestPriority.Low,
                locationData
            );

            return true;
        }
    }    
    
}
