/*
 * A league table for one competition, held as a list of team rows. Each row carries games played,
 * wins, losses and draws, points, and score totals. Rows are built in code from LeagueTableItem
 * objects.
 */
using System;
using System.Collections.Generic;


namespace GalmeVan.Server.Results
{
	public class LeagueTable : List<LeagueTable.LeagueTableItem>, IResult
	{
		public string competitionId { get; set; }

		public LeagueTable() {
		}

		public String toJSON ()
		{
			return "";
		}

		public void parseJSON (String json)
		{
		}

		public class LeagueTableItem
		{
			public string teamName { get; set; }
			public int plays { get; set; }
			public int wins { get; set; }
			public int losses { get; set; }
			public int draws { get; set; }
			public int points { get; set; }
			public long scoreFor { get; set; }
			public long scoreAgainst { get; set; }
			public long scoreDifference { get; set; }

			/// <summary>
			/// Points comes last in the argument list, after the three score totals and unlike the
			/// property order, so positional callers must pass (name, plays, wins, losses, draws,
			/// for, against, difference, points).
			/// </summary>
			public LeagueTableItem(string teamName, int plays, int wins, int losses, int draws, long scoreFor, long scoreAgainst, long scoreDifference, int points)
			{
				this.teamName = teamName;
				this.plays = plays;
				this.wins = wins;
				this.losses = losses;
				this.draws = draws;
				this.scoreFor = scoreFor;
				this.scoreAgainst = scoreAgainst;
				this.scoreDifference = scoreDifference;
				this.points = points;
			}
		}
	}
}
