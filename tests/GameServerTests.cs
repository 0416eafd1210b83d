/*
 * Drives a Base_GameServer hosted in the test through TestClient connections. Each test gets two
 * fresh users and a game reserved between them, then logs clients into that game as challenger,
 * challengee or observer. The tests check refusals, relayed messages, turn handling, departures
 * and the player list passed to the lobby. The server's static GameInstances and AttachedClients
 * are read directly to see when a game is dropped. Dispose closes the clients before shutting the
 * server down, then closes the database.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.DirectPlay;
using SI_MiddleTier;
using LobbyServer;
using Xunit;

public class GameServerTests : IDisposable
{
	private MiddleTier _db = new MiddleTier("telvalix");
	private Base_GameServer _gameServer = new Base_GameServer();
	private List<TestClient> _clients = new List<TestClient>();
	private string _aName, _bName;
	private int _gameID;

	public GameServerTests()
	{
		_aName = DatabaseTests.NewUser(_db);
		_bName = DatabaseTests.NewUser(_db);
		// Game type 1 with a as challenger and b as challenged; every Join below targets this game
		// unless given another ID.
		_gameID = _db.CreateNewGame(_db.FindUser(_aName), _db.FindUser(_bName), 1, false);
	}

	public void Dispose()
	{
		foreach (TestClient client in _clients)
			client.Dispose();
		_gameServer.ShutDown();
		_db.Dispose();
	}

	private TestClient Connect()
	{
		TestClient client = new TestClient(Base_LobbyServer.GameServerPort, Base_LobbyServer.GameServerGuid);
		_clients.Add(client);
		return client;
	}

	/// <summary>
	/// Sends the login and waits for nothing, so callers can expect whichever refusal they are
	/// checking.
	/// </summary>
	private TestClient Join(string name, string password, int gameID, ClientRole role)
	{
		TestClient client = Connect();
		client.Send(GameMessageType.Login, name, password, gameID, role);
		return client;
	}

	private TestClient Join(string name, ClientRole role)
	{
		// Logs in with the helper password "pw" and requires LoginSuccess within Expect's five
		// seconds.
		TestClient client = Join(name, "pw", _gameID, role);
		client.Expect(GameMessageType.LoginSuccess);
		return client;
	}

	[Fact]
	public void Start_RefusesOtherApplications()
	{
		Assert.Equal(ResultCode.Success, Connect().Result);
		// A client asking for the lobby's application GUID on the game port is refused with
		// InvalidApplication.
		Assert.Equal(ResultCode.InvalidApplication, new TestClient(Base_LobbyServer.GameServerPort, Base_LobbyServer.LobbyServerGuid).Result);
	}

	[Fact]
	public void InGamePlayerList()
	{
		_db.AddPlayerStat(_db.FindUser(_aName), "xp", "1200");
		TestClient lobby = Connect();
		// A client that sends InGamePlayerListLogin gets the list at once, and a new one when a
		// player joins or leaves.
		lobby.Send(GameMessageType.InGamePlayerListLogin);
		lobby.Expect(GameMessageType.CurrentInGamePlayerList);
		TestClient a = Join(_aName, ClientRole.Challenger);
		NetworkPacket packet = lobby.Expect(GameMessageType.CurrentInGamePlayerList);
		List<object> fields = new List<object>();
		// Each record is nine fields: an int, the name, five ints, a bool and a string; they are
		// read flat until the packet is spent.
		while (packet.Position < packet.Length)
		{
			fields.AddRange(new object[] {packet.Read(typeof(int)), packet.ReadString(), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(int)), packet.Read(typeof(bool)), packet.ReadString()});
		}
		int at = fields.IndexOf(_aName);
		// The seven fields after a's name are its user ID, two zeros, the 1200 xp stat, 2, true
		// and an empty string.
		Assert.Equal(new object[] {_db.FindUser(_aName), 0, 0, 1200, 2, true, ""}, fields.GetRange(at + 1, 7).ToArray());
		a.Dispose();
		lobby.Expect(GameMessageType.CurrentInGamePlayerList);
	}

	[Fact]
	public void Join_RefusalsAndCachedState()
	{
		Join(_aName, "pw", 0, ClientRole.Challenger).Expect(GameMessageType.GameDoesNotExist);
		Join(_aName, "bad", _gameID, ClientRole.Challenger).Expect(GameMessageType.InvalidPassword);
		// a is the game's challenger, so it is refused as challengee, and once joined it is
		// refused again as observer.
		Join(_aName, "pw", _gameID, ClientRole.Challengee).Expect(GameMessageType.InvalidPlayerRole);
		TestClient a = Join(_aName, ClientRole.Challenger);
		Join(_aName, "pw", _gameID, ClientRole.Observer).Expect(GameMessageType.InvalidPlayerRole);
		TestClient b = Join(_bName, ClientRole.Challengee);
		a.Send(GameMessageType.SendStateString, "map", "forest");
		a.Send(GameMessageType.SendStateString, "map", "hills");
		b.Expect(GameMessageType.SendStateString);
		b.Expect(GameMessageType.SendStateString);
		TestClient observer = Join(DatabaseTests.NewUser(_db), ClientRole.Observer);
		NetworkPacket packet = observer.Expect(GameMessageType.SendStateString);
		// The later observer gets only the latest value for the key and nothing more within a
		// second, so the server keeps one value per key.
		Assert.Equal(new string[] {"map", "hills"}, new string[] {packet.ReadString(), packet.ReadString()});
		Assert.Null(observer.NextType(typeof(GameMessageType)));
	}

	[Fact]
	public void StateStringAndGameAction_RelayedToOthers()
	{
		TestClient a = Join(_aName, ClientRole.Challenger);
		TestClient b = Join(_bName, ClientRole.Challengee);
		TestClient observer = Join(DatabaseTests.NewUser(_db), ClientRole.Observer);
		b.Send(GameMessageType.SendStateString, "turn", "2");
		foreach (TestClient client in new TestClient[] {a, observer})
		{
			NetworkPacket packet = client.Expect(GameMessageType.SendStateString);
			Assert.Equal(new string[] {"turn", "2"}, new string[] {packet.ReadString(), packet.ReadString()});
		}
		a.Send(GameMessageType.GameAction, 5, "unit", "move", "unit@3,4");
		NetworkPacket action = b.Expect(GameMessageType.GameAction);
		Assert.Equal(new object[] {5, "unit", "move", "unit@3,4"}, new object[] {action.Read(typeof(int)), action.ReadString(), action.ReadString(), action.ReadString()});
		// Neither relay comes back to its sender.
		Assert.Null(a.NextType(typeof(GameMessageType)));
	}

	[Fact]
	public void EndTurn_BothSidesDone()
	{
		TestClient a = Join(_aName, ClientRole.Challenger);
		TestClient b = Join(_bName, ClientRole.Challengee);
		a.Send(GameMessageType.EndTurn);
		// EndTurn reaches the other player with the sender's name; the first EndTurnConfirm goes
		// to both, and a repeated confirm sends a nothing.
		Assert.Equal(_aName, b.Expect(GameMessageType.EndTurn).ReadString());
		b.Send(GameMessageType.EndTurnConfirm);
		a.Expect(GameMessageType.EndTurnConfirm);
		b.Expect(GameMessageType.EndTurnConfirm);
		b.Send(GameMessageType.EndTurnConfirm);
		Assert.Null(a.NextType(typeof(GameMessageType)));
	}

	[Fact]
	public void Leave_TellsOthersAndRemovesEmptyGame()
	{
		TestClient a = Join(_aName, ClientRole.Challenger);
		TestClient b = Join(_bName, ClientRole.Challengee);
		b.Send(GameMessageType.Logout);
		Assert.Equal(_bName, a.Expect(GameMessageType.PlayerLoggedOff).ReadString());
		Assert.True(b.Terminated.WaitOne(5000));
		// The game stays while a is still in it.
		Assert.True(Base_GameServer.GameInstances.ContainsKey(_gameID));
		a.Dispose();
		// Removal follows once a's disconnect is noticed, so this polls up to 50 times at 100 ms,
		// five seconds, before the asserts.
		for (int i = 0; i < 50 && Base_GameServer.GameInstances.ContainsKey(_gameID); i++)
			System.Threading.Thread.Sleep(100);
		Assert.False(Base_GameServer.GameInstances.ContainsKey(_gameID));
		Assert.False(Base_GameServer.AttachedClients.ContainsKey(_aName));
	}

	[Fact]
	public void Lobby_PassesInGamePlayerListOn()
	{
		// A lobby runs alongside the game server from the field; ShutDown in finally stops it even
		// when an Expect throws.
		Base_LobbyServer lobby = new Base_LobbyServer(true);
		try
		{
			TestClient player = new TestClient(Base_LobbyServer.LobbyServerPort, Base_LobbyServer.LobbyServerGuid);
			_clients.Add(player);
			player.Send(LobbyMessageType.Login, DatabaseTests.NewUser(_db), "pw", "Land of Legends", "1.0", false, "");
			player.Expect(LobbyMessageType.CurrentInGamePlayerList);
			Join(_aName, ClientRole.Challenger);
			// Lists without records may arrive first; the loop has no bound of its own and ends on
			// a record naming a or when Expect times out.
			for (int i = 0; ; i++)
			{
				NetworkPacket packet = player.Expect(LobbyMessageType.CurrentInGamePlayerList);
				if (packet.Position < packet.Length)
				{
					packet.Read(typeof(int));
					Assert.Equal(_aName, packet.ReadString());
					break;
				}
			}
		}
		finally
		{
			lobby.ShutDown();
		}
	}
}
