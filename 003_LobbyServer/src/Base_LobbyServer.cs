using System;
using Microsoft.DirectX.DirectPlay;

using LobbyServer;
using SI_MiddleTier;

public class Base_LobbyServer
{
	// Server address and port.
	public const string LobbyServerAddress = "127.0.0.1";
	public const int LobbyServerPort = 1337;

	// Our LAN game session GUID.
	public const string LobbyServerGuid = "{CF102364-2677-4a22-9009-BC86CF368A06}";
	private const string _dbServerName = "lobbydb.example";
	private const string _dbName = "telvalix2";

	// Private vars. for internal use
	private Server _lobbyServer;
	private MiddleTier _dbquery = null;
	public PlayerList _playerList = new PlayerList();
	private int _gameTypeID = 1;

	// constructor.
	public Base_LobbyServer()
	{
		// Hosting starts before the middle tier is created, so if Host throws, the constructor
		// throws with no database object opened and nothing to dispose.
		StartServer();

		// setup a middle tier object...
		this._dbquery = new MiddleTier(_dbName);
		int[] gameTypeIDs = null;
		string[] gameTypeNames = null;
		int howManyGameTypes = _dbquery.GetGameTypeIDs(out gameTypeIDs, out gameTypeNames);

		// The match ignores case and the first matching name wins; if no game type matches, or the
		// count is zero, _gameTypeID keeps its default of 1.
		for(int i=0; i<howManyGameTypes; i++)
			if(gameTypeNames[i].ToLower() == "land of legends")
			{
				_gameTypeID = gameTypeIDs[i];
				break;
			}
	}

	public virtual void Dispose()
	{
		if(_dbquery != null)
			_dbquery.Dispose();
	}

	#region [ Data Accessor Methods ]
	
	// Adds a player to the list of logged in players.
	public virtual void AddUser(PlayerObject playerToAdd)
	{
		this._playerList.Players.Add(playerToAdd.Username, playerToAdd);
	}

	public virtual PlayerObject RemoveUser(int playerID)
	{
		// Returning right after Remove matters: the enumerator of a collection that was changed
		// must not be advanced. Null is returned when no player has this ID.
		foreach (string username in this._playerList.Players.Keys)
		{
			PlayerObject user = (PlayerObject)this._playerList.Players[username];
			if (user.PlayerID == playerID)
			{
				this._playerList.Players.Remove(username);
				return user;
			}
		}
		
		return null;
	}

	public void SendUserListToClient(int playerIDToUpdate)
	{
		NetworkPacket packet = new NetworkPacket();
		// Layout: message type, then for each player its ID, username, rating and rank. No count
		// comes before the entries, so the receiver can only tell where they end from the packet
		// length. An empty list sends only the message type.
		packet.Write(LobbyMessageType.CurrentUserList);

		foreach (string username in this._playerList.Players.Keys)
		{
			PlayerObject user = (PlayerObject)this._playerList.Players[username];

			packet.Write(user.PlayerID);
			packet.Write(user.Username);
			packet.Write(user.PlayerRating);
			packet.Write(user.PlayerRank);
		}
		this._lobbyServer.SendTo(playerIDToUpdate, packet, 0, (SendFlags.NoComplete | SendFlags.Guaranteed));
	}

	#endregion

	// Instantiates a new server object and hosts.
	public void StartServer()
	{
		// Create new server object
		_lobbyServer = new Server();

		// Create the address so clients know what to connect to.
		Address sessionAddress = new Address();

		// Set address to TCP/IP.
		sessionAddress.ServiceProvider = Address.ServiceProviderTcpIp;
		sessionAddress.AddComponent(Address.KeyPort, LobbyServerPort);

		// Specify the session (or lobby) properties.
		ApplicationDescription dpApplicationDescription = new ApplicationDescription();

		// Application description flags.
		dpApplicationDescription.Flags = (SessionFlags.ClientServer | SessionFlags.NoDpnServer);

		// An application Guid identifying our unique session type.
		dpApplicationDescription.GuidApplication = new Guid(LobbyServerGuid);

		// Session description data.
		dpApplicationDescription.SessionName = "Session Description";

		// Try to host a session.
		try 
		{
			_lobbyServer.Host(dpApplicationDescription, sessionAddress); 
		}
		catch (InvalidDeviceAddressException) 
		{
			throw;
		}

		WriteTextToChatArea("Server has started.");

		// Respond to Receive and PlayerDestroyed events from the server object.
		_lobbyServer.Receive += new Microsoft.DirectX.DirectPlay.ReceiveEventHandler(DataReceive);
		_lobbyServer.PlayerDestroyed += new Microsoft.DirectX.DirectPlay.PlayerDestroyedEventHandler(PlayerLeft);
	}

	public void HandleSynchForLoggedInUser(PlayerObject loggingInPlayer)
	{
		// The player is added before the user list is sent, so that list includes the new player.
		this.AddUser(loggingInPlayer);
		NetworkPacket synchToLoggedInUser = new NetworkPacket();
		synchToLoggedInUser.Write(LobbyMessageType.LoginSuccess);
		// This is the database user ID, not the session player ID used as the send target.
		synchToLoggedInUser.Write(loggingInPlayer.UserID);
		_lobbyServer.SendTo(loggingInPlayer.PlayerID, synchToLoggedInUser, 0,
			(SendFlags.Guaranteed | SendFlags.NoLoopback | SendFlags.NoComplete));
		this.SendUserListToClient(loggingInPlayer.PlayerID);

		this.WriteTextToChatArea(loggingInPlayer.Username + " successfully logged in...");
	}

	// Boots a player.
	public virtual void KickPlayer(PlayerObject playerToKick)
	{
		// The ID is read first because RemoveUser drops the player from the list, and the ID is
		// still needed for the sends that follow.
		int playerID = playerToKick.PlayerID;

		// Remove him from our list of Players.
		this.RemoveUser(playerID);

		// close it down...
		this.WriteTextToChatArea(playerToKick.Username + " was booted...");

		NetworkPacket packet = new NetworkPacket();
		packet.Write(LobbyMessageType.ServerKick);
					
		// tell the player that they've been booted...
		_lobbyServer.SendTo(playerID, packet, 0, SendFlags.NoComplete | SendFlags.Guaranteed);

		// Kick the player off the server.
		_lobbyServer.DestroyClient(playerID, packet);
		packet.Dispose();
		
		// tell all the other players that someone logged off...
		this._tellAllPlayersAboutUserLogoff(playerID, playerToKick.Username);
	}

	// Helper function to create a new player object...
	private PlayerObject _createPlayerObjectForPlayer(int playerID, string username, int userID)
	{
		// the default values for rating/rank...
		int playerRank = 0;
		int playerRating = 0;

		// grab the stats for the user from the db...
		string[] playerStats = this._dbquery.GetPlayerStats(userID);
		// With no stats, rank and rating stay 0. int.Parse throws if an entry is not a number.
		if(playerStats != null && playerStats.Length > 0)
		{
			playerRank = int.Parse(MiddleTier.GetPlayerStatEntry(playerStats, "rank"));
			playerRating = int.Parse(MiddleTier.GetPlayerStatEntry(playerStats, "rating"));
		}

		// The constructor takes rating before rank, the reverse of the order the stats are read
		// in.
		PlayerObject playerObject = new PlayerObject(playerID, username, playerRating, playerRank, userID);
		return playerObject;
	}

	// Default implementation which you should override!
	public virtual void WriteTextToChatArea(string textToWrite)
	{
		// This does nothing here. Subclasses override it to show server activity.
		return;
	}

	private void _tellAllPlayersAboutUserLogoff(int playerID, string username)
	{
		NetworkPacket packet = new NetworkPacket();
		packet.Write(LobbyMessageType.UserLogoff);
		// these two aren't particularly critical and will be synched up on next pull....
		packet.Write(playerID);
		packet.Write(username);

		// tell all the other connected players...	
		try
		{
			// Target 0 sends to every player in the session. Exceptions are swallowed so a failed
			// broadcast cannot abort a kick or a logoff, and the packet is still disposed.
			_lobbyServer.SendTo(0, packet, 0, (SendFlags.NoComplete | SendFlags.Guaranteed));
		}
		catch
		{
		}
		packet.Dispose();
	}

	private enum challengedPlayerStatus
	{
		PlayerNotLoggedOn = 0,
		AlreadyChallenged,
		AlreadyChallenging,
		OkayToChallenge
	}

	/// <summary>
	/// Checks run in this order: logged in, then already being challenged, then already challenging
	/// someone. The first one that holds decides the result.
	/// </summary>
	private challengedPlayerStatus _canPlayerAcceptChallenge(string challengedPlayerUsername)
	{
		if(_playerList.Players.ContainsKey(challengedPlayerUsername))
		{
			// see if we find the player in the list of ChallengeInfo's...
			if(ChallengeInfo.isPlayerAlreadyBeingChallenged(challengedPlayerUsername)) // guy is already being challenged
				return challengedPlayerStatus.AlreadyChallenged;
			
			// see if he's challenging someone else (only let one pending outstanding challenge at a time for each player)...
			if(ChallengeInfo.isPlayerAlreadyChallengingSomeone(challengedPlayerUsername))
				return challengedPlayerStatus.AlreadyChallenging;

			// otherwise he's fair game!
			return challengedPlayerStatus.OkayToChallenge;
		}
		
		// otherwise he's not logged in...
		return challengedPlayerStatus.PlayerNotLoggedOn;
	}

	// Sends reject challenge message to the challenger!..
	private void _rejectChallenge_AlreadyChallenged(int challengingPlayerID,  string challengedUserName)
	{
		NetworkPacket packet = new NetworkPacket();
		packet.Write(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);

		this.WriteTextToChatArea(this._playerList.GetPlayerByID(challengingPlayerID).Username +
			" tried to challenge " + challengedUserName + " but that player is already being challenged.");

		_lobbyServer.SendTo(challengingPlayerID, packet, 0,
			(SendFlags.NoComplete | SendFlags.Guaranteed));
		packet.Dispose();
	}

	// Sends reject challenge message to the challenger!..
	private void _rejectChallenge_AlreadyChallenging(int challengingPlayerID, string challengedUserName)
	{
		NetworkPacket packet = new NetworkPacket();
		packet.Write(LobbyMessageType.ChallengeTargetAlreadyChallenging);

		this.WriteTextToChatArea(this._playerList.GetPlayerByID(challengingPlayerID).Username +
			" tried to challenge " + challengedUserName + " but that player is already challenging someone else.");

		_lobbyServer.SendTo(challengingPlayerID, packet, 0,
			(SendFlags.NoComplete | SendFlags.Guaranteed));
		packet.Dispose();
	}

	// Sends reject challenge message to the challenger!..
	private void _rejectChallenge_TargetNotLoggedIn(int challengingPlayerID, string challengedUserName)
	{
		NetworkPacket packet = new NetworkPacket();
		packet.Write(LobbyMessageType.ChallengeTargetNotLoggedIn);

		this.WriteTextToChatArea(this._playerList.GetPlayerByID(challengingPlayerID).Username +
			" tried to challenge " + challengedUserName + " + but they weren't logged in.");

		_lobbyServer.SendTo(challengingPlayerID, packet, 0,
			(SendFlags.NoComplete | SendFlags.Guaranteed));
		packet.Dispose();
	}

	//This function handles incoming messages from clients.
	private void DataReceive(object sender, Microsoft.DirectX.DirectPlay.ReceiveEventArgs e)
	{
		// grab the actual network packet...
		NetworkPacket dataPacket = e.Message.ReceiveData;
		
		// create a new nwpak in case we need it
		NetworkPacket responsePacket = null;

		// Determine the type of message that was sent.
		LobbyMessageType messageType = (LobbyMessageType)e.Message.ReceiveData.Read(typeof(LobbyMessageType));

		// make the data access threadsafe...
		lock(this)
		{
			switch (messageType)
			{
				// A NEW user has connected to the server and provided us with their username for the first time...
				case LobbyMessageType.Login:
					int sendingPlayerID = e.Message.SenderID;
					string username = e.Message.ReceiveData.ReadString();
					string password = e.Message.ReceiveData.ReadString();

					this.WriteTextToChatArea(username + " is trying to log in.");

					// make sure he's not already logged in... 
					if(_playerList.Players.ContainsKey(username))
					{
						// deny the login...
						responsePacket = new NetworkPacket();
						responsePacket.Write(LobbyMessageType.LoggedInAlready);
						_lobbyServer.SendTo(sendingPlayerID, responsePacket, 0, SendFlags.Guaranteed | SendFlags.NoComplete);
						responsePacket.Dispose();
						return;
					}

					// default the user id...
					int userID = -1;

					// try to authenticate the user as a valid player...
					LobbyMessageType authResponse = this._dbquery.AuthenticateUser(username, password, true, out userID);

					// The branch is chosen by userID, not by authResponse. -1 and 0 are
					// rejections, and authResponse is sent back as the reason. Any other value
					// counts as authenticated.
					switch(userID)
					{
						case(-1):  // username doesn't exist
						case(0):
						{
							this.WriteTextToChatArea(username + " was rejected for " + authResponse.ToString() + "...");
							
							// deny the login...
							responsePacket = new NetworkPacket();
							responsePacket.Write(authResponse);
							_lobbyServer.SendTo(sendingPlayerID, responsePacket, 0, SendFlags.Guaranteed | SendFlags.NoComplete);
							responsePacket.Dispose();
						}
							break;

						// this means he's authenticated...
						default:
						{
							// The session ID from the sender becomes PlayerID, and the database
							// userID is kept alongside it.
							PlayerObject loggingInPlayer = this._createPlayerObjectForPlayer(sendingPlayerID, username, userID);
							// The new player gets LoginSuccess and the user list before everyone
							// is told about the logon.
							this.HandleSynchForLoggedInUser(loggingInPlayer);

							// tell everyone else that he joined...
							responsePacket = new NetworkPacket();
							responsePacket.Write(LobbyMessageType.UserLogon);
							responsePacket.Write(loggingInPlayer.PlayerID);
							responsePacket.Write(loggingInPlayer.Username);
							responsePacket.Write(loggingInPlayer.PlayerRating);
							responsePacket.Write(loggingInPlayer.PlayerRank);
							_lobbyServer.SendTo(0, responsePacket, 0, SendFlags.Guaranteed | SendFlags.NoComplete);
							responsePacket.Dispose();

						}
							break;
					}
	
					break;
				
				// Broad cast a received message to all connected clients.
				case LobbyMessageType.MessageToAll:
					sendingPlayerID = e.Message.SenderID;
					string chatMessage = e.Message.ReceiveData.ReadString();
					// Chat from a sender who is not logged in is dropped with no reply.
					if(!this._playerList.PlayerIDExists(sendingPlayerID))
						break;
					responsePacket = new NetworkPacket();
					responsePacket.Write(LobbyMessageType.MessageToAll);
					responsePacket.Write(sendingPlayerID);
					responsePacket.Write(chatMessage);
					this.WriteTextToChatArea(this._playerList.GetPlayerByID(sendingPlayerID).Username + ":  " + chatMessage);

					// Send to all players in the session.  The First parameter is 0, which means this message is going to all players.
					_lobbyServer.SendTo(0, responsePacket, 0, (SendFlags.NoComplete | SendFlags.Guaranteed));
					responsePacket.Dispose();
					break;

				// send private chat...
				case LobbyMessageType.MessageToUser:
					sendingPlayerID = e.Message.SenderID;
					username = e.Message.ReceiveData.ReadString();
					chatMessage = e.Message.ReceiveData.ReadString();
					
					// see if the player that's destination for this chat exists (and the sender is logged in)...
					if(_playerList.Players.ContainsKey(username) && this._playerList.PlayerIDExists(sendingPlayerID))
					{
						// see who he is...
						PlayerObject targetChatGuy = (PlayerObject)_playerList.Players[username];
						int targetPlayerID = targetChatGuy.PlayerID;
						
						// send the chat...
						responsePacket = new NetworkPacket();
						responsePacket.Write(LobbyMessageType.MessageToUser);
						responsePacket.Write(sendingPlayerID);
						responsePacket.Write(chatMessage);
						
						this.WriteTextToChatArea(this._playerList.GetPlayerByID(sendingPlayerID).Username + ":  " + chatMessage);

						_lobbyServer.SendTo(targetPlayerID, responsePacket, 0, (SendFlags.NoComplete | SendFlags.Guaranteed));
						responsePacket.Dispose();
					}
					break;

				// a user has attempted to challenge another user...
				case LobbyMessageType.ChallengePlayerToGame:
				{
					sendingPlayerID = e.Message.SenderID;

					string challengedUsername = e.Message.ReceiveData.ReadString();
					int gameType			  = (int)e.Message.ReceiveData.Read(typeof(int));
					bool isRated			  = (bool)e.Message.ReceiveData.Read(typeof(bool));
						

					// see if the challengee is being challenged already...
					switch(this._canPlayerAcceptChallenge(challengedUsername))
					{
						#region[ reject if the player isn't logged in, already challenged, or already challenging someone else ]
						// reject - already challenged
						case(challengedPlayerStatus.AlreadyChallenged):
							this._rejectChallenge_AlreadyChallenged(sendingPlayerID, challengedUsername);
							break;

						// reject - already challenging someone
						case(challengedPlayerStatus.AlreadyChallenging):
							this._rejectChallenge_AlreadyChallenging(sendingPlayerID, challengedUsername);
							break;

						// reject - player not logged in 
						case(challengedPlayerStatus.PlayerNotLoggedOn):
							this._rejectChallenge_TargetNotLoggedIn(sendingPlayerID, challengedUsername);
							break;
						#endregion 

						// otherwise we're cool!..
						case(challengedPlayerStatus.OkayToChallenge):
						{
							// grab the challenged player (we know he's there because we just checked above)...
							PlayerObject challengedPlayer = (PlayerObject)this._playerList.Players[challengedUsername];
							int challengedPlayerID = challengedPlayer.PlayerID;
							PlayerObject challengingPlayer = this._playerList.GetPlayerByID(sendingPlayerID);

							// the challenger has only one pending outstanding challenge at a time too...
							if(ChallengeInfo.isPlayerAlreadyChallengingSomeone(challengingPlayer.Username))
							{
								this._rejectChallenge_AlreadyChallenged(sendingPlayerID, challengedUsername);
								break;
							}
							
							// construct packet and send down to the other player...
							responsePacket = new NetworkPacket();
							responsePacket.Write(LobbyMessageType.ChallengePlayerToGame);
							responsePacket.Write(challengingPlayer.Username);
							responsePacket.Write(gameType);
							responsePacket.Write(isRated);

							_lobbyServer.SendTo(challengedPlayerID, responsePacket, 0, SendFlags.Guaranteed | SendFlags.NoComplete);
							responsePacket.Dispose();
							
							// add the challenge to our list of challenges...
							ChallengeInfo ci = new ChallengeInfo(challengingPlayer, challengedPlayer);
							// Challenges are keyed by the challenger's lowercased username, which
							// allows one pending challenge per challenger. Every Remove must use
							// the same lowercased key.
							ChallengeInfo.Challenges.Add(challengingPlayer.Username.ToLower(), ci);

							// write some debug messages...
							this.WriteTextToChatArea(challengingPlayer.Username + " is challenging " + challengedPlayer.Username + " to a game.");
						}
							break;
					}
				}
					break;

				// received a 'decline challenge' message from a client		
				case LobbyMessageType.ChallengeDenied:
				{
					sendingPlayerID = e.Message.SenderID;

					// get the challenge object, if it exists...
					PlayerObject challengingPlayer		   = ChallengeInfo.GetChallengingPlayerFromChallengedPlayer(this._playerList.GetPlayerByID(sendingPlayerID).Username);
					
					// we found the challenge...
					if(challengingPlayer != null) 
					{
					    // send the reject message to the guy who sent the original challenge...
						responsePacket = new NetworkPacket();
						responsePacket.Write(LobbyMessageType.ChallengeDenied);
				
						_lobbyServer.SendTo(challengingPlayer.PlayerID, responsePacket, 0, 
							SendFlags.Guaranteed | SendFlags.NoComplete);
						responsePacket.Dispose();

						// remove the challenge from the list...
						ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());
				
						this.WriteTextToChatArea(this._playerList.GetPlayerByID(sendingPlayerID).Username + " is declining a challenge from " +
							challengingPlayer.Username + ".");
					}
					else
						this.WriteTextToChatArea(this._playerList.GetPlayerByID(sendingPlayerID).Username + " is declining a challenge, " +
							"but we couldn't find their challenge!  THIS IS BAD");
				}
					break;

				// received an 'accept challenge' message from a client...
				case LobbyMessageType.ChallengeAccepted:
				{
					sendingPlayerID = e.Message.SenderID;

					PlayerObject challengedPlayer = this._playerList.GetPlayerByID(sendingPlayerID); 
					PlayerObject challengingPlayer = ChallengeInfo.GetChallengingPlayerFromChallengedPlayer(this._playerList.GetPlayerByID(sendingPlayerID).Username);		

					// If no challenge is found, no game is created and nobody is notified.
					if(challengingPlayer == null) 
					{
						// uh oh - we can no longer find the challenge.  Means that the challenging guy disco'ed...
						ChallengeInfo.Challenges.Remove(challengedPlayer.Username.ToLower());
						return;
					}
					if(challengedPlayer == null)
					{
						// other guy wants to accept the challenge, but we can't find the challenger...bad times.
						ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());
						return;
					}
					
					// pull up the game id, accept the game in the db, and send out the messages...
					int newGameID = this._dbquery.CreateNewGame(challengingPlayer.UserID, challengedPlayer.UserID,
						this._gameTypeID, false);

					// send down to challengingPlayer...
					responsePacket = new NetworkPacket();
					responsePacket.Write(LobbyMessageType.ChallengeAccepted);
					responsePacket.Write(newGameID);
					// Both players get the same game ID, and the role tells them apart.
					responsePacket.Write(ClientRole.Challenger);
				
					_lobbyServer.SendTo(challengingPlayer.PlayerID, responsePacket, 0, 
						SendFlags.Guaranteed | SendFlags.NoComplete);
					responsePacket.Dispose();

					// send down to challengedPlayer...
					responsePacket = new NetworkPacket();
					responsePacket.Write(LobbyMessageType.ChallengeAccepted);
					responsePacket.Write(newGameID);
					responsePacket.Write(ClientRole.Challengee);
				
					_lobbyServer.SendTo(challengedPlayer.PlayerID, responsePacket, 0, 
						SendFlags.Guaranteed | SendFlags.NoComplete);
					responsePacket.Dispose();

					// remove the challenge from the list of pending challenges...
					ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());

					this.WriteTextToChatArea(this._playerList.GetPlayerByID(sendingPlayerID).Username + " has accepted a challenge " +
						"from " + challengingPlayer.Username + ".");
				}
					break;

				case LobbyMessageType.ChallengeAlreadyIssuedToPlayer:
					
					break;
				
				case LobbyMessageType.Status:
					break;
			}
		}
	}

	// see if we lost a player...			
	private void PlayerLeft(object sender, Microsoft.DirectX.DirectPlay.PlayerDestroyedEventArgs e)
	{
		// the same lock as DataReceive...
		lock(this)
		{
			if(this._playerList.PlayerIDExists(e.Message.PlayerID))
			{
				PlayerObject playerToRemove = this._playerList.GetPlayerByID(e.Message.PlayerID);
				string playerName = playerToRemove.Username;
				this.WriteTextToChatArea(playerName + " has logged off.");

				// his challenges, made or received, go with him...
				ChallengeInfo challenge;
				// This loop ends only when GetChallengeForPlayer returns null, so CancelChallenge
				// must remove the challenge it is given or the loop never exits.
				while((challenge = ChallengeInfo.GetChallengeForPlayer(playerName)) != null)
					ChallengeInfo.CancelChallenge(challenge);
		
				// The player is removed only after his challenges are cancelled, while his name is
				// still at hand.
				this.RemoveUser(e.Message.PlayerID);
				// The logoff broadcast is skipped when nobody is left in the list.
				if(this._playerList.Players.Count > 0)
					this._tellAllPlayersAboutUserLogoff(e.Message.PlayerID, playerName);
			}
		}
	}

	// shut down and release resources...
	public virtual void ShutDown()
	{
		// The network server is disposed before Dispose releases the middle tier.
		this._lobbyServer.Dispose();
		this.Dispose();
	}
}
