/*
 * Exercises the data layer directly: MiddleTier account, game-type, game-record and player-stat
 * calls, the error-file writers and SI_Registry. DBQuery is used alongside them to change rows
 * that the MiddleTier calls don't reach. Each test makes its own uniquely named users so that rows
 * left by earlier runs do not collide. The assembly attribute runs test classes one at a time
 * because they share databases, ports and server statics. NewUser and Deactivate also set up
 * players for the game and lobby test classes.
 */
using System;
using System.IO;
using SI_DBQuery;
using SI_MiddleTier;
using LobbyServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DatabaseTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own MiddleTier on
	/// telvalix, and Dispose closes it.
	/// </summary>
	private MiddleTier _db = new MiddleTier("telvalix");

	public void Dispose()
	{
		_db.Dispose();
	}

	public static string NewUser(MiddleTier db)
	{
		// A GUID in N format is 32 hex digits; the first 12 after a "t" give a 13-character name
		// that is fresh on every call.
		string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
		db.CreateUser(name, "pw");
		return name;
	}

	public static void Deactivate(string database, int userID)
	{
		DBQuery dbquery = new DBQuery(database);
		// Clears User_IsActive straight in the User table of the named database, so the 003 lobby
		// tests can use it on telvalix2 too.
		dbquery.UpdateRow("User", "UserID", userID.ToString(), new string[] {"User_IsActive"}, new string[] {"0"});
		dbquery.Dispose();
	}

	[Fact]
	public void Accounts()
	{
		string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
		// A quote and a backslash in the password check that both survive the round trip through
		// CreateUser and AuthenticateUser.
		int id = _db.CreateUser(name, "pw'\\");
		Assert.True(id > 0);
		Assert.Equal(-1, _db.CreateUser(name, "other"));
		Assert.Equal(id, _db.FindUser(name, true));
		Assert.Equal(-1, _db.FindUser(name + "x"));

		string[] userInfo, contactInfo, licenseInfo;
		int userID;
		// With false the check returns AuthenticatedOnly and leaves the third userInfo field null;
		// with true it returns LoginSuccess and fills that field.
		Assert.Equal(LobbyMessageType.AuthenticatedOnly, _db.AuthenticateUser(name, "pw'\\", false, out userID));
		_db.GetPlayerInfo(id, out userInfo, out contactInfo, out licenseInfo);
		Assert.Equal(new string[] {name, "1", null}, userInfo);
		Assert.Null(contactInfo);
		Assert.Equal(LobbyMessageType.LoginSuccess, _db.AuthenticateUser(name, "pw'\\", true, out userID));
		Assert.Equal(id, userID);
		_db.GetPlayerInfo(id, out userInfo, out contactInfo, out licenseInfo);
		Assert.NotNull(userInfo[2]);
		Assert.Equal(LobbyMessageType.InvalidPassword, _db.AuthenticateUser(name, "pw", true, out userID));
		Assert.Equal(0, userID);

		Assert.Equal(name, _db.GetUsername(id));
		Deactivate("telvalix", id);
		// After deactivation, authentication gives UserNotValidated and GetUsername gives an empty
		// string; FindUser with true skips the inactive row, while the one-argument form still
		// finds it.
		Assert.Equal(LobbyMessageType.UserNotValidated, _db.AuthenticateUser(name, "pw'\\", true, out userID));
		Assert.Equal("", _db.GetUsername(id));
		Assert.Equal(-1, _db.FindUser(name, true));
		Assert.Equal(id, _db.FindUser(name));
	}

	[Fact]
	public void GameTypes()
	{
		int[] typeIDs;
		string[] typeNames;
		Assert.Equal(1, _db.GetGameTypeIDs(out typeIDs, out typeNames));
		Assert.Equal("Land of Legends", typeNames[0]);
		Assert.True(_db.IsValidGameVersion("Land of Legends", "1.0"));
		Assert.False(_db.IsValidGameVersion("Land of Legends", "0.9"));
		// The game name match is case-sensitive.
		Assert.False(_db.IsValidGameVersion("land of legends", "1.0"));
	}

	[Fact]
	public void GameRecords()
	{
		int a = _db.FindUser(NewUser(_db));
		int b = _db.FindUser(NewUser(_db));
		Assert.Empty(_db.GetPlayersActiveGames(a));
		int cancelled = _db.CreateNewGame(a, b, 1, false);
		Assert.Equal("reserved", _db.GetGameStatus(cancelled));
		Assert.Equal(1, _db.CancelNewGame(cancelled));
		Assert.Equal("cancelled", _db.GetGameStatus(cancelled));

		int game = _db.CreateNewGame(a, b, 1, true);
		Assert.Equal(1, _db.StartNewGame(game, true, "setup"));
		_db.AppendTurnToGame(game, "it's 1;");
		_db.AppendTurnToGame(game, "2;");
		Assert.Equal(new int[] {game}, _db.GetPlayersActiveGames(b));
		Assert.Contains(_db.GetActiveGames(), g => g.ID == game && g.ChallengerUserID == a && g.ChallengedUserID == b);
		Assert.Contains(_db.GetActiveGames(1), g => g.ID == game);
		// Backdating the start by three days makes the game pass an age bound of 5 but not one of
		// 2 below.
		new DBQuery("telvalix").UpdateRow("Game", "GameID", game.ToString(), new string[] {"Game_StartTime"}, new string[] {DBQuery.LITERAL("NOW() - INTERVAL 3 DAY")});
		Assert.Contains(_db.GetActiveGames(5), g => g.ID == game);
		Assert.DoesNotContain(_db.GetActiveGames(2), g => g.ID == game);
		MiddleTier.GameList info = _db.GetGameInfo(game);
		Assert.Equal("started", info.Status);
		// An unknown ID yields a GameList whose ID is 0 rather than an exception.
		Assert.Equal(0, _db.GetGameInfo(-5).ID);

		// Starting at -1 shows that the ref arguments are written; a fresh user then has 0 of
		// each.
		int wins = -1, losses = -1;
		_db.GetPlayerWinsAndLosses(a, ref wins, ref losses);
		Assert.Equal(0, wins + losses);
		Assert.Equal(1, _db.EndGame(game, _db.GetUsername(a), "conquest"));
		// This EndGame by user ID comes after the game is over; the tallies below stay at one win
		// for a and one loss for b.
		_db.EndGame(game, b, "resign");
		Assert.Equal("over", _db.GetGameStatus(game));
		_db.GetPlayerWinsAndLosses(a, ref wins, ref losses);
		Assert.Equal(new int[] {1, 0}, new int[] {wins, losses});
		_db.GetPlayerWinsAndLosses(b, ref wins, ref losses);
		Assert.Equal(new int[] {0, 1}, new int[] {wins, losses});
		object[] row = new DBQuery("telvalix").RowsQuery("SELECT Game_ActionList, Game_VictoryCondition FROM Game WHERE GameID = " + game);
		// Turns are appended in order with nothing added between them.
		Assert.Equal(new string[] {"it's 1;2;", "conquest"}, (string[])row[0]);
		Assert.Empty(_db.GetPlayersActiveGames(a));
	}

	[Fact]
	public void PlayerStats()
	{
		int id = _db.FindUser(NewUser(_db));
		Assert.Null(_db.GetPlayerStats(id));
		_db.AddPlayerStat(id, "XP", "100");
		_db.AddPlayerStat(id, "rating", "1500");
		_db.AddPlayerStat(id, "XP", "250");
		// After XP, rating and a second XP, there are three entries and the first starts with
		// XP,250.
		string[] stats = _db.GetPlayerStats(id);
		Assert.Equal(3, stats.Length);
		Assert.StartsWith("XP,250,", stats[0]);
		Assert.Equal("250", MiddleTier.GetPlayerStatEntry(stats, "xp"));
		// The lookup gives 250 for "xp" and an empty string for "XP".
		Assert.Equal("", MiddleTier.GetPlayerStatEntry(stats, "XP"));
		Assert.Equal("1500", MiddleTier.GetPlayerStatEntry(stats, "rating"));
	}

	[Fact]
	public void ErrorLog()
	{
		string path = @"c:\inetpub\telvalix\thservers\ErrorLog.txt";
		MiddleTier.RecordMessageToErrorFile("first report");
		MiddleTier.RecordExceptionToErrorFile("Test Server", new InvalidOperationException("second report"), "more");
		string log = File.ReadAllText(path);
		// IndexOf for the first message and LastIndexOf for the second keep the order check true
		// even when earlier runs left entries in the file.
		Assert.True(log.IndexOf("first report") < log.LastIndexOf("Error Message:  second report"));
		Assert.Contains("Extra Info:  more", log);
		Assert.Contains("Server Name:  Test Server", log);
	}

	[Fact]
	public void Registry()
	{
		// The same steps run under both registry roots that the flag selects.
		foreach (bool isCurrentUser in new bool[] {false, true})
		{
			SI_Registry registry = new SI_Registry(@"Software\TortaTiaTest", isCurrentUser);
			registry.SetRegistryValue("Top", "1");
			// Backslashes name nested subkeys, and the last part is the value name.
			registry.SetRegistryValue(@"A\B\Name", "2");
			Assert.Equal("1", registry.GetRegistryValue("Top"));
			Assert.Equal("2", registry.GetRegistryValue(@"A\B\Name"));
			Assert.Equal("", registry.GetRegistryValue(@"A\B\Missing"));
			// Deleting A fails while it still holds subkey B and succeeds once B is gone; deleting
			// a value already removed returns false.
			Assert.False(registry.DeleteRegistryKey("A"));
			Assert.True(registry.DeleteRegistryValue(@"A\B\Name"));
			Assert.Equal("", registry.GetRegistryValue(@"A\B\Name"));
			Assert.True(registry.DeleteRegistryKey(@"A\B"));
			Assert.False(registry.DeleteRegistryValue(@"A\B\Name"));
			Assert.True(registry.DeleteRegistryKey("A"));
		}
	}
}
