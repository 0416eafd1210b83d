using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using Microsoft.DirectX.DirectPlay;

/// <summary>
/// A player on the DirectPlay stand-in's Client: sends packets and waits for the ones that come back.
/// </summary>
public class TestClient : IDisposable
{
	private Client _client = new Client(InitializeFlags.DisableParameterValidation);
	private BlockingCollection<NetworkPacket> _received = new BlockingCollection<NetworkPacket>();
	public ManualResetEvent Terminated = new ManualResetEvent(false);
	public ResultCode Result = ResultCode.NoConnection;

	public TestClient(int port, string guid)
	{
		ManualResetEvent connected = new ManualResetEvent(false);
		_client.ConnectComplete += delegate(object s, ConnectCompleteEventArgs e) { Result = e.Message.ResultCode; connected.Set(); };
		_client.Receive += delegate(object s, ReceiveEventArgs e) { _received.Add(e.Message.ReceiveData); };
		_client.SessionTerminated += delegate { Terminated.Set(); };
		Address host = new Address(IPAddress.Loopback);
		host.AddComponent(Address.KeyPort, port);
		ApplicationDescription app = new ApplicationDescription();
		app.GuidApplication = new Guid(guid);
		_client.Connect(app, host, new Address(), null, 0);
		connected.WaitOne(5000);
	}

	public void Send(params object[] values)
	{
		NetworkPacket packet = new NetworkPacket();
		foreach (object value in values)
		{
			if (value is Enum) packet.Write((Enum)value);
			else if (value is int) packet.Write((int)value);
			else if (value is uint) packet.Write((uint)value);
			else if (value is bool) packet.Write((bool)value);
			else packet.Write((string)value);
		}
		_client.Send(packet, 0, SendFlags.Guaranteed);
	}

	/// <summary>
	/// The next packet whose type is messageType, read past its type; other packets are passed over.
	/// </summary>
	public NetworkPacket Expect(Enum messageType)
	{
		DateTime until = DateTime.Now.AddSeconds(5);
		NetworkPacket packet;
		while (_received.TryTake(out packet, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
		{
			if (packet.Read(messageType.GetType()).Equals(messageType))
				return packet;
		}
		throw new TimeoutException("no " + messageType);
	}

	/// <summary>
	/// The type of the next packet, or null if none comes within a second.
	/// </summary>
	public object NextType(Type enumType)
	{
		NetworkPacket packet;
		if (_received.TryTake(out packet, 1000))
			return packet.Read(enumType);
		return null;
	}

	public void Dispose()
	{
		_client.Dispose();
	}
}

/// <summary>
/// Players on a lobby server hosted in the test; both editions read the login and challenge fields
/// they know and leave the rest.
/// </summary>
public abstract class LobbyTestBase : IDisposable
{
	protected SI_MiddleTier.MiddleTier _db;
	private System.Collections.Generic.List<TestClient> _clients = new System.Collections.Generic.List<TestClient>();

	protected LobbyTestBase(string database)
	{
		_db = new SI_MiddleTier.MiddleTier(database);
	}

	protected abstract void ShutDownLobby();

	public void Dispose()
	{
		foreach (TestClient client in _clients)
			client.Dispose();
		ShutDownLobby();
		_db.Dispose();
	}

	protected TestClient Connect()
	{
		TestClient client = new TestClient(Base_LobbyServer.LobbyServerPort, Base_LobbyServer.LobbyServerGuid);
		_clients.Add(client);
		return client;
	}

	protected TestClient Login(string name)
	{
		TestClient client = Connect();
		client.Send(LobbyServer.LobbyMessageType.Login, name, "pw", "Land of Legends", "1.0", false, "prefs");
		client.Expect(LobbyServer.LobbyMessageType.LoginSuccess);
		return client;
	}

	protected TestClient Login(out string name)
	{
		name = DatabaseTests.NewUser(_db);
		return Login(name);
	}

	protected void Challenge(TestClient from, TestClient to, string toName)
	{
		from.Send(LobbyServer.LobbyMessageType.ChallengePlayerToGame, toName, 1, false, 0u);
		to.Expect(LobbyServer.LobbyMessageType.ChallengePlayerToGame);
	}

	// Runs against each edition.
	[Xunit.Fact]
	public void ChallengeDenied()
	{
		TestClient a = Login(out string aName);
		TestClient b = Login(out string bName);
		Challenge(a, b, bName);
		b.Send(LobbyServer.LobbyMessageType.ChallengeDenied);
		a.Expect(LobbyServer.LobbyMessageType.ChallengeDenied);
		Challenge(b, a, aName);
	}
}
