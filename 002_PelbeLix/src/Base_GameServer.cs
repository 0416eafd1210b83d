/*
 * Runs the DirectPlay host that both lobby servers and game clients connect to, and turns their
 * messages into game actions. DataReceive reads a GameMessageType from each packet and dispatches
 * on it. A lobby connection registers and gets the list of players in games; a player logs in
 * through the database-backed MiddleTier and is placed in a ServerGameInstance; later messages are
 * relayed to the other players of that instance. The static GameInstances and AttachedClients
 * tables hold who is in which game, and each successful join and each leave sends the refreshed
 * list to every registered lobby. DataReceive, PlayerLeft and ShutDown lock on the server object,
 * so they never run at the same time.
 */
using System;
using System.Collections;
using Microsoft.DirectX.DirectPlay;
using SI_MiddleTier;
using LobbyServer;
using PelbeLix;

namespace PelbeLix
{
	/// <summary>
	/// A player connected to the game server, attached to one game.
	/// </summary>
	public class AttachedClient
	{
		/// <summary>
		/// Username keys AttachedClients; PlayerID is the network ID that messages arrive with and
		/// replies go to; UserID is the database ID used for stats and turns.
		/// </summary>
		public string Username;
		public int PlayerID;
		public int UserID;
		public ClientRole ClientRole;

		public AttachedClient( string username, int playerID, int userID, ClientRole clientRole )
		{
			Username = username;
			PlayerID = playerID;
			UserID = userID;
			ClientRole = clientRole;
		}
	}
}

/// <summary>
/// Hosts the games (ServerGameInstance) that the lobby's accepted challenges send players to, and
/// tells the lobby servers who is in a game.
/// </summary>
public class Base_GameServer
{
	private const string _dbName = "telvalix";

	/// <summary>
	/// Games by GameID, attached clients by username.
	/// </summary>
	public static Hashtable GameInstances = Hashtable.Synchronized( new Hashtable() );
	public static Hashtable AttachedClients = Hashtable.Synchronized( new Hashtable() );
	/// <summary>
	/// Set by the constructor to the most recently made server.
	/// </summary>
	public static Base_GameServer BaseGameServer = null;

	private Server _gameServer;
	private MiddleTier _dbquery = null;
	/// <summary>
	/// Network IDs of lobby server connections: added on InGamePlayerListLogin without duplicates,
	/// removed when the connection goes, and each one is sent the in-game list after joins and
	/// leaves.
	/// </summary>
	private ArrayList _lobbyPlayerIDs = new ArrayList();

	public Base_GameServer()
	{
		BaseGameServer = this;
		// StartServer runs inside the base constructor, so a derived LogMessage gets "Server has
		// started." before the derived constructor body runs.
		StartServer();
	}

	public void StartServer()
	{
		_gameServer = new Server();

		Address addr = new Address();
		addr.ServiceProvider = Address.ServiceProviderTcpIp;
		addr.AddComponent( Address.KeyPort, Base_LobbyServer.GameServerPort );

		ApplicationDescription appDesc = new ApplicationDescription();
		appDesc.Flags = SessionFlags.ClientServer | SessionFlags.NoDpnServer;
		appDesc.GuidApplication = new Guid( Base_LobbyServer.GameServerGuid );
		appDesc.SessionName = "Session Description";

		try
		{
			_gameServer.Host( appDesc, addr );
		}
		catch ( InvalidDeviceAddressException )
		{
			throw;
		}
		LogMessage( "Server has started." );

		_gameServer.Receive += new ReceiveEventHandler( DataReceive );
		_gameServer.PlayerDestroyed += new PlayerDestroyedEventHandler( PlayerLeft );

		_dbquery = new MiddleTier( _dbName );
	}

	/// <summary>
	/// Default implementation which you should override!
	/// </summary>
	public virtual void LogMessage( string message )
	{
	}

	/// <summary>
	/// Scans all values because the table is keyed by username; a lobby connection or a player not
	/// yet logged in gives null.
	/// </summary>
	private static AttachedClient _getAttachedClient( int playerID )
	{
		lock ( AttachedClients.SyncRoot )
		{
			foreach ( AttachedClient attachedClient in AttachedClients.Values )
			{
				if ( attachedClient.PlayerID == playerID )
					return attachedClient;
			}
		}
		return null;
	}

	private void _sendMessageType( int playerID, GameMessageType messageType )
	{
		NetworkPacket packetToSend = new NetworkPacket();
		packetToSend.Write( messageType );
		_gameServer.SendTo( playerID, packetToSend, 0, SendFlags.Guaranteed | SendFlags.NoLoopback );
		packetToSend.Dispose();
	}

	/// <summary>
	/// Each attached client in the layout the lobby reads: player ID, username, user ID, wins,
	/// losses, XP, level, registered, preferences.
	/// </summary>
	private void _sendInGamePlayerList( int lobbyPlayerID )
	{
		NetworkPacket packetToSend = new NetworkPacket();
		packetToSend.Write( GameMessageType.CurrentInGamePlayerList );
		lock ( AttachedClients.SyncRoot )
		{
			foreach ( AttachedClient attachedClient in AttachedClients.Values )
			{
				int wins = 0;
				int losses = 0;
				int xp = 0;
				_dbquery.GetPlayerWinsAndLosses( attachedClient.UserID, ref wins, ref losses );
				string[] stats = _dbquery.GetPlayerStats( attachedClient.UserID );
				// A user without a stats row keeps 0 XP and level 1; 2500 XP gives 2500 / 1000 + 1
				// = 3.
				if ( stats != null )
					int.TryParse( MiddleTier.GetPlayerStatEntry( stats, "xp" ), out xp );

				packetToSend.Write( attachedClient.PlayerID );
				packetToSend.Write( attachedClient.Username );
				packetToSend.Write( attachedClient.UserID );
				packetToSend.Write( wins );
				packetToSend.Write( losses );
				packetToSend.Write( xp );
				packetToSend.Write( PlayerObject.GetLevelFromXP( xp ) );
				// Every entry is marked registered, with empty preferences.
				packetToSend.Write( true );
				packetToSend.Write( "" );
			}
		}
		// One packet holds the whole list; with nobody in a game it carries only the message type.
		_gameServer.SendTo( lobbyPlayerID, packetToSend, 0, SendFlags.Guaranteed | SendFlags.NoLoopback );
		packetToSend.Dispose();
	}

	private void _sendInGamePlayerListToLobbies()
	{
		foreach ( int lobbyPlayerID in _lobbyPlayerIDs )
			_sendInGamePlayerList( lobbyPlayerID );
	}

	/// <summary>
	/// A player joins a game. The game is made from its Game row when its first player joins.
	/// </summary>
	private void _login( int playerID, string username, string password, int gameID, ClientRole clientRole )
	{
		int userID;
		LobbyMessageType authResponse = _dbquery.AuthenticateUser( username, password, true, out userID );
		GameMessageType response = GameMessageType.LoginSuccess;

		// Hashtable gives null for a GameID not yet hosted; the instance is then built from the
		// Game row, with ID 0 meaning no row was found.
		ServerGameInstance serverGameInstance = (ServerGameInstance)GameInstances[ gameID ];
		MiddleTier.GameList gameInfo = _dbquery.GetGameInfo( gameID );
		if ( serverGameInstance == null && gameInfo.ID != 0 )
			serverGameInstance = new ServerGameInstance( gameID,
				_dbquery.GetUsername( gameInfo.ChallengerUserID ), gameInfo.ChallengerUserID,
				_dbquery.GetUsername( gameInfo.ChallengedUserID ), gameInfo.ChallengedUserID );

		if ( authResponse != LobbyMessageType.LoginSuccess )
			response = (GameMessageType)Enum.Parse( typeof(GameMessageType), authResponse.ToString() );
		else if ( serverGameInstance == null )
			response = GameMessageType.GameDoesNotExist;
		else if ( ! serverGameInstance.IsPlayerAbleToJoinGame( username, clientRole ) )
			response = GameMessageType.InvalidPlayerRole;

		LogMessage( username + " is joining game " + gameID + " as " + clientRole + ":  " + response );
		if ( response != GameMessageType.LoginSuccess )
		{
			_sendMessageType( playerID, response );
			return;
		}

		AttachedClient attachedClient = new AttachedClient( username, playerID, userID, clientRole );
		// A failed login returned above, so an instance built for it was never stored; the first
		// successful joiner stores it here.
		GameInstances[ gameID ] = serverGameInstance;
		serverGameInstance.AddPlayerToGame( username, attachedClient );
		AttachedClients[ username ] = attachedClient;
		// LoginSuccess goes out before the cached state strings, so the client knows it has joined
		// before the game state arrives.
		_sendMessageType( playerID, GameMessageType.LoginSuccess );
		serverGameInstance.SendAllStateStringsToNewPlayer( attachedClient, _gameServer );
		_sendInGamePlayerListToLobbies();
	}

	private void _nukePlayer( AttachedClient attachedClient )
	{
		ServerGameInstance serverGameInstance = ServerGameInstance.GetGameInstanceForAttachedClient( attachedClient );
		if ( serverGameInstance == null )
			return;
		LogMessage( attachedClient.Username + " has left game " + serverGameInstance.GameID + "." );
		serverGameInstance.NukePlayer( attachedClient, true, _gameServer );
		_sendInGamePlayerListToLobbies();
	}

	/// <summary>
	/// Handles the messages received from lobby servers and players.
	/// </summary>
	private void DataReceive( object sender, ReceiveEventArgs e )
	{
		NetworkPacket networkPacket = e.Message.ReceiveData;
		// Every packet opens with its message type; the fields after it are read in the order the
		// sender wrote them.
		GameMessageType messageType = (GameMessageType)networkPacket.Read( typeof(GameMessageType) );
		int playerID = e.Message.SenderID;
		string key;
		NetworkPacket packetToSend;

		// Serializes with PlayerLeft and ShutDown; the attached client and its game are looked up
		// inside the lock.
		lock ( this )
		{
			AttachedClient attachedClient = _getAttachedClient( playerID );
			// For a connection that has not joined a game both are null, so a game message from it
			// throws inside the try and is only logged.
			ServerGameInstance serverGameInstance = ServerGameInstance.GetGameInstanceForAttachedClient( attachedClient );
			try
			{
				switch ( messageType )
				{
					case GameMessageType.InGamePlayerListLogin:
						LogMessage( "A lobby server has connected." );
						if ( ! _lobbyPlayerIDs.Contains( playerID ) )
							_lobbyPlayerIDs.Add( playerID );
						_sendInGamePlayerList( playerID );
						break;

					case GameMessageType.Login:
						string username = networkPacket.ReadString();
						string password = networkPacket.ReadString();
						int gameID = (int)networkPacket.Read( typeof(int) );
						ClientRole clientRole = (ClientRole)networkPacket.Read( typeof(ClientRole) );
						_login( playerID, username, password, gameID, clientRole );
						break;

					case GameMessageType.SendStateString:
						key = networkPacket.ReadString();
						string stateString = networkPacket.ReadString();
						serverGameInstance.AddOrUpdateStateCache( key, stateString );
						serverGameInstance.SendStateStringToAllOtherPlayersInGame( attachedClient, key, stateString, _gameServer );
						break;

					case GameMessageType.GameAction:
						int gameMessageNumber = (int)networkPacket.Read( typeof(int) );
						key = networkPacket.ReadString();
						string gameActionString = networkPacket.ReadString();
						string gameStateConfirmationString = networkPacket.ReadString();
						// The confirmation string, not the action, is what the instance's state
						// cache keeps under the key.
						serverGameInstance.AddOrUpdateStateCache( key, gameStateConfirmationString );
						serverGameInstance.SendGameActionToAllOtherPlayersInGame( attachedClient, gameMessageNumber, key, gameActionString, gameStateConfirmationString, _gameServer );
						break;

					case GameMessageType.EndTurn:
						serverGameInstance.PlayerDeclaredEndTurn( attachedClient.UserID );
						packetToSend = new NetworkPacket();
						packetToSend.Write( GameMessageType.EndTurn );
						packetToSend.Write( attachedClient.Username );
						serverGameInstance.SendPacketToAllOtherConnectedPlayersInGame( attachedClient, packetToSend, _gameServer );
						packetToSend.Dispose();
						break;

					case GameMessageType.EndTurnConfirm:
						// Both sides are done: everyone in the game is told.
						if ( serverGameInstance.OtherPlayerConfirmedEndTurn( attachedClient.UserID ) )
						{
							packetToSend = new NetworkPacket();
							packetToSend.Write( GameMessageType.EndTurnConfirm );
							serverGameInstance.SendPacketToAllConnectedPlayersInGame( packetToSend, _gameServer );
							packetToSend.Dispose();
						}
						break;

					case GameMessageType.Logout:
						_nukePlayer( attachedClient );
						break;
				}
			}
			catch ( Exception x )
			{
				LogMessage( "Problem in DataReceive(), branch=" + messageType + ":  " + x.Message );
				MiddleTier.RecordExceptionToErrorFile( "Game Server", x, "DataReceive(), branch=" + messageType );
			}
		}
		// Disposed after the lock, even after a failed branch, since the catch keeps exceptions
		// from leaving.
		networkPacket.Dispose();
	}

	private void PlayerLeft( object sender, PlayerDestroyedEventArgs e )
	{
		lock ( this )
		{
			try
			{
				// Drops the ID from the lobby list; ArrayList.Remove does nothing for an ID it
				// does not hold.
				_lobbyPlayerIDs.Remove( e.Message.PlayerID );
				AttachedClient attachedClient = _getAttachedClient( e.Message.PlayerID );
				if ( attachedClient != null )
					_nukePlayer( attachedClient );
			}
			catch ( Exception x )
			{
				MiddleTier.RecordExceptionToErrorFile( "Game Server", x, "Problem in PlayerLeft()" );
			}
		}
	}

	public virtual void ShutDown()
	{
		lock ( this )
		{
			// Held under the lock so no handler is partway through while the host and the database
			// connection close.
			_gameServer.Dispose();
			if ( _dbquery != null )
				_dbquery.Dispose();
		}
	}
}
