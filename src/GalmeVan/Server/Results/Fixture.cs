/*
 * Holds one match between two teams, with ids, names, scores, start and end times and status text,
 * and converts it to and from flat JSON through SimpleJSON. The constructor fills every field with
 * an empty string, zero or DateTime.MinValue, so nothing is null before parseJSON runs. toJSON
 * writes every value, dates and scores included, as a string, and parseJSON turns that text back
 * into DateTime and Int64.
 */
using System;

//{"description":"You\u00e2\u20ac\u2122re having to skip a very fine breakfast","teamAId":"T1","startDate":"2013-02-18 15:49:00","teamBScore":"0","teamBName":"T2 q","teamAName":"T1 q","notification":"false","fixtureId":"F1","competitionId":"X1","teamBId":"T2","teamAScore":"0","status":"created","endDate":"2013-02-18 15:59:00"}

namespace GalmeVan.Server.Results
{
	public class Fixture : IResult {

		public string fixtureId {
			get;
			set;
		}
		public string competitionId {
			get;
			set;
		}
		public DateTime startDate {
			get;
			set;
		}
		public DateTime endDate {
			get;
			set;
		}
		public string description {
			get;
			set;
		}
		public string teamAId {
			get;
			set;
		}
		public string teamBId {
			get;
			set;
		}
		public string teamAName {
			get;
			set;
		}
		public string teamBName {
			get;
			set;
		}
		public Int64 teamAScore {
			get;
			set;
		}
		public Int64 teamBScore {
			get;
			set;
		}
		public string notification {
			get;
			set;
		}
		public string status {
			get;
			set;
		}
		public string deviceId {
			get;
			set;
		}

		public Fixture() {
			this.fixtureId = "";
			this.competitionId = "";
			this.startDate = DateTime.MinValue;
			this.endDate = DateTime.MinValue;
			this.description = "";
			this.teamAId = "";
			this.teamBId = "";
			this.teamAName = "";
			this.teamBName = "";
			this.teamAScore = 0;
			this.teamBScore = 0;
			this.notification = "";
			this.status = "";
			this.deviceId = "";
		}

		public string toJSON()
		{
			SimpleJSON.JSONClass argObject = new SimpleJSON.JSONClass ();
			argObject ["fixtureId"] = this.fixtureId;
			argObject ["competitionId"] = this.competitionId;
			// DateTime.ToString() uses the current culture's format, and DateTime.Parse in
			// parseJSON reads it under that same culture.
			argObject ["startDate"] = this.startDate.ToString ();
			argObject ["endDate"] = this.endDate.ToString ();
			argObject ["description"] = this.description;
			argObject ["teamAId"] = this.teamAId;
			argObject ["teamBId"] = this.teamBId;
			argObject ["teamAName"] = this.teamAName;
			argObject ["teamBName"] = this.teamBName;
			// Scores are written as strings, like the quoted numbers in the sample above, and
			// parseJSON reads them back with AsLong.
			argObject ["teamAScore"] = this.teamAScore.ToString();
			argObject ["teamBScore"] = this.teamBScore.ToString ();
			argObject ["notification"] = this.notification;
			argObject ["status"] = this.status;
			argObject ["deviceId"] = this.deviceId;
			return argObject.ToJSON (1);
		}
		
		public void parseJSON(string json)
		{
			SimpleJSON.JSONNode jsonObjects = SimpleJSON.JSON.Parse (json);
			this.fixtureId = jsonObjects ["fixtureId"].Value;
			this.competitionId = jsonObjects ["competitionId"].Value;
			// Date text that DateTime.Parse rejects, such as an empty value, throws
			// FormatException, and the time of parsing is stored instead, so the fixture always
			// ends up with some date.
			try 
			{
				this.startDate = DateTime.Parse(jsonObjects ["startDate"].Value)	;
			}catch (FormatException e)
			{
				this.startDate = DateTime.Now;
			}
			try 
			{
				this.endDate = DateTime.Parse(jsonObjects ["endDate"].Value)	;
			}catch (FormatException e) {
				this.endDate = DateTime.Now;
			}
			this.description = jsonObjects ["description"].Value;
			this.teamAId = jsonObjects ["teamAId"].Value;
			this.teamBId = jsonObjects ["teamBId"].Value;
			this.teamAName = jsonObjects ["teamAName"].Value;
			this.teamBName = jsonObjects ["teamBName"].Value;
			// AsLong turns quoted text such as "0" into an Int64.
			this.teamAScore = jsonObjects ["teamAScore"].AsLong;
			this.teamBScore = jsonObjects ["teamBScore"].AsLong;
			this.notification = jsonObjects ["notification"].Value;
			this.status = jsonObjects ["status"].Value;
			this.deviceId = jsonObjects ["deviceId"].Value;
		}
	}
}
