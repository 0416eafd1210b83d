/*
 * Tracks one match on a DirectPlay server: the challenger and challengee names and IDs, the
 * clients attached to the game, a cache of keyed state strings, and end-turn flags. A player is
 * checked with IsPlayerAbleToJoinGame and then added with AddPlayerToGame. The Send methods build
 * or take a NetworkPacket and send it to each chosen client's PlayerID with guaranteed delivery.
 * The cache lets a player who joins late receive every stored string through
 * SendAllStateStringsToNewPlayer. NukePlayer and RemovePlayerFromGame tear a player down, and once
 * the last client leaves, the game is dropped from Base_GameServer.GameInstances.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using Microsoft.DirectX.DirectPlay;

namespace PelbeLix
{
	public class ServerGameInstance
	{
		/// <summary>
		/// Keyed by the username given to AddPlayerToGame. The lookups below compare each client's
		/// Username in lower case, not the key, so keys that differ only by case are separate
		/// entries.
		/// </summary>
		private Hashtable _attachedClients = null;
		private int   _serverGameInstanceID = 0;
		private string _turnInProgress     = "";
		private string _lastEndTurnState   = "";

		#region MemberVariables

		private string _challengerUsername              = "";
		private int    _challengerUserID                = 0;
		private string _challengeeUsername              = "";
		private int _challengeeUserID                   = 0;
		private bool _gameHasStarted                    = false;
		private bool _gameHasEnded                      = false;
		/// <summary>
		/// Both flags are set by PlayerDeclaredEndTurn and read then cleared by
		/// OtherPlayerConfirmedEndTurn.
		/// </summary>
		private bool _challengeeDeclaredEndTurn         = false;
		private bool _challengerDeclaredEndTurn         = false;
		/// <summary>
		/// Both start true and change only through their setters.
		/// </summary>
		private bool _challengeeIsRegistered            = true;
		private bool _challengerIsRegistered            = true;

		#endregion


		/// <summary>
		/// Scans every game and returns the first one whose attached clients include this username,
		/// ignoring case. Any exception, such as a null client, returns null, the same as when no
		/// game matches.
		/// </summary>
		public static ServerGameInstance GetGameInstanceForAttachedClient( AttachedClient attachedClient )
		{
			try
			{
				lock ( Base_GameServer.GameInstances )
				{
					foreach ( ServerGameInstance serverGameInstance in Base_GameServer.GameInstances.Values )
					{
						if ( serverGameInstance.IsPlayerInGame(attachedClient.Username) )
							return serverGameInstance;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		public int GameID
		{
			get{return this._serverGameInstanceID;}
		}

		public bool GameHasStarted
		{
			get{return this._gameHasStarted;}
			set{this._gameHasStarted = value;}
		}

		public bool GameHasEnded
		{
			get{return this._gameHasEnded;}
			set{this._gameHasEnded = value;}
		}

		public string ChallengerUsername
		{
			get{return this._challengerUsername;}
		}

		public int ChallengerID
		{
			get{return this._challengerUserID;}
		}

		public string ChallengeeUsername
		{
			get{return this._challengeeUsername;}
		}

		public int ChallengeeID
		{
			get{return this._challengeeUserID;}
		}

		public Hashtable AttachedClients
		{
			get{return this._attachedClients;}
		}

		public bool ChallengeeIsRegistered
		{
			get{return this._challengeeIsRegistered;}
			set{this._challengeeIsRegistered = value;}
		}

		public bool ChallengerIsRegistered
		{
			get{return this._challengerIsRegistered;}
			set{this._challengerIsRegistered = value;}
		}

		public ServerGameInstance( int serverGameInstanceID,  
									string challengerUsername, int challengerUserID,
									string challengeeUsername, int challengeeUserID )
		{
			_attachedClients = new Hashtable();
			_challengerUsername = challengerUsername;
			_challengerUserID = challengerUserID;
			_challengeeUsername = challengeeUsername;
			_challengeeUserID = challengeeUserID;
			_stateCache = new Hashtable();
			_serverGameInstanceID = serverGameInstanceID;
		}

		/// <summary>
		/// Matches on the attached clients' Username values, ignoring case, so one stored under a
		/// differently cased key is still found.
		/// </summary>
		public bool IsPlayerInGame( string username )
		{
			bool isPlayerInGame = false;

			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient attachedClient in _attachedClients.Values )
				{
					if ( attachedClient.Username.ToLower() == username.ToLower() )
					{
						isPlayerInGame = true;
						break;
					}
				}
			}

			return isPlayerInGame;
		}

		/// <summary>
		/// Example with challenger "Ann" and challengee "Bob": "ann" as Challenger who is not yet
		/// attached gives true, "ann" as Challengee gives false, and anyone as Observer gives true.
		/// A name that is already attached gives false whatever its role.
		/// </summary>
		public bool IsPlayerAbleToJoinGame( string username, ClientRole clientRole )
		{
			bool isPlayerInGame = false;
			bool playerFitsJob  = false;

			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient attachedClient in _attachedClients.Values )
				{
					if ( attachedClient.Username.ToLower() == username.ToLower() )
					{
						isPlayerInGame = true;
						break;
					}
				}
			}

			if ( username.ToLower() == _challengerUsername.ToLower() &&
				 clientRole == ClientRole.Challenger )
				 playerFitsJob = true;

			if ( username.ToLower() == _challengeeUsername.ToLower() &&
				 clientRole == ClientRole.Challengee )
				 playerFitsJob = true;

			if ( clientRole == ClientRole.Observer )
				 playerFitsJob = true;

			if ( playerFitsJob && isPlayerInGame == false )
				 return true;
			else
				 return false;
		}

		/// <summary>
		/// Connected means some attached client has the challenger's name, compared in lower case.
		/// IsChallengeeConnected does the same for the challengee.
		/// </summary>
		public bool IsChallengerConnected()
		{
			lock( _attachedClients.SyncRoot )
			{
				foreach( AttachedClient attachedClient in _attachedClients.Values )
				{
					if( attachedClient.Username.ToLower() == _challengerUsername.ToLower() )
						return true;
				}
			}

			return false;
		}

		public bool IsChallengeeConnected()
		{
			lock( _attachedClients.SyncRoot )
			{
				foreach( AttachedClient attachedClient in _attachedClients.Values )
				{
					if( attachedClient.Username.ToLower() == _challengeeUsername.ToLower() )
						return true;
				}
			}

			return false;
		}

		#region State String Cache


		private Hashtable _stateCache = null;
		/// <summary>
		/// An empty key is ignored. Writing an existing key replaces its value, so the cache keeps
		/// only the latest string for each key.
		/// </summary>
		public void AddOrUpdateStateCache( string key, string cacheValue )
		{

			if ( key == "" )
				return;

			lock( _stateCache.SyncRoot )
			{
				_stateCache[ key ] = cacheValue;
			}
		}

		/// <summary>
		/// Removing a key that is not there does nothing.
		/// </summary>
		public void RemoveStateCache( string key )
		{


			if ( ! _stateCache.ContainsKey( key ) )
				return;

			_stateCache.Remove( key );

		}

		/// <summary>
		/// A missing key returns "", which looks the same to the caller as a stored empty string.
		/// </summary>
		public string GetStateCacheFromKey( string key )
		{


			if ( ! _stateCache.ContainsKey( key ) )
				return "";

			return ((string)_stateCache[ key ]);
		}

		#endregion

		/// <summary>
		/// Hashtable.Add throws ArgumentException on a duplicate key. IsPlayerAbleToJoinGame
		/// returns false for a name that is already attached, but it ignores case while these keys
		/// do not.
		/// </summary>
		public void AddPlayerToGame( string username, AttachedClient client )
		{
			lock( _attachedClients.SyncRoot )
			{
				_attachedClients.Add( username, client );
			}
		}	

		public  void RemovePlayerFromGame( string username)
		{
			// The game table is locked first, as GetGameInstanceForAttachedClient does.
			lock ( Base_GameServer.GameInstances )
			{
				lock( _attachedClients.SyncRoot )
				{
					_attachedClients.Remove( username );
				}


				// When the last client leaves, the game is removed from the global table by its
				// GameID, still inside the GameInstances lock.
				if ( _attachedClients.Count == 0 )			
					Base_GameServer.GameInstances.Remove( GameID );
			}
		}

		/// <summary>
		/// The packet holds, in order, the message type, the message number, the key, the action
		/// string and the confirmation string. One packet goes to every recipient and is disposed
		/// after the loop. The sender is skipped by username, so any attached client with the same
		/// name is skipped too.
		/// </summary>
		public void SendGameActionToAllOtherPlayersInGame( AttachedClient attachedClient, int gameMessageNumber, string key, string gameActionString, string gameStateConfirmationString, Server gameServer )
		{

			NetworkPacket packetToSend = new NetworkPacket();
			packetToSend.Write( GameMessageType.GameAction );
			packetToSend.Write( gameMessageNumber );
			packetToSend.Write( key );
			packetToSend.Write( gameActionString );
			packetToSend.Write( gameStateConfirmationString );

			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient ac in _attachedClients.Values )
				{
					// If this attached client is not the sender, send
					// the data to him...
					if ( attachedClient.Username.ToLower() != ac.Username.ToLower() )
						gameServer.SendTo( ac.PlayerID, packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed );
				}
			}

			packetToSend.Dispose();
		}

		/// <summary>
		/// This does not update _stateCache, so a late joiner gets only what AddOrUpdateStateCache
		/// has stored.
		/// </summary>
		public void SendStateStringToAllOtherPlayersInGame( AttachedClient attachedClient, string key, string stateString, Server gameServer )
		{
			NetworkPacket packetToSend = new NetworkPacket();
			packetToSend.Write( GameMessageType.SendStateString );
			packetToSend.Write( key );
			packetToSend.Write( stateString );

			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient ac in _attachedClients.Values )
				{
					// If this attached client is not the sender, send
					// the data to him...
					if ( attachedClient.Username.ToLower() != ac.Username.ToLower() )
						gameServer.SendTo( ac.PlayerID, packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed );
				}
			}

			packetToSend.Dispose();

		}

		/// <summary>
		/// Sends one packet per cached key while holding the cache lock. Hashtable gives no set
		/// order, so keys arrive in no fixed sequence.
		/// </summary>
		public void SendAllStateStringsToNewPlayer( AttachedClient attachedClient, Server gameServer )
		{

			lock( _stateCache.SyncRoot )
			{
				foreach ( string key in _stateCache.Keys )
				{
					NetworkPacket packetToSend = new NetworkPacket();
					packetToSend.Write( GameMessageType.SendStateString );
					packetToSend.Write( key  );
					packetToSend.Write( (string)_stateCache[ key ] );

					gameServer.SendTo( attachedClient.PlayerID, packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed );

					packetToSend.Dispose();
				}
			}
		}

		/// <summary>
		/// The caller keeps ownership of the packet, and it is not disposed here.
		/// </summary>
		public void SendPacketToPlayer( AttachedClient attachedClient, NetworkPacket __packetToSend, Server gameServer )
		{
			lock( _attachedClients.SyncRoot )
			{
				gameServer.SendTo( attachedClient.PlayerID, __packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed );
			}
		}

		/// <summary>
		/// A failed send to one client is swallowed so the rest still get the packet. The caller
		/// disposes the packet.
		/// </summary>
		public void SendPacketToAllConnectedPlayersInGame( NetworkPacket __packetToSend, Server gameServer )
		{
			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient attachedClient in _attachedClients.Values )
				{
					
					try
					{
						gameServer.SendTo( attachedClient.PlayerID, __packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed );
					}
					catch( Exception )
					{						
					}					
				}
			}
		}

		/// <summary>
		/// Same as the method above but skips the sender by username. Unlike
		/// SendGameActionToAllOtherPlayersInGame, this catches errors from each send.
		/// </summary>
		public void SendPacketToAllOtherConnectedPlayersInGame(AttachedClient attachedClient, NetworkPacket __packetToSend, Server gameServer)
		{
			lock(_attachedClients.SyncRoot)
			{
				foreach(AttachedClient ac in _attachedClients.Values)
				{					
					//If this attached client is not the sender, send the data to him
					if(attachedClient.Username.ToLower() != ac.Username.ToLower())
					{
						try
						{
							gameServer.SendTo(ac.PlayerID, __packetToSend, 0, SendFlags.NoLoopback | SendFlags.Guaranteed);
						}
						catch(Exception)
						{						
						}					
					}
				}
			}
		}

		/// <summary>
		/// Only the first attached client whose UserID matches is used. If that client is an
		/// Observer, no flag is set, and an unknown userID changes nothing.
		/// </summary>
		public void PlayerDeclaredEndTurn( int userID )
		{
			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient ac in _attachedClients.Values )
				{
					if ( ac.UserID == userID )
					{
						if ( ac.ClientRole == ClientRole.Challenger )
							_challengerDeclaredEndTurn = true;

						else if ( ac.ClientRole == ClientRole.Challengee )
							_challengeeDeclaredEndTurn = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Returns true when the caller is the challenger and the challengee has declared, or the
		/// other way round. Example: the challengee declares, then the challenger (userID 7) asks
		/// and gets true. The flags are then cleared, so asking again returns false.
		/// </summary>
		public bool OtherPlayerConfirmedEndTurn( int userID )
		{
			bool returnValue = false;
			lock( _attachedClients.SyncRoot )
			{
				foreach ( AttachedClient ac in _attachedClients.Values )
				{
					if ( ac.UserID == userID &&
						ac.ClientRole == ClientRole.Challenger &&
						_challengeeDeclaredEndTurn )
						returnValue = true;
					else if ( ac.UserID == userID &&
						ac.ClientRole == ClientRole.Challengee &&
						_challengerDeclaredEndTurn )
						returnValue = true;
				}
			}

			// The flags reset here even when userID matches no attached client.
			_challengerDeclaredEndTurn = false;
			_challengeeDeclaredEndTurn = false;
			return returnValue;
		}
			
		/// <summary>
		/// Order: the other players are told first, while this client is still attached, though it
		/// is skipped by name. Then the player is removed from the game, which may delete the game,
		/// then from the server's client table, and last the connection is destroyed.
		/// </summary>
		public void NukePlayer(AttachedClient attachedClient, bool notifyOtherPlayers, Server gameServer)
		{
			//Notify other players via leave game message

			if (notifyOtherPlayers)
			{
				NetworkPacket leaveGameMessage = new NetworkPacket();
				leaveGameMessage.Write(GameMessageType.PlayerLoggedOff);
				leaveGameMessage.Write(attachedClient.Username);

				SendPacketToAllOtherConnectedPlayersInGame(attachedClient, leaveGameMessage, gameServer);
				leaveGameMessage.Dispose();
			}
			
			//Remove player from this server game instance 
			RemovePlayerFromGame(attachedClient.Username);

			// The server-wide client table is keyed by username, like this game's own table.
			Base_GameServer.AttachedClients.Remove(attachedClient.Username);			

			// Passed to DestroyClient as its packet argument with nothing written to it, and
			// disposed whether or not the call fails.
			NetworkPacket dummyPacket = new NetworkPacket();
			try
			{
				gameServer.DestroyClient(attachedClient.PlayerID, dummyPacket);
			}
			catch
			{
				// A failure here is logged and not rethrown, so the player stays removed from both
				// tables.
				Base_GameServer.BaseGameServer.LogMessage( "ERROR:  We tried to destroy a client (PlayerID=" + attachedClient.PlayerID + ", but we encountered an error."  );
			}
			dummyPacket.Dispose();
		}
	}
}
