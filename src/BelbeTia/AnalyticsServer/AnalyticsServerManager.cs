/*
 * Measures how long registered ads stay visible and posts each finished viewing period to
 * "/inventoryviews". A caller registers ads and then calls MeasureAdsExposure on each tick with
 * the elapsed time; each ad's own ExposureTime and PreviouslyVisible carry the state between
 * ticks. DeviceId and AccountId are set by the caller and copied into every post.
 */
using System;
using SimpleJSON;
using System.Collections.Generic;
using WebServicesCommon;
using CoreWebServices;


namespace BelbeTia.AnalyticsServer
{
	public class AnalyticsServerManager
    {
        private List<IMeasuredAd> measuredAds;
        private String appId;

        public String DeviceId { get; set; }

        public String AccountId { get; set; }

        public List<string> ViewabilityExtra { get; set; }

        public AnalyticsServerManager(string serverURL, string urlPath, string userName, string password, string appId) 
        {
            // Initialize the communication with the server
            WebServiceDispatcher dispatcher = WebServiceDispatcher.Instance;
            string analyticsURL = serverURL + urlPath;
            dispatcher.Register(this, analyticsURL, userName, password);
            this.appId = appId;
            this.measuredAds = new List<IMeasuredAd>();
        }

        private class AnalyticsData {
            public string returnValue { get; internal set; }
        }

        public void MeasureAdsExposure(float timeSinceLastMeasurement)
        {
            foreach (IMeasuredAd ad in this.measuredAds)
            {
                MeasureAdExposure(timeSinceLastMeasurement, ad);                
            }

            // Pending replies are drained after each tick; their contents are not used here.
            processResponses();
        }

        private void MeasureAdExposure(float timeSinceLastMeasurement, IMeasuredAd measuredAd)
        {
            // Per tick: the first visible tick only marks the ad and adds no time; later visible
            // ticks add time; a hidden tick after visibility, or a content change while visible,
            // adds this tick, sends and resets. Example with 0.5 s ticks: visible, visible,
            // visible, hidden gives 0 + 0.5 + 0.5 + 0.5 = 1.5, which is sent.
            if (measuredAd.IsVisible && !measuredAd.PreviouslyVisible)
            {
                measuredAd.PreviouslyVisible = true;
            }
            else if ((measuredAd.IsVisible && measuredAd.ContentUpdated) || (!measuredAd.IsVisible && measuredAd.PreviouslyVisible))
            {
                measuredAd.ExposureTime += timeSinceLastMeasurement;
                this.SendMeasurementToServer(measuredAd);
                measuredAd.ExposureTime = 0;
                measuredAd.PreviouslyVisible = false;
            }
            else if (measuredAd.IsVisible && measuredAd.PreviouslyVisible)
            {
                measuredAd.PreviouslyVisible = true;
                measuredAd.ExposureTime += timeSinceLastMeasurement;
            }

            // A content change is seen for one tick only.
            measuredAd.ContentUpdated = false;
        }

        private void SendMeasurementToServer(IMeasuredAd measuredAd)
        {
            // Periods of 1 or less are not posted, though the caller still resets the counters
            // afterwards.
            if (measuredAd.ExposureTime > 1)
            {
                JSONClass analyticsJson = new JSONClass();
                analyticsJson["appId"] = appId;
                analyticsJson["accountId"] = AccountId;
                analyticsJson["deviceId"] = DeviceId;
                // [-1] appends a new element to the empty array, so the [0] lookups that follow
                // address that same element.
                analyticsJson["inventoryViews"][-1]["inventoryId"] = measuredAd.InventoryId;
                analyticsJson["inventoryViews"][0]["assignmentId"] = measuredAd.AssignmentId;
                analyticsJson["inventoryViews"][0]["viewabilityComponents"]["N"].AsInt = 1;
                analyticsJson["inventoryViews"][0]["viewabilityComponents"]["Q"].AsFloat = 1.0f;
                analyticsJson["inventoryViews"][0]["viewabilityComponents"]["T"].AsFloat = measuredAd.ExposureTime;
                analyticsJson["inventoryViews"][0]["viewabilityComponents"]["extra"] = SimpleJSON.JSONNode.Parse("[]");
                if (ViewabilityExtra != null)
                {
                    foreach (string s in ViewabilityExtra)
                    {
                        analyticsJson["inventoryViews"][0]["viewabilityComponents"]["extra"][-1] = s;
                    }
                }

                WebServiceDispatcher.Instance.Post(
                    this,
                    "/inventoryviews",
                    null,
                    analyticsJson.ToJSON(1),
                    RequestPriority.Low,
                    null
                );
            }
        }

        private List<string> processResponses()
        {
            List<string> responses = new List<string>();

            foreach (IResponse httpResponse in WebServiceDispatcher.Instance.GetResponses(this))
            {
                if (!string.IsNullOrEmpty(httpResponse.StringResult))
                {
                    responses.Add(httpResponse.StringResult);
                }                
            }

            return responses;
        }

        public void RegisterMeasuredAd(IMeasuredAd adObject)
        {
            // Counters start at zero so a reused ad object does not carry old time over.
            adObject.ExposureTime = 0;
            adObject.PreviouslyVisible = false;
            this.measuredAds.Add(adObject);
        }

        public void UnRegisterMeasuredAd(IMeasuredAd adObject)
        {
            // An ad removed while visible sends its open period first, still subject to the over-1
            // rule.
            if (adObject.PreviouslyVisible && adObject.AssignmentId != null)
            {
                SendMeasurementToServer(adObject);
            }

            this.measuredAds.Remove(adObject);
        }
    }
}
