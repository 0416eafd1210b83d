/*
 * Runs the lobby scenarios against the 003 edition, reached through the Edition003 extern alias
 * and backed by the telvalix2 database, and inherits ChallengeDenied from LobbyTestBase. This
 * edition's login carries only a name and password, and its challenge only a name, game type and
 * flag. The tests cover the logon broadcast with rating and rank, login refusals, messages,
 * challenges and their refusals, acceptance, disconnect, kicking and shutdown.
 */
extern alias Edition003;
using System;
using Microsoft.DirectX.DirectPlay;
using LobbyServer;
using Xunit;
using Lobby003 = Edition003::Base_LobbyServer;
using PlayerObject003 = Edition003::LobbyServer.PlayerObject;

public class Lobby003Tests : LobbyTestBase
{
	/// <summary>
	/// Started by the field initializer before each test and stopped through ShutDownLobby in the
	/// base Dispose after the clients close.
	/// </summary>
	private Lobby003 _lobby = new Lobby003();

	public Lobby003Tests() : base("telvalix2")
	{
	}

	protected override void ShutDownLobby()
	{
		_lobby.ShutDown();
	}

	[Fact]
	public void Login_WithRatingAndRank()
	{
		TestClient other = Login(out string otherName);
		string name = DatabaseTests.NewUser(_db);
		_db.AddPlayerStat(_db.FindUser(name), "rating", "1500");
		_db.AddPlayerStat(_db.FindUser(name), "rank", "3");
		TestClient client = Connect();
		// Only name and password; the 003 login has no game, version or preferences fields.
		client.Send(LobbyMessageType.Login, name, "pw");
		Assert.Equal(_db.FindUser(name), client.Expect(LobbyMessageType.LoginSuccess).Read(typeof(int)));
		Assert.True(client.Expect(LobbyMessageType.CurrentUserList).Length > 0);
		other.Expect(LobbyMessageType.UserLogon);
		// The first UserLogon reaching other is passed over; the second carries an int and then
		// the new user's name, rating and rank.
		NetworkPacket packet = other.Expect(LobbyMessageType.UserLogon);
		packet.Read(typeof(int));
		Assert.Equal(new object[] {name, 1500, 3}, new object[] {packet.ReadString(), packet.Read(typeof(int)), packet.Read(typeof(int))});
	}

	[Fact]
	public void Login_Refused()
	{
		string name = DatabaseTests.NewUser(_db);
		string inactive = DatabaseTests.NewUser(_db);
		DatabaseTests.Deactivate("telvalix2", _db.FindUser(inactive));
		TestClient client = Connect();
		client.Send(LobbyMessageType.Login, name, "bad");
		// NextType checks the very next packet, so the refusal must be the first reply; the same
		// connection is reused for each attempt.
		Assert.Equal(LobbyMessageType.InvalidPassword, client.NextType(typeof(LobbyMessageType)));
		client.Send(LobbyMessageType.Login, inactive, "pw");
		Assert.Equal(LobbyMessageType.UserNotValidated, client.NextType(typeof(LobbyMessageType)));
		Login(name);
		client.Send(LobbyMessageType.Login, name, "pw");
		// The name is now logged in on another connection.
		client.Expect(LobbyMessageType.LoggedInAlready);
	}

	[Fact]
	public void Messages()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		a.Send(LobbyMessageType.MessageToAll, "hello");
		NetworkPacket packet = b.Expect(LobbyMessageType.MessageToAll);
		packet.Read(typeof(int));
		Assert.Equal("hello", packet.ReadString());
		a.Send(LobbyMessageType.MessageToUser, bName, "psst");
		packet = b.Expect(LobbyMessageType.MessageToUser);
		packet.Read(typeof(int));
		Assert.Equal("psst", packet.ReadString());
	}

	[Fact]
	public void ChallengeAndRefusals()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		TestClient c = Login(out string cName);
		a.Send(LobbyMessageType.ChallengePlayerToGame, "nobody", 1, false);
		a.Expect(LobbyMessageType.ChallengeTargetNotLoggedIn);
		a.Send(LobbyMessageType.ChallengePlayerToGame, bName, 2, true);
		NetworkPacket packet = b.Expect(LobbyMessageType.ChallengePlayerToGame);
		// b receives the challenger's name, game type 2 and the flag.
		Assert.Equal(new object[] {aName, 2, true}, new object[] {packet.ReadString(), packet.Read(typeof(int)), packet.Read(typeof(bool))});
		c.Send(LobbyMessageType.ChallengePlayerToGame, bName, 1, false);
		// b already has a pending challenge, and a, who issued one, can neither be challenged nor
		// issue another.
		c.Expect(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);
		c.Send(LobbyMessageType.ChallengePlayerToGame, aName, 1, false);
		c.Expect(LobbyMessageType.ChallengeTargetAlreadyChallenging);
		a.Send(LobbyMessageType.ChallengePlayerToGame, cName, 1, false);
		a.Expect(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);
	}

	[Fact]
	public void ChallengeAccepted()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		Challenge(a, b, bName);
		b.Send(LobbyMessageType.ChallengeAccepted);
		NetworkPacket packet = a.Expect(LobbyMessageType.ChallengeAccepted);
		int gameID = (int)packet.Read(typeof(int));
		Assert.Equal(ClientRole.Challenger, packet.Read(typeof(ClientRole)));
		packet = b.Expect(LobbyMessageType.ChallengeAccepted);
		Assert.Equal(gameID, packet.Read(typeof(int)));
		Assert.Equal(ClientRole.Challengee, packet.Read(typeof(ClientRole)));
		Assert.Equal(_db.FindUser(aName), _db.GetGameInfo(gameID).ChallengerUserID);
		// Accepting clears both players' challenge state, so b can challenge a again; Challenge
		// would time out if a never got it.
		Challenge(b, a, aName);
	}

	[Fact]
	public void Disconnect_LogsOff()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		TestClient c = Login(out string cName);
		Challenge(a, b, bName);
		b.Dispose();
		NetworkPacket packet = a.Expect(LobbyMessageType.UserLogoff);
		packet.Read(typeof(int));
		Assert.Equal(bName, packet.ReadString());
		// b's departure also frees a, whom c can now challenge.
		Challenge(c, a, aName);
	}

	[Fact]
	public void KickPlayer()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		// Reaches into the lobby's player table, keyed by name, to kick b directly.
		_lobby.KickPlayer((PlayerObject003)_lobby._playerList.Players[bName]);
		b.Expect(LobbyMessageType.ServerKick);
		Assert.True(b.Terminated.WaitOne(5000));
		NetworkPacket packet = a.Expect(LobbyMessageType.UserLogoff);
		packet.Read(typeof(int));
		Assert.Equal(bName, packet.ReadString());
	}

	[Fact]
	public void ShutDown()
	{
		TestClient a = Login(out string aName);
		_lobby.ShutDown();
		Assert.True(a.Terminated.WaitOne(5000));
		// Assigning the new lobby lets Dispose shut it down; logging in under the same name shows
		// the old session did not keep it.
		_lobby = new Lobby003();
		Login(aName);
	}
}
