/*
 * Turns single-table DBQuery calls into account, game-type, game-record and player-stat
 * operations, and offers static helpers that append exception reports to a fixed log file without
 * any open connection. An instance owns one DBQuery, built from the database name in the
 * constructor and released by Dispose, and every instance method uses it directly or through
 * another method. A Game row moves through plain-string statuses: CreateNewGame inserts it as
 * reserved, StartNewGame sets started, AppendTurnToGame extends its action list, and EndGame or
 * CancelNewGame set over or cancelled. GetActiveGames and the methods built on it see only rows
 * whose status is started.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using SI_DBQuery;

namespace SI_MiddleTier
{
	// The _dbquery interacts with the database at the row-entry level,
	// The MiddleTier handles individual queries for groups of rows.

	public class MiddleTier
	{
		////---------------------
		//// These methods are static methods offered for use anywhere, 
		//// even when a db connection is not open.
		////---------------------

		public static void RecordMessageToErrorFile(string __errorText)
		{
			// Each call opens the file in append mode, writes a timestamp header, the text and a
			// dashed separator, then closes it; any failure opening or writing, such as a missing
			// folder or denied access, is swallowed so logging never throws into the caller.
			try
			{
				System.IO.StreamWriter objStreamWriter = System.IO.File.AppendText(@"c:\inetpub\telvalix\thservers\ErrorLog.txt");

				objStreamWriter.Write("Date/Time:  " + DateTime.Now.ToString() + System.Environment.NewLine + System.Environment.NewLine);
				objStreamWriter.Write(__errorText);
				objStreamWriter.Write(Environment.NewLine + Environment.NewLine + "---------------------------------------------------------------------" + Environment.NewLine + Environment.NewLine);

				objStreamWriter.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Passes an empty extra message, which the three-argument overload treats as absent and so
		/// writes no Extra Info section.
		/// </summary>
		public static void RecordExceptionToErrorFile(string serverName, Exception e)
		{
			RecordExceptionToErrorFile(serverName, e, "");
		}

		////---------------------
		//// Methods for instantiation and connection management
		////---------------------

		private DBQuery _dbquery = null;

		/// <summary>
		/// Creates the single DBQuery for the named database that this instance uses until Dispose
		/// is called.
		/// </summary>
		public MiddleTier(string databaseName)
		{
			this._dbquery = new DBQuery(databaseName);
		}

		/// <summary>
		/// The class does not declare IDisposable, so a using block cannot call this; callers must
		/// call Dispose themselves when done with the instance.
		/// </summary>
		public void Dispose()
		{				
			if(this._dbquery!=null)
				this._dbquery.Dispose();
		}


		////---------------------
		//// Methods for Connection Protocol
		////---------------------

		public LobbyServer.LobbyMessageType AuthenticateUser(string username, string password, bool doLogin, out int userID)
		{
			// The int overload decides the case and this only labels it: -1 gives InvalidUser, 0
			// triggers a second lookup without the active flag, and a positive ID gives
			// LoginSuccess or AuthenticatedOnly depending on doLogin. For example, correct
			// credentials on an inactive account return 0 first, the second query finds the row,
			// and UserNotValidated comes back.
			userID = AuthenticateUser(username, password, doLogin);
			if(userID==-1)
				return LobbyServer.LobbyMessageType.InvalidUser;
			else if(userID==0)
			{
				// this is a fail with User_IsActive==1, so is the user validated yet?
				int count = this._dbquery.AuthQuery("User", new string[] {"User_Username", "User_Password"}, new string[] {username, password}, "UserID");
				if(count>0) // if there is a matching user that is not active yet
					return LobbyServer.LobbyMessageType.UserNotValidated;
				else
					return LobbyServer.LobbyMessageType.InvalidPassword;
			}
			else if(doLogin)
				return LobbyServer.LobbyMessageType.LoginSuccess;
			else
				return LobbyServer.LobbyMessageType.AuthenticatedOnly;
		}

		/// <summary>
		/// The active flag is part of the match, so a correct password on an inactive account
		/// yields 0, not a user ID.
		/// </summary>
		public int AuthenticateUser(string username, string password, bool doLogin)
		{
			// return: userID = pass, 0 = fail, -1 = something breaks;
			int res = this._dbquery.AuthQuery("User", new string[] {"User_Username", "User_Password", "User_IsActive"}, new string[] {username, password, "1"}, "UserID");
			// Login is recorded only for a real ID and only when asked; LoginUser is given null,
			// so the last IP address is written as SQL NULL.
			if(doLogin && res >= 1)
				LoginUser(res, null);
			return res;
		}

		public int FindUser(string username)
		{
			return FindUser(username, false);
		}

		public int FindUser(string username, bool isActiveOnly)
		{
			// Stays -1 when the lookup throws or returns text that int.Parse rejects, such as
			// null, since both branches swallow the exception.
			int res = -1;

			if (isActiveOnly)
			{
				try
				{
					res = int.Parse(this._dbquery.GetCell("User", new string[] {"User_Username", "User_IsActive"}, new string[] {username, "1"}, "UserID"));}
				catch
				{
				}
			}
			else
			{
				try
				{
					res = int.Parse(this._dbquery.GetCell("User", "User_Username", username, "UserID"));}
				catch
				{
				}
			}

			return res;
		}

		public int CreateUser(string username, string password)
		{
			// return:  userID (success) or -1 (failure)
			int res = -1;

			// FindUser is called without the active filter, so any existing row with this name,
			// active or not, blocks the insert and -1 is returned.
			if(FindUser(username)>=0) // if the username already exists
				return res;

			res = this._dbquery.InsertRow("User", 
				new string[] {"1", DBQuery.NULL(), username, DBQuery.PASSWORD(password), "1", DBQuery.NOW(), DBQuery.NULL()} // leave IPAddress blank
				);

			return res;
		}

		////---------------------
		//// Functions and Methods for Users
		////---------------------

		private int LoginUser(int userID, string ipAddress)
		{
			// retun:  number of records modified (there should only be 1 with the given UserID)
			if(ipAddress==null)
				ipAddress = DBQuery.NULL();
			// Both columns are overwritten on each login, so passing null, turned into
			// DBQuery.NULL above, replaces any previously stored address rather than keeping it.
			int res = _dbquery.UpdateRow("User", 
				"UserID", userID.ToString(), 
				new string[] {"User_LastLoginTime", "User_LastIPAddress"}, 
				new string[] {DBQuery.NOW(), ipAddress} 
				);

			return res;
		}



		////---------------------
		//// Functions and Methods for GameTypes
		////---------------------

		public bool IsValidGameVersion(string gameName, string version)
		{
			// The filter hands GameTypeID a literal of its own column name, so the condition
			// compares the column with itself and every game type row is read; matching then
			// happens in memory.
			object[] lst = this._dbquery.GetRows("GameType", "GameTypeID", DBQuery.LITERAL("GameTypeID"), new string[] {"GameType_Name", "GameType_Version"});
			if (lst!=null)
			{
				// String == is an ordinal, case-sensitive comparison, so "1.0" and "1.00" or
				// differently cased names do not match; a null result accepts no version.
				foreach(string[] row in lst)
					if(row[0]==gameName && row[1]==version)		// if we have a matching game name and version number
						return true;								// return true immediately
			}
			return false;											// otherwise return false
		}

		public int GetGameTypeIDs(out int[] typeIDs, out string[] typeNames)
		{
			object[] lst = this._dbquery.GetRows("GameType", "GameTypeID", 
				DBQuery.LITERAL("GameTypeID"), 
				new string[] {"GameTypeID", "GameType_Name"});

			// With no game types both out arrays are null rather than empty, so callers must check
			// the count or for null before indexing.
			if (lst==null)
			{
				typeIDs = null;
				typeNames = null;
				return 0;
			}
			
			int count = lst.Length;
			typeIDs = new int[count];
			typeNames = new string[count];

			int i = 0;

			// typeIDs[i] and typeNames[i] come from the same row, keeping the two arrays aligned;
			// a non-numeric ID makes int.Parse throw out of this method.
			foreach(string[] row in lst)
			{
				typeIDs[i] = int.Parse(row[0]);
				typeNames[i] = row[1];
				i++;
			}

			return count;
		}

		////---------------------
		//// Functions and Methods for Games
		////---------------------

		public int CreateNewGame(int challengerID, int challengedID, int gameTypeID, bool isRated)
		{
			// The row starts with status reserved, both player IDs, the game type and two
			// DBQuery.BOOL flags, the first being isRated; the nulls leave the other columns unset
			// until StartNewGame and EndGame fill them. The InsertRow result is returned
			// unchanged.
			int res = this._dbquery.InsertRow("Game", 
				new string[] {"1", null, challengerID.ToString(), challengedID.ToString(), null, gameTypeID.ToString(), DBQuery.BOOL(isRated), DBQuery.BOOL(true), "reserved", null, null, null, null, null} // plenty more fields exist but will be NULLed by default
				);
			return res;
		}

		public int CancelNewGame(int gameID)
		{
			// Only the status changes to cancelled; the row is kept, not deleted, and no start or
			// stop time is written.
			int res = this._dbquery.UpdateRow("Game", "GameID", gameID.ToString(),
				new string[] {"Game_Status"}, 
				new string[] {"cancelled"});
			return res;
		}

		/// <summary>
		/// Moves the row from reserved to started and records who is player one, the start time and
		/// the setup text; from then on GetActiveGames and GetPlayersActiveGames include it.
		/// </summary>
		public int StartNewGame(int gameID, bool isChallengerPlayer1, string gameSetupString)
		{
			// set to 'started' : update Game_startTime, Game_Setup blob
			int res = this._dbquery.UpdateRow("Game", "GameID", gameID.ToString(), 
				new string[] {"Game_Status", "Game_ChallengerIsP1", "Game_StartTime", "Game_SetupInfo"}, 
				new string[] {"started", DBQuery.BOOL(isChallengerPlayer1), DBQuery.NOW(), gameSetupString});
			return res;
		}

		public int AppendTurnToGame(int gameID, string turnInfo)
		{
			// The new value is built by DBQuery.APPEND from the Game_ActionList column itself, so
			// each call adds turnInfo to what is stored instead of replacing the list.
			int res = this._dbquery.UpdateRow("Game", "GameID", gameID.ToString(), 
				new string[] {"Game_ActionList"}, 
				new string[] {DBQuery.APPEND("Game_ActionList", turnInfo)});
			return res;
		}

		public int EndGame(int gameID, string winningUsername)
		{
			return EndGame(gameID, winningUsername, null);
		}
		public int EndGame(int gameID, int winningPlayerID)
		{
			return EndGame(gameID, winningPlayerID, null);
		}

		public int EndGame(int gameID, string winningUsername, string victoryCondition)
		{
			// The winner is looked up without the active filter; an unknown name gives -1, which
			// is written as the winner ID if none is set yet.
			return EndGame(gameID, FindUser(winningUsername), victoryCondition);
		}

		/// <summary>
		/// IFNULL keeps an existing value, so the first EndGame call fixes the winner and victory
		/// condition while later calls only refresh the stop time and status. For example, if game
		/// 12 already has winner 5, EndGame(12, 7) leaves 5 but still sets status over. The victory
		/// condition goes through DBQuery.ValidateInput because it is spliced into the SQL
		/// expression.
		/// </summary>
		public int EndGame(int gameID, int winningPlayerID, string victoryCondition)
		{
			// set to 'over' : update Game_Winner_UserID, Game_StopTime 
			int res = this._dbquery.UpdateRow("Game", "GameID", gameID.ToString(), 
				new string[] {"Game_Winner_UserID", "Game_StopTime", "Game_Status", "Game_VictoryCondition"}, 
				new string[] {DBQuery.LITERAL("IFNULL(Game_Winner_UserID," + winningPlayerID.ToString() + ")"), DBQuery.NOW(), "over", DBQuery.LITERAL("IFNULL(Game_VictoryCondition," + DBQuery.ValidateInput(victoryCondition) + ")")});
			return res;
		}

		public string GetGameStatus(int gameID)
		{
			string res =  this._dbquery.GetCell("Game", "GameID", gameID.ToString(), "Game_Status");
			return res;
		}

		/// <summary>
		/// Holds one Game row with IDs parsed to int and the status and start time kept as the text
		/// the database returned.
		/// </summary>
		public struct GameList
		{
			public int ID;
			public string Status;
			public string StartTime;
			public int GameTypeID;
			public int ChallengerUserID;
			public int ChallengedUserID;
		}

		////---------------------
		//// Functions and Methods for GameStats
		////---------------------

		public static string GetPlayerStatEntry(string[] entries, string statType)
		{
			// Each entry is expected as key,value,entrytime; splitting into at most three parts
			// keeps any further commas inside the last field, and the first matching key wins.
			// Example: entries {"Rank,12,t"} with statType "rank" returns "12".
			foreach (string entry in entries)
			{
				string[] kvp = entry.Split(new char[] {','}, 3);
				// Only the stored key is lowercased, so statType must already be lowercase; "Rank"
				// would never match. An entry without a comma throws only if its key matches, when
				// kvp[1] is read.
				if(kvp[0].ToLower()==statType)
					return kvp[1];
			}

			// An empty string means no entry matched; entries itself must not be null, which
			// GetPlayerStats can return.
			return "";
		}

		/// <summary>
		/// Each returned string joins type, value and entry time with commas, the format
		/// GetPlayerStatEntry parses, and the list is ordered by entry time.
		/// </summary>
		public string[] GetPlayerStats(int playerID)
		{
			// return: list of player stats (null if no stats or invalid playerID) (list is escaped strings each of 3 entries: key, value, entrytime)

			string[] res = _dbquery.GetList("GameStat", "GameStat_UserID", playerID.ToString(), DBQuery.APPENDCOLS(new string[] {"GameStat_Type", "GameStat_Value", "GameStat_EntryTime"}, ","), "GameStat_EntryTime", true);
			return res;
		}

		public void GetPlayerWinsAndLosses(int playerID, ref int wins, ref int losses)
		{
			// IFNULL turns an unset winner into 0, so games still reserved, started or cancelled
			// count as neither a win nor a loss.
			object[] res = _dbquery.RowsQuery("SELECT Game_Challenger_UserID, Game_Challenged_UserID, IFNULL(Game_Winner_UserID,0) FROM Game WHERE Game_Challenger_UserID = " + playerID.ToString() + " OR Game_Challenged_UserID = " + playerID.ToString());
			wins = 0;
			losses = 0;
			if(res!=null)
			{
				int winnerID;
				// Example for player 5: winners 5, 9 and 0 across three rows give wins 1 and
				// losses 1. A winner of -1, as EndGame can write for an unknown name, also counts
				// as neither.
				foreach (string[] row in res)
				{
					winnerID = Convert.ToInt32(row[2]);
					if(winnerID == playerID)
						wins++;
					else if(winnerID > 0)
						losses++;
				}
			}
		}

		public void AddPlayerStat(int playerID, string statType, string statValue)
		{
			// does not return, ignores failures, etc.
			_dbquery.InsertRow("GameStat", new string[] {"1", "NULL", playerID.ToString(), statType, statValue, DBQuery.NOW()});
		}

		////---------------------
		//// Functions and Methods for Specific Users and Games
		////---------------------

		public string GetUsername(int playerID)
		{
			// get the name of the player

			string[] lst = this._dbquery.GetRow("User", "UserID", playerID.ToString(), 
				new string[] {"User_Username", "User_IsActive"});

			// Inactive and missing users both yield an empty string, so callers cannot tell the
			// two apart from the result.
			if(lst!=null && lst[1]=="1")
				return lst[0];
			else
				return "";
		}

		/// <summary>
		/// Three separate lookups; each out array follows the column order requested and may be
		/// null on its own, for example for a user with no Contact or GameLicense row.
		/// </summary>
		public void GetPlayerInfo(int playerID, out string[] userInfo, out string[] contactInfo, out string[] licenseInfo)
		{
			userInfo = this._dbquery.GetRow("User", "UserID", playerID.ToString(), 
				new string[] {"User_Username", "User_IsActive", "User_LastLoginTime"});

			contactInfo = this._dbquery.GetRow("Contact", "Contact_UserID", playerID.ToString(), 
				new string[] {"Contact_FirstName", "Contact_LastName", "Contact_Email", "Contact_Country"});

			licenseInfo = this._dbquery.GetRow("GameLicense", "GameLicense_UserID", playerID.ToString(), 
				new string[] {"GameLicense_GameTypeID", "GameLicense_StartDate"});
		}

		public MiddleTier.GameList GetGameInfo(int gameID)
		{
			string[] info = this._dbquery.GetRow("Game", "GameID", gameID.ToString(), 
				new string[] {"GameID", "Game_Status", "Game_StartTime", "Game_GameTypeID", "Game_Challenger_UserID", "Game_Challenged_UserID"});

			MiddleTier.GameList g = new MiddleTier.GameList();
			// When no row is found the default struct is returned, with every int 0 and both
			// strings null, instead of an error.
			if(info!=null)
			{
				g.ID = int.Parse(info[0]);
				g.Status = info[1];
				g.StartTime = info[2];
				g.GameTypeID = int.Parse(info[3]);
				g.ChallengerUserID = int.Parse(info[4]);
				g.ChallengedUserID = int.Parse(info[5]);
			}
			return g;
		}

		public MiddleTier.GameList[] GetActiveGames()
		{
			// get all the games where ('Game_Status' = 'started')

			object[] lst = this._dbquery.GetRows("Game", "Game_Status", "started", 
				new string[] {"GameID", "Game_Status", "Game_StartTime", "Game_GameTypeID", "Game_Challenger_UserID", "Game_Challenged_UserID"});
			// Never returns null: with no started games the result is an empty array, so callers
			// can loop without a check.
			if (lst==null)
				return new MiddleTier.GameList[0];

			MiddleTier.GameList[] activeGames = new MiddleTier.GameList[lst.Length];
			int count = 0;
			foreach (string[] row in lst)
			{
				MiddleTier.GameList g;
				g.ID = int.Parse(row[0]);
				g.Status = row[1];
				g.StartTime = row[2];
				g.GameTypeID = int.Parse(row[3]);
				g.ChallengerUserID = int.Parse(row[4]);
				g.ChallengedUserID = int.Parse(row[5]);
				activeGames[count] = g;
				count++;
			}

			return activeGames;
		}

		public int[] GetPlayersActiveGames(int playerID)
		{
			// get all the games where either challenger or challenged is player, and ('Game_Status' = 'started')
			MiddleTier.GameList[] gameList = GetActiveGames();
			// Matching IDs are boxed into an ArrayList and copied into an int[] of exact size; a
			// player with no started game gets an empty array.
			ArrayList games = new ArrayList();

			foreach (MiddleTier.GameList game in gameList)
			{
				if(game.ChallengedUserID == playerID || game.ChallengerUserID == playerID)
					games.Add(game.ID);
			}

			int[] res = new int[games.Count];
			for(int j=0; j<games.Count; j++)
				res[j] = (int)games[j];

			return res;
		}

		public MiddleTier.GameList[] GetActiveGames(int daysOld)
		{
			MiddleTier.GameList[] gameList = GetActiveGames();
			ArrayList games = new ArrayList();

			DateTime cutoff = DateTime.Now;
			DateTime start;
			foreach (MiddleTier.GameList game in gameList)
			{
				// DateTime.Parse reads the stored text with the current culture and throws on null
				// or unparsable text, which aborts the whole call.
				start = DateTime.Parse(game.StartTime);
				// Keeps games whose start plus daysOld days is now or later, i.e. those started
				// within the last daysOld days. With daysOld 3, a game started 2 days ago is kept
				// and one started 4 days ago is dropped.
				if(start.Add(TimeSpan.FromDays(daysOld)).CompareTo(cutoff)>=0)
					games.Add(game);
			}

			MiddleTier.GameList[] res = new MiddleTier.GameList[games.Count];
			for(int j=0; j<games.Count; j++)
				res[j] = (MiddleTier.GameList)games[j];

			return res;
		}

		public static void RecordExceptionToErrorFile(string serverName, Exception e, string extraMessage)
		{
			// Builds the report as labeled sections, server name, message, throwing method, source
			// and stack trace, then hands it to RecordMessageToErrorFile, which adds the timestamp
			// and swallows write errors.
			string errorText = "";
			errorText += "Server Name:  " + serverName + System.Environment.NewLine + System.Environment.NewLine;
			errorText += "Error Message:  " + e.Message + System.Environment.NewLine + System.Environment.NewLine;
			errorText += "Method:  " + e.TargetSite + System.Environment.NewLine;
			errorText += "Component:  " + e.Source + System.Environment.NewLine + System.Environment.NewLine;
			// Only an exact empty string skips the section; a null extraMessage still writes an
			// Extra Info heading with nothing after it.
			if(extraMessage != "")
				errorText += "Extra Info:  " + extraMessage + System.Environment.NewLine + System.Environment.NewLine;
			errorText += "Stack Trace:  " + System.Environment.NewLine + e.StackTrace;
			MiddleTier.RecordMessageToErrorFile(errorText);
		}
	}
}
