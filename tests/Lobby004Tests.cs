/*
 * Runs the lobby scenarios against the current Base_LobbyServer on the telvalix database and
 * inherits ChallengeDenied from LobbyTestBase. Logins here carry game name, version, a flag and a
 * preferences string, and challenges carry an extra uint that is echoed to the target. Beyond
 * logins, messages and challenges, the tests check acceptance, preference updates, disconnects,
 * kicking and shutdown. The CountingLobby subclass counts chat lines to show that a lobby with no
 * reachable game server keeps a single connect loop.
 */
using System;
using Microsoft.DirectX.DirectPlay;
using SI_MiddleTier;
using LobbyServer;
using Xunit;

public class Lobby004Tests : LobbyTestBase
{
	/// <summary>
	/// Created before each test body runs; GameServerDown_OneConnectLoop swaps it out, so Dispose
	/// shuts down whichever lobby the field holds last.
	/// </summary>
	private Base_LobbyServer _lobby = new Base_LobbyServer(true);

	public Lobby004Tests() : base("telvalix")
	{
	}

	protected override void ShutDownLobby()
	{
		_lobby.ShutDown();
	}

	[Fact]
	public void Login_Success()
	{
		string name = DatabaseTests.NewUser(_db);
		// Set before login so the 2500 xp appears in LoginSuccess and in the logon record.
		_db.AddPlayerStat(_db.FindUser(name), "xp", "2500");
		TestClient other = Login(out string otherName);
		TestClient client = Connect();
		client.Send(LobbyMessageType.Login, name, "pw", "Land of Legends", "1.0", false, "prefs");

		NetworkPacket packet = client.Expect(LobbyMessageType.LoginSuccess);
		Assert.Equal(_db.FindUser(name), packet.Read(typeof(int)));
		// LoginSuccess carries the user ID and then the xp value.
		Assert.Equal(2500, packet.Read(typeof(int)));
		packet = client.Expect(LobbyMessageType.CurrentUserList);
		string users = ReadUsers(packet);
		// The list holds both the earlier player and the new one, each with its preferences.
		Assert.Contains(otherName + "=prefs;", users);
		Assert.Contains(name + "=prefs;", users);
		other.Expect(LobbyMessageType.UserLogon);
		packet = other.Expect(LobbyMessageType.UserLogon);
		packet.Read(typeof(int));
		Assert.Equal(name, packet.ReadString());
		// After an int and the name come two zeros, the 2500 xp, 3, true and the preferences, the
		// same layout ReadUsers walks.
		Assert.Equal(new object[] {0, 0, 2500, 3, true, "prefs"}, new object[] {packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(bool)), packet.ReadString()});
		client.Expect(LobbyMessageType.CurrentInGamePlayerList);
	}

	// The user list as "name=preferences;" for each player.
	private static string ReadUsers(NetworkPacket packet)
	{
		// Each record is eight fields: an int and the name, four ints and a bool that are dropped,
		// then the preferences; two players A and B with preferences p give "A=p;B=p;".
		string all = "";
		while (packet.Position < packet.Length)
		{
			packet.Read(typeof(int)); all += packet.ReadString() + "=";
			packet.Read(typeof(int)); packet.Read(typeof(int)); packet.Read(typeof(int)); packet.Read(typeof(int));
			packet.Read(typeof(bool)); all += packet.ReadString() + ";";
		}
		return all;
	}

	[Fact]
	public void Login_Refused()
	{
		string name = DatabaseTests.NewUser(_db);
		string inactive = DatabaseTests.NewUser(_db);
		DatabaseTests.Deactivate("telvalix", _db.FindUser(inactive));
		TestClient client = Connect();
		client.Send(LobbyMessageType.Login, name, "pw", "Land of Legends", "0.9", false, "");
		// The outdated version is reported even with the right password, so the version is checked
		// first.
		Assert.Equal(LobbyMessageType.OutdatedVersion, client.NextType(typeof(LobbyMessageType)));
		client.Send(LobbyMessageType.Login, name, "bad", "Land of Legends", "1.0", false, "");
		Assert.Equal(LobbyMessageType.InvalidPassword, client.NextType(typeof(LobbyMessageType)));
		client.Send(LobbyMessageType.Login, inactive, "pw", "Land of Legends", "1.0", false, "");
		Assert.Equal(LobbyMessageType.UserNotValidated, client.NextType(typeof(LobbyMessageType)));

		Login(name);
		// This login leaves out the preferences string and still gets LoggedInAlready for a name
		// in use.
		client.Send(LobbyMessageType.Login, name, "pw", "Land of Legends", "1.0", false);
		client.Expect(LobbyMessageType.LoggedInAlready);
	}

	[Fact]
	public void MessageToAll()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		a.Send(LobbyMessageType.MessageToAll, "hello");
		// The sender receives its own broadcast as well as b.
		foreach (TestClient client in new TestClient[] {a, b})
		{
			NetworkPacket packet = client.Expect(LobbyMessageType.MessageToAll);
			packet.Read(typeof(int));
			Assert.Equal("hello", packet.ReadString());
		}
	}

	[Fact]
	public void MessageToUser()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		a.Send(LobbyMessageType.MessageToUser, bName, "psst");
		NetworkPacket packet = b.Expect(LobbyMessageType.MessageToUser);
		packet.Read(typeof(int));
		Assert.Equal("psst", packet.ReadString());
		a.Send(LobbyMessageType.MessageToUser, "nobody", "psst");
		packet = a.Expect(LobbyMessageType.MessageToUserFailed);
		// An unknown target gives MessageToUserFailed with the name right after the type, with no
		// leading int.
		Assert.Equal("nobody", packet.ReadString());
	}

	[Fact]
	public void ChallengeAndRefusals()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		TestClient c = Login(out string cName);
		a.Send(LobbyMessageType.ChallengePlayerToGame, "nobody", 1, false, 0u);
		a.Expect(LobbyMessageType.ChallengeTargetNotLoggedIn);
		a.Send(LobbyMessageType.ChallengePlayerToGame, bName, 2, true, 9u);
		NetworkPacket packet = b.Expect(LobbyMessageType.ChallengePlayerToGame);
		// The uint, 9 here, reaches b unchanged after the name, game type and flag.
		Assert.Equal(new object[] {aName, 2, true, 9u}, new object[] {packet.ReadString(), packet.Read(typeof(int)), packet.Read(typeof(bool)), packet.Read(typeof(uint))});
		c.Send(LobbyMessageType.ChallengePlayerToGame, bName, 1, false, 0u);
		c.Expect(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);
		c.Send(LobbyMessageType.ChallengePlayerToGame, aName, 1, false, 0u);
		c.Expect(LobbyMessageType.ChallengeTargetAlreadyChallenging);
		a.Send(LobbyMessageType.ChallengePlayerToGame, cName, 1, false, 0u);
		a.Expect(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);
	}

	[Fact]
	public void ChallengeCancelled()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		Challenge(a, b, bName);
		a.Send(LobbyMessageType.ChallengeCancelled);
		b.Expect(LobbyMessageType.ChallengeCancelled);
		// Cancelling by the challenger tells b and clears both, so b can challenge a next.
		Challenge(b, a, aName);
	}

	[Fact]
	public void MismatchedModChecksum()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		Challenge(a, b, bName);
		b.Send(LobbyMessageType.MismatchedModChecksum);
		a.Expect(LobbyMessageType.MismatchedModChecksum);
		b.Expect(LobbyMessageType.MismatchedModChecksum);
		// A checksum mismatch reported by the target goes to both players and ends the challenge.
		Challenge(b, a, aName);
	}

	[Fact]
	public void ChallengeAccepted()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		TestClient c = Login(out string cName);
		Challenge(a, b, bName);
		b.Send(LobbyMessageType.ChallengeAccepted);
		NetworkPacket packet = a.Expect(LobbyMessageType.ChallengeAccepted);
		int gameID = (int)packet.Read(typeof(int));
		Assert.Equal(ClientRole.Challenger, packet.Read(typeof(ClientRole)));
		packet = b.Expect(LobbyMessageType.ChallengeAccepted);
		Assert.Equal(gameID, packet.Read(typeof(int)));
		Assert.Equal(ClientRole.Challengee, packet.Read(typeof(ClientRole)));
		a.Expect(LobbyMessageType.PlayerGoingToGame);
		b.Expect(LobbyMessageType.PlayerGoingToGame);
		Assert.Equal(bName + " has accepted a challenge from " + aName + ".", c.Expect(LobbyMessageType.SystemMessage).ReadString());
		c.Expect(LobbyMessageType.UserLogoff);
		// A bystander gets the acceptance announcement and a UserLogoff for each of the two
		// players.
		c.Expect(LobbyMessageType.UserLogoff);

		MiddleTier.GameList game = _db.GetGameInfo(gameID);
		// The game is only reserved at this point, type 1, with a as challenger and b as
		// challenged.
		Assert.Equal(new object[] {"reserved", 1, _db.FindUser(aName), _db.FindUser(bName)}, new object[] {game.Status, game.GameTypeID, game.ChallengerUserID, game.ChallengedUserID});
		c.Send(LobbyMessageType.MessageToUser, aName, "gone?");
		// Players who went to their game no longer take messages in the lobby.
		c.Expect(LobbyMessageType.MessageToUserFailed);
	}

	[Fact]
	public void PlayerPreferences()
	{
		TestClient a = Login(out string aName);
		a.Send(LobbyMessageType.PlayerPreferences, "blue");
		NetworkPacket packet = a.Expect(LobbyMessageType.PlayerPreferences);
		packet.Read(typeof(int));
		// The change is echoed to the sender with an int before the text, and later logins see it
		// in the user list.
		Assert.Equal("blue", packet.ReadString());
		TestClient b = Login(out string bName);
		Assert.Contains(aName + "=blue;", ReadUsers(b.Expect(LobbyMessageType.CurrentUserList)));
	}

	[Fact]
	public void Disconnect_CancelsChallengeAndLogsOff()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		Challenge(a, b, bName);
		b.Dispose();
		// b's disconnect cancels the pending challenge before its logoff is announced, and
		// messages to it then fail.
		a.Expect(LobbyMessageType.ChallengeCancelled);
		NetworkPacket packet = a.Expect(LobbyMessageType.UserLogoff);
		packet.Read(typeof(int));
		Assert.Equal(bName, packet.ReadString());
		a.Send(LobbyMessageType.MessageToUser, bName, "gone?");
		a.Expect(LobbyMessageType.MessageToUserFailed);
	}

	[Fact]
	public void KickPlayer()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		_lobby.KickPlayer((PlayerObject)_lobby._playerList.Players[bName]);
		b.Expect(LobbyMessageType.ServerKick);
		Assert.True(b.Terminated.WaitOne(5000));
		NetworkPacket packet = a.Expect(LobbyMessageType.UserLogoff);
		packet.Read(typeof(int));
		Assert.Equal(bName, packet.ReadString());
	}

	// Counts the lobby's attempts to reach the game server.
	private class CountingLobby : Base_LobbyServer
	{
		public int Attempts;

		public CountingLobby() : base(true)
		{
		}

		public override void WriteTextToChatArea(string textToWrite)
		{
			// Only this exact chat line counts; other text is ignored and nothing is written.
			if (textToWrite == "Attempting to connect to game server...")
				Attempts++;
		}
	}

	[Fact]
	public void GameServerDown_OneConnectLoop()
	{
		// The field's lobby is shut down before the counting one starts, since clients reach both
		// on LobbyServerPort.
		_lobby.ShutDown();
		CountingLobby lobby = new CountingLobby();
		_lobby = lobby;
		TestClient a = Login(out string aName);
		// The first attempt fails at once and its loop waits 5 seconds; a message meanwhile starts no other.
		System.Threading.Thread.Sleep(1000);
		a.Send(LobbyMessageType.MessageToAll, "hello");
		a.Expect(LobbyMessageType.MessageToAll);
		System.Threading.Thread.Sleep(500);
		// About 1.5 seconds in, still within that wait, exactly one attempt has been written.
		Assert.Equal(1, lobby.Attempts);
	}

	[Fact]
	public void ShutDown()
	{
		TestClient a = Login(out string aName);
		_lobby.ShutDown();
		Assert.True(a.Terminated.WaitOne(5000));
		// The new lobby accepts the same name, so shutdown released it; Dispose later shuts this
		// one down.
		_lobby = new Base_LobbyServer(true);
		Login(aName);
	}
}
