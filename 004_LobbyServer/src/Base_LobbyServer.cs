/*
 * Runs a DirectPlay lobby server that checks clients against a database at login, relays chat and
 * preference messages, brokers one-to-one game challenges, and keeps a copy of the list of players
 * currently inside a separate game server. Incoming lobby traffic arrives in DataReceive, which
 * dispatches on the leading LobbyMessageType under a lock on the instance that PlayerLeft also
 * takes, and answers through _sendMessageToClient. Logged-in players are held in _playerList keyed
 * by username, while open challenges sit in the static ChallengeInfo.Challenges keyed by the
 * lowercased challenger name. StartServer must run before any traffic. The first lobby message
 * that runs to the end of DataReceive starts a background thread that connects to the game server
 * as a DirectPlay client, and a dropped session starts that connection loop again.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectPlay;
using SI_MiddleTier;
using LobbyServer;

public class Base_LobbyServer
{

    public const string LobbyServerAddress = "127.0.0.1";
    /// <summary>
    /// TCP port the lobby hosts on in StartServer; clients must connect to this port.
    /// </summary>
    public const int LobbyServerPort = 1337;
    /// <summary>
    /// Application GUID given to the hosted session; a connecting DirectPlay client must name the
    /// same GUID in its application description to join.
    /// </summary>
    public const string LobbyServerGuid = "{CF102364-2677-4a22-9009-BC86CF368A06}";
    private const string _dbServerName = "203.0.113.54";
    private const string _dbName = "telvalix";
    /// <summary>
    /// Target of the outgoing game-server connection: the address is parsed in
    /// _connectToGameServerAndShakeHands, and the port and GUID are passed on to
    /// _connectToGameServer.
    /// </summary>
    public const string GameServerAddress = "127.0.0.1";
    public const int GameServerPort = 21337;
    public const string GameServerGuid = "{CF102364-2677-4a22-9009-BC86CF368A07}";

    /// <summary>
    /// Timeout argument passed to every SendTo made through _sendMessageToClient in this class.
    /// </summary>
    public const int PacketTimoutDuration = 60;

    /// <summary>
    /// The hosting DirectPlay server. It is created in StartServer, so every send, kick and
    /// ShutDown depends on StartServer having run first.
    /// </summary>
    private Microsoft.DirectX.DirectPlay.Server _lobbyServer;
    /// <summary>
    /// Database access object. It stays null until _connectDB runs at the end of StartServer, which
    /// is why Dispose checks it before disposing.
    /// </summary>
    private MiddleTier _dbquery = null;
    /// <summary>
    /// Players currently in the lobby, keyed by username. Duplicate-login checks, private messages
    /// and challenge targets are lookups by name, while lookups by DirectPlay player ID go through
    /// PlayerIDExists, GetPlayerByID or the scan in RemoveUser.
    /// </summary>
    public PlayerList _playerList = new PlayerList();
    /// <summary>
    /// Copy of the game server's in-game players. It is cleared and rebuilt each time a
    /// CurrentInGamePlayerList arrives, and both that rebuild and _buildInGamePlayerList lock on
    /// this object.
    /// </summary>
    public PlayerList _playerListInGameServer = new PlayerList();

    /// <summary>
    /// Used only as the game-type argument to CreateNewGame when a challenge is accepted.
    /// </summary>
    private int _gameTypeID = 1;  // fail safed to the default TELVALIX type id.  This gets set in the Database Connect method.

    /// <summary>
    /// Result of _canPlayerAcceptChallenge. DataReceive maps each value other than OkayToChallenge
    /// to its own rejection message for the challenger.
    /// </summary>
    private enum challengedPlayerStatus
    {
        PlayerNotLoggedOn = 0,
        AlreadyChallenged,
        AlreadyChallenging,
        OkayToChallenge
    }

    // To Connect to the GameServer
    private Client _gameServerClient = null;
    /// <summary>
    /// True while a connect loop is running or about to start. DataReceive checks it together with
    /// _connectedToGameServer so that only one connect thread is started, and only
    /// _connectToGameServerAndShakeHands clears it, once it is connected.
    /// </summary>
    private bool _tryingToConnectToGameServer = false;
    /// <summary>
    /// Cleared by _connectComplete or by a failed Connect call. _connectToGameServer polls it to
    /// know when an attempt has finished.
    /// </summary>
    private bool _waitingForResponse = false;
    /// <summary>
    /// Set true only by a ConnectComplete whose result code is Success. The session-terminated
    /// handler resets it, and the retry loop keeps going while it is false.
    /// </summary>
    private bool _connectedToGameServer = false;
    /// <summary>
    /// Second exit condition for the polling loop in _connectToGameServer; only the Connect
    /// exception path sets it back to false.
    /// </summary>
    private bool _inLoop = false;
    

    /// <summary>
    /// Builds the object without hosting anything; StartServer must be called before the server
    /// sends or receives.
    /// </summary>
    public Base_LobbyServer()
    {
    }

    /// <summary>
    /// Hosts at once when doStartServer is true, so any exception StartServer rethrows comes out of
    /// the constructor.
    /// </summary>
    public Base_LobbyServer(bool doStartServer)
    {
        if (doStartServer) StartServer();
    }



    /// <summary>
    /// Releases only the database object. The DirectPlay server is released by ShutDown, and the
    /// game-server client is disposed only when _connectToGameServer replaces it.
    /// </summary>
    public virtual void Dispose()
    {
        if (_dbquery != null) _dbquery.Dispose();
    }


    /// <summary>
    /// Adds the user.
    /// </summary>
    /// <param name="playerToAdd">The player to add.</param>
    public virtual void AddUser(PlayerObject playerToAdd)
    {
        // The key is Username, so callers must make sure that name is not already present. The
        // Login branch checks ContainsKey before it can reach this.
        _playerList.Players.Add(playerToAdd.Username, playerToAdd);
    }


    /// <summary>
    /// Removes a user from the player list.
    /// </summary>
    /// <param name="playerID">The ID of the player to remove.</param>
    public virtual PlayerObject RemoveUser(int playerID)
    {
        // Scans every entry because the list is keyed by username rather than ID. Returning right
        // after Remove means the foreach never advances over the changed key collection. The
        // result is null when no entry has the ID, for example for a player already sent off to a
        // game.
        PlayerObject po;
        foreach (string hashKey in _playerList.Players.Keys)
        {
            po = (PlayerObject)_playerList.Players[hashKey];
            if (po.PlayerID == playerID)
            {
                _playerList.Players.Remove(hashKey);
                return po;
            }
        }

        return null;
    }


    /// <summary>
    /// Sends the user list to client.
    /// </summary>
    /// <param name="playerIDToUpdate">The player ID to update.</param>
    public void SendUserListToClient(int playerIDToUpdate)
    {
        // Packet layout is the message type followed by eight fields per player in a fixed order:
        // ID, name, wins, losses, XP, level, registered flag and preferences. No record count is
        // written, so the reader has to read records until the packet is used up.
        NetworkPacket networkPacket = new NetworkPacket();
        networkPacket.Write(LobbyMessageType.CurrentUserList);
        PlayerObject po;
        foreach (string hashKey in _playerList.Players.Keys)
        {
            po = (PlayerObject)_playerList.Players[hashKey];
            networkPacket.Write(po.PlayerID);
            networkPacket.Write(po.Username);
            networkPacket.Write(po.Wins);
            networkPacket.Write(po.Losses);
            networkPacket.Write(po.XP);
            networkPacket.Write(po.Level);
            networkPacket.Write(po.IsRegisteredUser);
            networkPacket.Write(po.PreferencesString);
        }

        // Sent only to the requesting player; other clients learn of changes through separate
        // UserLogon and UserLogoff broadcasts.
        _sendMessageToClient(playerIDToUpdate, networkPacket, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
        networkPacket.Dispose();
    }


    public void StartServer()
    {
        try
        {
            //Start Server
            _lobbyServer = new Server();

            // TCP/IP service provider with only a port component and no host, so the session is
            // hosted on that port of this machine.
            Address addr = new Address();
            addr.ServiceProvider = Address.ServiceProviderTcpIp;
            addr.AddComponent(Address.KeyPort, LobbyServerPort);

            ApplicationDescription appDesc = new ApplicationDescription();
            // ClientServer makes this the server of a client/server session. NoDpnServer hosts
            // without registering with the DirectPlay enumeration service, so clients must reach
            // the exact port. The game-server connection uses the same flags.
            appDesc.Flags = SessionFlags.ClientServer | SessionFlags.NoDpnServer;
            appDesc.GuidApplication = new Guid(LobbyServerGuid);
            appDesc.SessionName = "Session Description";

            try
            {
                // The inner catch rethrows InvalidDeviceAddressException unchanged, so it reaches
                // the outer catch below and is logged like any other failure.
                _lobbyServer.Host(appDesc, addr);
            }
            catch (InvalidDeviceAddressException)
            {
                throw;
            }
            // Reached only if Host did not throw. The Receive and PlayerDestroyed handlers and the
            // database connection are set up after this point, Receive leading to DataReceive and
            // PlayerDestroyed to PlayerLeft.
            WriteTextToChatArea("Server has started.");
            //Start Server

            //Set Handlers
            _lobbyServer.Receive += new ReceiveEventHandler(DataReceive);
            _lobbyServer.PlayerDestroyed += new PlayerDestroyedEventHandler(PlayerLeft);

            //Next, connect DB
            _connectDB();
        }
        catch (Exception e)
        {
            // Any failure here, including one inside _connectDB, is written to the error file and
            // then rethrown to the caller.
            MiddleTier.RecordExceptionToErrorFile("Lobby Server", e, "Problem in StartServer()");
            throw e;
        }
    }


    private void _connectDB()
    {
        // Only the database name constant is passed; the server-name constant is not used in this
        // class.
        _dbquery = new MiddleTier(_dbName);

        int[] gameTypeIDs = null;
        string[] gameTypeNames = null;
        // Takes the first game type whose lowercased name equals the literal below, so the stored
        // name matches regardless of case. For example, if the second entry matches and its ID is
        // 7, _gameTypeID becomes 7. With zero types or no match, _gameTypeID keeps its initial 1.
        int numGameTypes = _dbquery.GetGameTypeIDs(out gameTypeIDs, out gameTypeNames);
        for (int i = 0; i < numGameTypes; i++)
        {
            if (gameTypeNames[i].ToLower() == "land of legends")
            {
                _gameTypeID = gameTypeIDs[i];
                break;
            }
        }
    }


    /// <summary>
    /// Handles the synch for logged in user.
    /// </summary>
    public void HandleSynchForLoggedInUser(PlayerObject loggingInPlayer)
    {
        // Add user to Local User List
        AddUser(loggingInPlayer);

        //Give the user ID and the XP for the player
        NetworkPacket loginSuccessMessage = new NetworkPacket();
        // The player was added to _playerList just above, so the full user list sent next includes
        // the player's own record. LoginSuccess carries UserID and then XP.
        loginSuccessMessage.Write(LobbyMessageType.LoginSuccess);
        loginSuccessMessage.Write(loggingInPlayer.UserID);
        loginSuccessMessage.Write(loggingInPlayer.XP);
        _sendMessageToClient(loggingInPlayer.PlayerID, loginSuccessMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
        loginSuccessMessage.Dispose();

        //Send User List to User
        SendUserListToClient(loggingInPlayer.PlayerID);

        //Send a complete message
        WriteTextToChatArea(loggingInPlayer.Username + " successfully logged in...");
    }


    public virtual void KickPlayer(PlayerObject playerToKick)
    {
        // Logs the kick, then does a full DestroyPlayer that also broadcasts a logoff to the
        // remaining clients.
        WriteTextToChatArea(playerToKick.Username + " was booted...");
        DestroyPlayer(playerToKick, true);
    }


    private void _sendPlayerOffToGame(PlayerObject playerLeaving, bool sendLogoffMessageToOtherPlayers)
    {
        // Called only from the ChallengeAccepted branch, once for each of the two players.
        this.WriteTextToChatArea(playerLeaving.Username + " is leaving to start a game...");

        this.DestoryPlayerGoingOffToGame(playerLeaving, sendLogoffMessageToOtherPlayers);
    }


    /// <summary>
    /// Removes the player from the lobby list and sends PlayerGoingToGame without destroying the
    /// DirectPlay connection, unlike DestroyPlayer. Because the entry is gone, a later
    /// PlayerDestroyed for this ID finds nothing in PlayerLeft and sends no second logoff.
    /// </summary>
    public void DestoryPlayerGoingOffToGame(PlayerObject playerToDestroy, bool sendLogoffMessageToOtherPlayers)
    {
        //Do it
        int playerID = playerToDestroy.PlayerID;
        RemoveUser(playerID);

        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.PlayerGoingToGame);
        _sendMessageToClient(playerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
        packetToSend.Dispose();

        // Tell The Other People...
        if (sendLogoffMessageToOtherPlayers) this._tellAllPlayersAboutUserLogoff(playerID, playerToDestroy.Username);
    }


    public void DestroyPlayer(PlayerObject playerToDestroy, bool sendLogoffMessageToOtherPlayers)
    {
        // The player is removed before the kick, so the ID no longer appears in user lists. The
        // ServerKick packet is sent normally and is also handed to DestroyClient as the
        // termination data, so it is disposed only after both uses.
        int playerID = playerToDestroy.PlayerID;

        //Do it
        RemoveUser(playerID);


        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.ServerKick);
        _sendMessageToClient(playerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        _lobbyServer.DestroyClient(playerID, packetToSend);
        packetToSend.Dispose();

        // Tell The Other People...
        if (sendLogoffMessageToOtherPlayers) this._tellAllPlayersAboutUserLogoff(playerID, playerToDestroy.Username);
    }

    /// <summary>
    /// Builds multi-line text from the exception's message, target method, source and stack trace,
    /// for display through WriteTextToChatArea.
    /// </summary>
    private string _returnExceptionStringFromException(Exception e)
    {
        string exString = "";
        exString += "Error Message:  " + e.Message + Environment.NewLine + Environment.NewLine;
        exString += "Method:  " + e.TargetSite + Environment.NewLine;
        exString += "Object/App:  " + e.Source + Environment.NewLine + Environment.NewLine;
        exString += "Stack Trace:  " + Environment.NewLine + e.StackTrace;

        return exString;
    }


    private void _logException(Exception e) { _logException(e, ""); }
    /// <summary>
    /// Reports every logged exception twice: through the overridable chat-area output and in the
    /// error file through MiddleTier.
    /// </summary>
    private void _logException(Exception e, string errorInfo)
    {
        string exceptionString = this._returnExceptionStringFromException(e);

        WriteTextToChatArea("*******  WE CAUGHT AN EXCEPTION!!!!  *******");
        WriteTextToChatArea(exceptionString + Environment.NewLine + Environment.NewLine);
        WriteTextToChatArea("MORE INFO:  " + errorInfo);
        WriteTextToChatArea("*************  END EXCEPTION  **************");

        MiddleTier.RecordExceptionToErrorFile("Lobby Server", e, errorInfo);
    }


    private void _sendSystemMessageToAllClients(string _message)
    {
        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.SystemMessage);
        packetToSend.Write(_message);
        // Player ID 0 is DirectPlay's all-players target, so this is a broadcast to every
        // connected client. NoLoopback keeps the server itself from receiving it.
        this._sendMessageToClient(0, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        packetToSend.Dispose();
    }


    private void _sendMessageToClient(int playerIDOfClient, NetworkPacket packetToSend,  int packetTimeoutDuration, SendFlags sendFlags)
    {
        try
        {
            // Send failures are logged and swallowed, so callers always go on to their next step,
            // such as disposing the packet or sending to the second player.
            _lobbyServer.SendTo(playerIDOfClient, packetToSend, packetTimeoutDuration, sendFlags);
        }
        catch(Exception e)
        {
            this._logException(e);
        }
    }


    private PlayerObject _createPlayerObjectForPlayer(int playerID, string username, int userID, string playerPreferences, bool isUsingDemoClient)
    {
        int wins = 0;
        int losses = 0;
        int xp = 0;
        int level = 1;
        bool isRegisteredUser = false;

        // Stats and wins/losses are fetched separately; wins and losses stay 0 unless
        // GetPlayerWinsAndLosses assigns them through the ref arguments.
        string[] cache = _dbquery.GetPlayerStats(userID);
        _dbquery.GetPlayerWinsAndLosses(userID, ref wins, ref losses);

        // Both branches mark the player as registered unless the client reported demo mode; they
        // differ only in where XP comes from. If the "xp" entry does not parse as an int, the
        // exception goes up to DataReceive's inner catch, where it is logged.
        if (cache != null && cache.Length > 0)
        {
            xp = int.Parse(MiddleTier.GetPlayerStatEntry(cache, "xp"));
            isRegisteredUser = true;
            if (isUsingDemoClient) isRegisteredUser = false;
            level = PlayerObject.GetLevelFromXP(xp);
        }
        else
        {
            // With no stats row, XP is 0 and the level is whatever GetLevelFromXP returns for 0.
            xp = 0;
            isRegisteredUser = true;
            if (isUsingDemoClient) isRegisteredUser = false;
            level = PlayerObject.GetLevelFromXP(xp);
        }

        PlayerObject playerObject = new PlayerObject(playerID, username, userID, wins, losses, xp, level, isRegisteredUser, playerPreferences);
        return playerObject;

    }


    /// <summary>
    /// Writes the text to chat area.
    /// </summary>
    /// <param name="textToWrite">The text to write.</param>
    public virtual void WriteTextToChatArea(string textToWrite)
    {
    }


    private void _tellAllPlayersAboutUserLogoff(int playerID, string username)
    {
        // Broadcast packet: type UserLogoff, then the departing player's ID and username.
        NetworkPacket packetToSend = new NetworkPacket();

        packetToSend.Write(LobbyMessageType.UserLogoff);
        packetToSend.Write(playerID);
        packetToSend.Write(username);
        this._sendMessageToClient(0, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        packetToSend.Dispose();
    }


    private Base_LobbyServer.challengedPlayerStatus _canPlayerAcceptChallenge(string challengedPlayerUsername)
    {
        // Checks run in order: absence from the lobby list first, then being a challenge target
        // already, then already challenging someone. Only a logged-in player who passes both
        // challenge checks gets OkayToChallenge.
        if (_playerList.Players.ContainsKey(challengedPlayerUsername))
        {
            if (ChallengeInfo.isPlayerAlreadyBeingChallenged(challengedPlayerUsername))
                return Base_LobbyServer.challengedPlayerStatus.AlreadyChallenged;
            else if (ChallengeInfo.isPlayerAlreadyChallengingSomeone(challengedPlayerUsername))
                return Base_LobbyServer.challengedPlayerStatus.AlreadyChallenging;
            else
                return Base_LobbyServer.challengedPlayerStatus.OkayToChallenge;
        }
        else
        {
            return Base_LobbyServer.challengedPlayerStatus.PlayerNotLoggedOn;
        }
    }


    private void _rejectChallenge_AlreadyChallenged(int challengingPlayerID, string challengedUserName)
    {
        // The challenger is looked up by ID only for the log line, so they must still be in
        // _playerList. The client receives only the message type, with no payload.
        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.ChallengeAlreadyIssuedToPlayer);
        this.WriteTextToChatArea(_playerList.GetPlayerByID(challengingPlayerID).Username + " tried to challenge " + challengedUserName + " but that player is already being challenged.");
        this._sendMessageToClient(challengingPlayerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        packetToSend.Dispose();
    }


    private void _rejectChallenge_AlreadyChallenging(int challengingPlayerID, string challengedUserName)
    {
        // Same shape as the AlreadyChallenged rejection, but it tells the challenger the target
        // has an open challenge of their own.
        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.ChallengeTargetAlreadyChallenging);
        this.WriteTextToChatArea(_playerList.GetPlayerByID(challengingPlayerID).Username + " tried to challenge " + challengedUserName + " but that player is already challenging someone else.");
        this._sendMessageToClient(challengingPlayerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        packetToSend.Dispose();
    }


    private void _rejectChallenge_TargetNotLoggedIn(int challengingPlayerID, string challengedUserName)
    {
        // Sent when the target username is not a key in _playerList; the lookup is by exact key,
        // so a name that differs only in case counts as not logged in.
        NetworkPacket packetToSend = new NetworkPacket();
        packetToSend.Write(LobbyMessageType.ChallengeTargetNotLoggedIn);
        this.WriteTextToChatArea(_playerList.GetPlayerByID(challengingPlayerID).Username + " tried to challenge " + challengedUserName + " + but they weren't logged in.");
        this._sendMessageToClient(challengingPlayerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);

        packetToSend.Dispose();
    }


    private void _notifyPlayerOfCancelledChallenge(int playerID, ChallengeInfo challenge)
    {
        // Sends nothing when the player is no longer in the lobby list, for example one who has
        // already left for a game.
        if (_playerList.PlayerIDExists(playerID))
        {
            NetworkPacket packetToSend = new NetworkPacket();
            packetToSend.Write(LobbyMessageType.ChallengeCancelled);
            this._sendMessageToClient(playerID, packetToSend, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
            packetToSend.Dispose();
        }
    }


    private void _cancelAnyOutstandingChallengesForPlayer(int playerID)
    {
        if (_playerList.PlayerIDExists(playerID))
        {
            PlayerObject notifyingPlayer = _playerList.GetPlayerByID(playerID);

            PlayerObject otherPlayer = null;
            // The challenge is fetched again after each cancellation, so the loop ends only once
            // GetChallengeForPlayer returns null; that depends on CancelChallenge removing the
            // challenge it is given. A player who both challenged someone and was challenged has
            // each challenge cancelled in turn.
            ChallengeInfo challenge = ChallengeInfo.GetChallengeForPlayer(notifyingPlayer.Username);
            while (challenge != null)
            {
                lock (ChallengeInfo.Challenges)
                {
                    // If the leaving player issued this challenge, the other side is the
                    // challenged player, and otherwise the challenger.
                    if (challenge.IsPlayerChallengerInChallenge(notifyingPlayer.Username))
                        otherPlayer = challenge.ChallengedPlayer;
                    else
                        otherPlayer = challenge.ChallengingPlayer;

                    // The other side is notified only if still in the lobby, and the challenge is
                    // cancelled either way.
                    this._notifyPlayerOfCancelledChallenge(otherPlayer.PlayerID, challenge);

                    this.WriteTextToChatArea("Challenge between " + challenge.ChallengingPlayer.Username + " and " + challenge.ChallengedPlayer.Username + " has been cancelled.");
                    ChallengeInfo.CancelChallenge(challenge);

                    challenge = ChallengeInfo.GetChallengeForPlayer(notifyingPlayer.Username);
                }
            }
        }
    }


    private void _connectToGameServerAndShakeHands()
    {
        // Runs either on the thread started at the end of DataReceive or inside the
        // session-terminated handler. It retries every five seconds until a connection succeeds,
        // then clears _tryingToConnectToGameServer so that a later check in DataReceive does not
        // start another loop.
        IPAddress hostaddress = IPAddress.Parse(GameServerAddress);
        while (!this._connectedToGameServer)
        {
            this._connectToGameServer(hostaddress, GameServerPort, GameServerGuid, 15.0d);

            if (!_connectedToGameServer)
            {
                WriteTextToChatArea("Connection to Game Server failed.  Waiting 5 seconds to try again.");
                System.Threading.Thread.Sleep(5000);
            }
        }
        _tryingToConnectToGameServer = false;
    }


    private void _connectToGameServer(IPAddress hostaddress, int GameServerPort, string GameServerGuid, double ServerConnectTimeout)
    {
        WriteTextToChatArea("Attempting to connect to game server...");

        // All three flags are set before the client is built, so a concurrent DataReceive check
        // sees a connection already in progress.
        _inLoop = true;
        _waitingForResponse = true;
        _tryingToConnectToGameServer = true;

        // Any earlier client is disposed first, so each attempt starts with a fresh Client and a
        // fresh set of handlers.
        if (_gameServerClient != null) _gameServerClient.Dispose();
        _gameServerClient = new Client(InitializeFlags.DisableParameterValidation);
        // Hooked for this attempt only and unhooked after the wait; the handler is what clears
        // _waitingForResponse.
        _gameServerClient.ConnectComplete += new ConnectCompleteEventHandler(this._connectComplete);

        Address _localAddress = new Address();
        // Local address with only the TCP/IP provider and no port component, leaving the local
        // port to DirectPlay.
        _localAddress.ServiceProvider = Address.ServiceProviderTcpIp;
        
        // Remote address: the parsed host plus the game server port.
        Address _gameServerAddress = new Address(hostaddress);
        _gameServerAddress.ServiceProvider = Address.ServiceProviderTcpIp;
        _gameServerAddress.AddComponent(Address.KeyPort, GameServerPort);

        ApplicationDescription _gameAppDesc = new ApplicationDescription();
        // The GUID and session flags have to match what the game server hosts with for the
        // connection to be accepted.
        _gameAppDesc.GuidApplication = new Guid(GameServerGuid);
        _gameAppDesc.Flags = SessionFlags.ClientServer | SessionFlags.NoDpnServer;

        try
        {
            // Called without the synchronous connect flag, so the outcome is reported through
            // ConnectComplete rather than by this call returning.
            _gameServerClient.Connect(_gameAppDesc, _gameServerAddress, _localAddress, null, 0);
        }
        catch (Exception)
        {
            // If Connect throws, both loop flags are cleared so the wait below ends at once and
            // the retry loop sees _connectedToGameServer still false.
            WriteTextToChatArea("Encountered an exception on _gameServerClient.Connect(), and don't know why.");
            _inLoop = false;
            _waitingForResponse = false;
        }

        // Polls every 100 ms. There is no time limit in this loop: it exits only when
        // _connectComplete clears _waitingForResponse or the exception path has cleared the flags.
        while (_waitingForResponse && _inLoop)
        {
            Thread.Sleep(100);
        }

        // Removing a new delegate instance works because delegates with the same target and method
        // compare equal, so this detaches the handler hooked above.
        _gameServerClient.ConnectComplete -= new ConnectCompleteEventHandler(this._connectComplete);
    }


    private void _connectComplete(object sender, ConnectCompleteEventArgs e)
    {
        // Sets _connectedToGameServer from the result code; the retry loop reads it once the wait
        // ends.
        if (e.Message.ResultCode != ResultCode.Success)
        {
            _connectedToGameServer = false;
            WriteTextToChatArea("Unable to connect to the Game Server for some reason.");
        }
        else
        {
            _connectedToGameServer = true;
            WriteTextToChatArea("Connected to Game Server.");
        }

        // Receive and SessionTerminated are hooked whatever the result code was;
        // _serverDisconnectFromGameServer detaches them again.
        _gameServerClient.Receive += new ReceiveEventHandler(this._dataReceiveFromGameServer);
        _gameServerClient.SessionTerminated += new SessionTerminatedEventHandler(this._serverDisconnectFromGameServer);

        // Cleared only after the handlers are attached, so the waiting thread resumes with them in
        // place.
        _waitingForResponse = false;

        // Sends InGamePlayerListLogin, a type-only packet, to the game server on the new
        // connection. Any exception from Send is swallowed, and the packet is disposed only on the
        // success path.
        NetworkPacket message = new NetworkPacket();
        message.Write(GameMessageType.InGamePlayerListLogin);
        try
        {
            _gameServerClient.Send(message, 0, SendFlags.Guaranteed | SendFlags.NoLoopback);
            message.Dispose();
        }
        catch
        {
        }
    }


    private void _serverDisconnectFromGameServer(object sender, SessionTerminatedEventArgs e)
    {
        // Runs on the callback of the ended session and blocks it in the reconnect loop until a
        // new connection succeeds.
        this.WriteTextToChatArea("Lost connection to Game Server.  About to launch reconnect attempt...");
        // The old client's handlers are detached before the reconnect disposes and replaces that
        // client.
        _gameServerClient.Receive -= new ReceiveEventHandler(this._dataReceiveFromGameServer);
        _gameServerClient.SessionTerminated -= new SessionTerminatedEventHandler(this._serverDisconnectFromGameServer);

        // Trying is set before connected is cleared, so a DataReceive check in between does not
        // start a second connect thread.
        _tryingToConnectToGameServer = true;
        _connectedToGameServer = false;
        this._connectToGameServerAndShakeHands();
    }


    public void _dataReceiveFromGameServer(object sender, ReceiveEventArgs e)
    {
        NetworkPacket networkPacket = e.Message.ReceiveData;
        // Only CurrentInGamePlayerList is acted on; any other type falls to the default case, and
        // the packet is still disposed.
        GameMessageType messageType = (GameMessageType)networkPacket.Read(typeof(GameMessageType));

        int playerID = 0;
        int userID = 0;
        string userName = "";
        int wins = 0;
        int losses = 0;
        int xp = 0;
        int level = 0;
        bool isRegisteredUser = false;
        string preferencesString = "";
		
        PlayerObject po;
        NetworkPacket outputPacket;

        switch (messageType)
        {
            case GameMessageType.CurrentInGamePlayerList:
                lock (_playerListInGameServer)
                {
                    // The list is cleared and rebuilt inside the lock, so _buildInGamePlayerList
                    // never sees a partly filled list.
                    _playerListInGameServer.Players.Clear();

                    // Records are read until the packet is exhausted. Each has nine fields with
                    // UserID third, one more than the eight-field record the lobby sends on.
                    while (networkPacket.Position < networkPacket.Length)
                    {
                        playerID = (int)networkPacket.Read(typeof(int));
                        userName = networkPacket.ReadString();
                        userID = (int)networkPacket.Read(typeof(int));
                        wins = (int)networkPacket.Read(typeof(int));
                        losses = (int)networkPacket.Read(typeof(int));
                        xp = (int)networkPacket.Read(typeof(int));
                        level = (int)networkPacket.Read(typeof(int));
                        isRegisteredUser = (bool)networkPacket.Read(typeof(bool));
                        preferencesString = networkPacket.ReadString();

                        po = new PlayerObject(playerID, userName, userID, wins, losses, xp, level, isRegisteredUser, preferencesString);
                        // Keyed by username like _playerList.
                        _playerListInGameServer.Players.Add(po.Username, po);
                    } //end inner while
                } //end lock

                this.WriteTextToChatArea("Recieved CurrentInGamePlayerList from Game Server.");
                // After every update the list is broadcast to all lobby clients in the eight-field
                // lobby format, which leaves out UserID.
                outputPacket = _buildInGamePlayerList();
                _sendMessageToClient(0, outputPacket, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                outputPacket.Dispose();
                break;
			
            default:
                break;
        }
        networkPacket.Dispose();
    }


    /// <summary>
    /// Called after a successful login, so the new player gets the current in-game list without
    /// waiting for the next update from the game server.
    /// </summary>
    public void _sendInGamePlayerListToPlayer(int playerID)
    {
        NetworkPacket outputPacket = _buildInGamePlayerList();
        _sendMessageToClient(playerID, outputPacket, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
        outputPacket.Dispose();
    }


    /// <summary>
    /// Same eight-field record layout as SendUserListToClient but under type
    /// CurrentInGamePlayerList. The caller owns the returned packet and must dispose it.
    /// </summary>
    public NetworkPacket _buildInGamePlayerList()
    {
        //compile the player list packet
        NetworkPacket outputPacket = new NetworkPacket();

        //Write the message type
        outputPacket.Write(LobbyMessageType.CurrentInGamePlayerList);

        //build player list cache
        PlayerObject po;
        // Locks the same object the game-server handler locks while it rebuilds the list.
        lock (_playerListInGameServer)
        {
            foreach (string hashKey in _playerListInGameServer.Players.Keys)
            {
                po = (PlayerObject)_playerListInGameServer.Players[hashKey];
                outputPacket.Write(po.PlayerID);
                outputPacket.Write(po.Username);
                outputPacket.Write(po.Wins);
                outputPacket.Write(po.Losses);
                outputPacket.Write(po.XP);
                outputPacket.Write(po.Level);
                outputPacket.Write(po.IsRegisteredUser);
                outputPacket.Write(po.PreferencesString);
            }
        }

        return outputPacket;
    }



    /// <summary>
    /// Handles the messages received from lobby clients.
    /// </summary>
    private void DataReceive(object sender, ReceiveEventArgs e)
    {
        // Holds the name of the case being handled, and is added to both the inner log entry and
        // the outer error-file record.
        string tempAbortStringForExceptionStackReportAt = "";

        try
        {
            // The same packet the cases read from through e.Message.ReceiveData. It is disposed
            // after the lock once the switch finishes or an inner exception has been logged.
            NetworkPacket networkPacket = e.Message.ReceiveData;

            NetworkPacket responseMessage = null;

            // The first field of every lobby message is its type; each case reads the rest in the
            // order the client wrote it.
            LobbyMessageType messageType =
                (LobbyMessageType)e.Message.ReceiveData.Read(typeof(LobbyMessageType));

            int playerID;
            int userID;
            int destinationPlayerID;
            uint challengeLocationOrActionID = 0;
            string username;
            string password, gameName, gameVersion;
            PlayerObject po;

            //demo client and preferences
            bool isUsingDemoClient;
            string playerPreferencesString = "";

            string challengingUserName = "";
            string challengedUsername = "";
            int challengeTurnsPerDay;
            bool isAChallengeGame;


            // Serializes message handling with PlayerLeft, so lobby-list and challenge changes
            // from different DirectPlay callbacks do not interleave.
            lock (this)
            {
              // Exceptions from any case are logged with the branch name and go no further; the
              // outer catch sees only failures outside this block.
              try
              {
                switch (messageType)
                {
                    case LobbyMessageType.Login:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.Login";

                        //Read in Username and Password
                        playerID = e.Message.SenderID;
                        username = e.Message.ReceiveData.ReadString();
                        password = e.Message.ReceiveData.ReadString();
                        gameName = e.Message.ReceiveData.ReadString();
                        gameVersion = e.Message.ReceiveData.ReadString();
                        // Read order is username, password, game name, game version, demo flag,
                        // then an optional preferences string.
                        isUsingDemoClient = (bool)e.Message.ReceiveData.Read(typeof(bool));
                        try
                        {
                            // If the preferences string cannot be read, it falls back to empty and
                            // the login goes on.
                            playerPreferencesString = e.Message.ReceiveData.ReadString();
                        }
                        catch
                        {
                            playerPreferencesString = "";
                        }

                        // The version is checked before anything else. The return leaves
                        // DataReceive at once, which skips the packet Dispose and the game-server
                        // connection check at the end.
                        if (!_dbquery.IsValidGameVersion(gameName, gameVersion))
                        {
                            responseMessage = new NetworkPacket();
                            responseMessage.Write(LobbyMessageType.OutdatedVersion);
                            this._sendMessageToClient(playerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            responseMessage.Dispose();
                            return;
                        }
                        this.WriteTextToChatArea(username + " is trying to log in.");

                        //First check if the player is already logged in
                        if (_playerList.Players.ContainsKey(username))
                        {
                            responseMessage = new NetworkPacket();
                            responseMessage.Write(LobbyMessageType.LoggedInAlready);
                            _sendMessageToClient(playerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            responseMessage.Dispose();
                            return;
                        }

                        userID = -1;
                        // AuthenticateUser returns the message type to send on rejection and
                        // outputs the user ID. An ID of -1 or 0 means rejected, and the returned
                        // type alone is the whole reply.
                        LobbyMessageType response = _dbquery.AuthenticateUser(username, password, true, out userID);

                        switch (userID)
                        {
                            case -1:
                            case 0:
                                //Build return message					
                                this.WriteTextToChatArea(username + " was rejected for " + response + "...");
                                responseMessage = new NetworkPacket();
                                responseMessage.Write(response);
                                this._sendMessageToClient(playerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                                responseMessage.Dispose();
                                break;

                            default:
                                // Any other ID is accepted: the player object is built from
                                // database stats, added and synced, and then a UserLogon broadcast
                                // goes to every client, including the one that just logged in.
                                PlayerObject playerObject = this._createPlayerObjectForPlayer(playerID, username, userID, playerPreferencesString, isUsingDemoClient);
                                this.HandleSynchForLoggedInUser(playerObject);

                                //Build Notify Users Message And Send it
                                responseMessage = new NetworkPacket();
                                responseMessage.Write(LobbyMessageType.UserLogon);
                                responseMessage.Write(playerObject.PlayerID);
                                responseMessage.Write(playerObject.Username);
                                responseMessage.Write(playerObject.Wins);
                                responseMessage.Write(playerObject.Losses);
                                responseMessage.Write(playerObject.XP);
                                responseMessage.Write(playerObject.Level);
                                responseMessage.Write(playerObject.IsRegisteredUser);
                                responseMessage.Write(playerObject.PreferencesString);
                                _sendMessageToClient(0, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                                responseMessage.Dispose();

                                // Send the InGame Player Status so that the client can update it's InGame Status
                                this._sendInGamePlayerListToPlayer(playerID);
                                
                                break;
                        }
                        break;


                    case LobbyMessageType.MessageToAll:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.MessageToAll";

                        // The chat text is echoed to every client with the sender's ID, the sender
                        // included. The log line needs the sender to be in _playerList.
                        playerID = e.Message.SenderID;
                        string message = e.Message.ReceiveData.ReadString();

                        NetworkPacket returnMessage = new NetworkPacket();
                        returnMessage.Write(LobbyMessageType.MessageToAll);
                        returnMessage.Write(playerID);
                        returnMessage.Write(message);
                        this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + ":  " + message);
                        this._sendMessageToClient(0, returnMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                        returnMessage.Dispose();
                        break;

                    #region LobbyMessageType.MessageToUser
                    case LobbyMessageType.MessageToUser:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.MessageToUser";

                        playerID = e.Message.SenderID;
                        username = e.Message.ReceiveData.ReadString();
                        message = e.Message.ReceiveData.ReadString();
                        // The recipient is found by exact username key, and the message is
                        // forwarded with the sender's ID rather than the sender's name.
                        if (_playerList.Players.ContainsKey(username))
                        {
                            po = (PlayerObject)_playerList.Players[username];
                            destinationPlayerID = po.PlayerID;

                            returnMessage = new NetworkPacket();
                            returnMessage.Write(LobbyMessageType.MessageToUser);
                            returnMessage.Write(playerID);
                            returnMessage.Write(message);
                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + ":  " + message);
                            this._sendMessageToClient(destinationPlayerID, returnMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            returnMessage.Dispose();
                        }
                        else
                        {
                            // When the target is unknown, the sender gets MessageToUserFailed
                            // carrying the target name and the original text.
                            returnMessage = new NetworkPacket();
                            returnMessage.Write(LobbyMessageType.MessageToUserFailed);
                            returnMessage.Write(username);
                            returnMessage.Write(message);
                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + "'s message to " + username + " failed:  " + message);
                            this._sendMessageToClient(playerID, returnMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            returnMessage.Dispose();
                        }
                        break;
                    #endregion

                    #region LobbyMessageType.ChallengePlayerToGame
                    case LobbyMessageType.ChallengePlayerToGame:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.ChallengePlayerToGame";

                        playerID = e.Message.SenderID;
                        challengedUsername = e.Message.ReceiveData.ReadString();
                        challengeTurnsPerDay = (int)e.Message.ReceiveData.Read(typeof(int));
                        isAChallengeGame = (bool)e.Message.ReceiveData.Read(typeof(bool));
                        // Read order is target username, turns per day, a bool flag and a uint,
                        // which are forwarded to the target in the same order.
                        challengeLocationOrActionID = (uint)e.Message.ReceiveData.Read(typeof(uint));

                        switch (this._canPlayerAcceptChallenge(challengedUsername))
                        {
                            case Base_LobbyServer.challengedPlayerStatus.AlreadyChallenged:
                                this._rejectChallenge_AlreadyChallenged(playerID, challengedUsername);
                                break;

                            case Base_LobbyServer.challengedPlayerStatus.AlreadyChallenging:
                                this._rejectChallenge_AlreadyChallenging(playerID, challengedUsername);
                                break;

                            case Base_LobbyServer.challengedPlayerStatus.PlayerNotLoggedOn:
                                this._rejectChallenge_TargetNotLoggedIn(playerID, challengedUsername);
                                break;

                            case Base_LobbyServer.challengedPlayerStatus.OkayToChallenge:

                                // Get the Challenged Player
                                po = (PlayerObject)_playerList.Players[challengedUsername];
                                destinationPlayerID = po.PlayerID;

                                // The sender must be in _playerList, because the challenger's
                                // username is needed both for the check below and as the challenge
                                // key.
                                PlayerObject challengingPlayerObject = _playerList.GetPlayerByID(playerID);

                                // The challenger has only one open challenge at a time too.
                                if (ChallengeInfo.isPlayerAlreadyChallengingSomeone(challengingPlayerObject.Username))
                                {
                                    // A challenger who already has an open challenge is refused
                                    // before anything reaches the target, and receives
                                    // ChallengeAlreadyIssuedToPlayer.
                                    this._rejectChallenge_AlreadyChallenged(playerID, challengedUsername);
                                    break;
                                }

                                returnMessage = new NetworkPacket();
                                returnMessage.Write(LobbyMessageType.ChallengePlayerToGame);
                                returnMessage.Write(challengingPlayerObject.Username);
                                returnMessage.Write(challengeTurnsPerDay);
                                returnMessage.Write(isAChallengeGame);
                                returnMessage.Write(challengeLocationOrActionID);
                                this._sendMessageToClient(destinationPlayerID, returnMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                                returnMessage.Dispose();

                                ChallengeInfo _challenge = new ChallengeInfo(challengingPlayerObject, po);
                                // Registered only after the target has been sent the challenge. It
                                // is keyed by the lowercased challenger name, the key that the
                                // MismatchedModChecksum, ChallengeDenied and ChallengeAccepted
                                // branches remove by.
                                ChallengeInfo.Challenges.Add(challengingPlayerObject.Username.ToLower(), _challenge);
                                this.WriteTextToChatArea(challengingPlayerObject.Username + " is challenging " + po.Username + " to a game.");

                                break;
                        }

                        break;
                    #endregion

                    #region LobbyMessageType.ChallengeCancelled
                    case LobbyMessageType.ChallengeCancelled:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.ChallengeCancelled";

                        // Cancels every challenge that involves the sender, whichever side they
                        // are on, and notifies the other player of each one still in the lobby.
                        this._cancelAnyOutstandingChallengesForPlayer(e.Message.SenderID);

                        break;
                    #endregion

                    #region LobbyMessageType.MismatchedModChecksum
                    case LobbyMessageType.MismatchedModChecksum:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.MismatchedModChecksum";

                        playerID = e.Message.SenderID;

                        // The sender is the challenged player, so the challenge is found from that
                        // side.
                        PlayerObject challengingPlayer = ChallengeInfo.GetChallengingPlayerFromChallengedPlayer(_playerList.GetPlayerByID(playerID).Username);

                        if (challengingPlayer != null)
                        {
                            responseMessage = new NetworkPacket();
                            responseMessage.Write(LobbyMessageType.MismatchedModChecksum);
                            // Both players receive the same type-only packet, which is disposed
                            // only after the second send.
                            this._sendMessageToClient(challengingPlayer.PlayerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            this._sendMessageToClient(playerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            responseMessage.Dispose();

                            // Removed by the lowercased challenger name, the key it was added
                            // under.
                            ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());

                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + "'s mod checksum didn't match " + challengingPlayer.Username + "'s.  The challenge is being cancelled.");
                        }
                        else
                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + "'s mod checksum didn't match, but we couldn't find their challenge!  THIS IS BAD");
                        break;
                        #endregion
                        
                    #region LobbyMessageType.ChallengeDenied
                    case LobbyMessageType.ChallengeDenied:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.ChallengeDenied";

                        playerID = e.Message.SenderID;

                        // As with the checksum case, the sender is the challenged player.
                        challengingPlayer = ChallengeInfo.GetChallengingPlayerFromChallengedPlayer(_playerList.GetPlayerByID(playerID).Username);

                        if (challengingPlayer != null)
                        {
                            responseMessage = new NetworkPacket();
                            responseMessage.Write(LobbyMessageType.ChallengeDenied);
                            // Only the challenger is told; the challenge is then removed under the
                            // challenger's lowercased name.
                            this._sendMessageToClient(challengingPlayer.PlayerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            responseMessage.Dispose();

                            ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());

                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + " is declining a challenge from " + challengingPlayer.Username + ".");
                        }
                        else
                            this.WriteTextToChatArea(_playerList.GetPlayerByID(playerID).Username + " is declining a challenge, but we couldn't find their challenge!  THIS IS BAD");
                        break;
                    #endregion

                    #region LobbyMessageType.ChallengeAccepted
                    case LobbyMessageType.ChallengeAccepted:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.ChallengeAccepted";

                        playerID = e.Message.SenderID;

                        PlayerObject challengedPlayer = this._playerList.GetPlayerByID(playerID);

                        // The accepter must be in _playerList for this lookup, since the username
                        // is taken straight from GetPlayerByID.
                        challengingPlayer = ChallengeInfo.GetChallengingPlayerFromChallengedPlayer(_playerList.GetPlayerByID(playerID).Username);

                        if (challengingPlayer == null)
                        {
                            // When no challenge is found, any entry keyed by the accepter's own
                            // name is removed and the method returns, which also skips the
                            // game-server check at the end.
                            ChallengeInfo.Challenges.Remove(challengedPlayer.Username.ToLower());
                            return;
                        }

                        if (challengedPlayer == null)
                        {
                            ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());
                            return;
                        }

                        // The game record is created before either client is told, and the
                        // returned ID goes to both.
                        int newGameID = _dbquery.CreateNewGame(challengingPlayer.UserID, challengedPlayer.UserID, _gameTypeID, false);

                        // Send the challenger the game ID.  This also gives the client the role of Player 1.
                        responseMessage = new NetworkPacket();
                        responseMessage.Write(LobbyMessageType.ChallengeAccepted);
                        responseMessage.Write(newGameID);
                        // The challenger's client receives ClientRole.Challenger and the
                        // accepter's receives ClientRole.Challengee, each after the same game ID.
                        responseMessage.Write(ClientRole.Challenger);                        
                        this._sendMessageToClient(challengingPlayer.PlayerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                        responseMessage.Dispose();

                        // Send the Challenged person the game ID.  This also gives the client the role of Player 2.
                        responseMessage = new NetworkPacket();
                        responseMessage.Write(LobbyMessageType.ChallengeAccepted);
                        responseMessage.Write(newGameID);
                        responseMessage.Write(ClientRole.Challengee);                        
                        this._sendMessageToClient(challengedPlayer.PlayerID, responseMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                        responseMessage.Dispose();

                        //notify both players
                        challengedUsername = challengedPlayer.Username;
                        // Names and IDs are copied here, before _sendPlayerOffToGame removes both
                        // players from the lobby list.
                        int challengedPlayerID = challengedPlayer.PlayerID;

                        challengingUserName = challengingPlayer.Username;
                        int challengingPlayerID = challengingPlayer.PlayerID;

                        // Remove them from the list of people who are logged in IN LOBBY.  We have to override the message
                        // here because we did not manually remove them in the lobby when they accepted the challenge.
                        this._sendPlayerOffToGame(challengingPlayer, false);
                        this._sendPlayerOffToGame(challengedPlayer, false);

                        //tell the public in the lobby...
                        this._sendSystemMessageToAllClients(challengedUsername + " has accepted a challenge from " + challengingUserName + ".");

                        //tell the public in the lobby to remove the users...
                        _tellAllPlayersAboutUserLogoff(challengingPlayerID, challengingUserName);
                        _tellAllPlayersAboutUserLogoff(challengedPlayerID, challengedUsername);
                        
                        // The challenge is removed last, after both players have left the lobby
                        // list.
                        ChallengeInfo.Challenges.Remove(challengingPlayer.Username.ToLower());
                        this.WriteTextToChatArea(challengedPlayer.Username + " has accepted a challenge from " + challengingPlayer.Username + ".");
                        break;
                    #endregion


                    #region LobbyMessageType.PlayerPreferences
                    case LobbyMessageType.PlayerPreferences:
                        tempAbortStringForExceptionStackReportAt = "LobbyMessageType.PlayerPreferences";

                        // Taken in addition to the lock on the instance that is already held.
                        lock (this._playerList)
                        {
                            playerID = e.Message.SenderID;
                            playerPreferencesString = e.Message.ReceiveData.ReadString();

                            // Broadcast to every client as the type, the sender's ID and the new
                            // preferences string.
                            returnMessage = new NetworkPacket();
                            returnMessage.Write(LobbyMessageType.PlayerPreferences);
                            returnMessage.Write(playerID);

                            returnMessage.Write(playerPreferencesString);
                            WriteTextToChatArea(this._playerList.GetPlayerByID(playerID).Username + ":  (Player Preferences Message) " + playerPreferencesString);

                            this._sendMessageToClient(0, returnMessage, PacketTimoutDuration, SendFlags.Guaranteed | SendFlags.NoLoopback);
                            returnMessage.Dispose();

                            // The stored copy is updated after the broadcast, so user lists sent
                            // later carry the new string.
                            po = this._playerList.GetPlayerByID(playerID);
                            po.PreferencesString = playerPreferencesString;
                        }
                        break;
                    #endregion


                } //end switch
              }
              catch (Exception x)
              {
                  this._logException(x, "LobbyServer DataReceive(), branch=" + tempAbortStringForExceptionStackReportAt);
              }
            } //end lock
            networkPacket.Dispose();
        } //end big try
        catch (Exception ex)
        {
            // Failures outside the inner block are written to the error file and rethrown to the
            // DirectPlay callback.
            MiddleTier.RecordExceptionToErrorFile("Lobby Server", ex, "LobbyServer DataReceive(), branch=" + tempAbortStringForExceptionStackReportAt);
            throw ex;
        }

        lock (this)
        {
            // Checked under the same lock, and _tryingToConnectToGameServer is set before the
            // thread starts, so two messages arriving together cannot each start a connect thread.
            if (!this._connectedToGameServer && !this._tryingToConnectToGameServer)
            {
                this._tryingToConnectToGameServer = true;
                Thread connectToGameServer = new Thread(this._connectToGameServerAndShakeHands);
                connectToGameServer.Start();
            }
        }
    }


    private void PlayerLeft(object sender, PlayerDestroyedEventArgs e)
    {
        string logoffUsername = "";
        try
        {
            // The same lock as DataReceive.
            lock (this)
            {
                // Players already removed, whether kicked or sent off to a game, are skipped, so
                // their disconnect sends no second logoff.
                if (_playerList.PlayerIDExists(e.Message.PlayerID))
                {
                    // Must run before RemoveUser, since _cancelAnyOutstandingChallengesForPlayer
                    // does nothing for an ID that is no longer in the list.
                    this._cancelAnyOutstandingChallengesForPlayer(e.Message.PlayerID);

                    logoffUsername = _playerList.GetPlayerByID(e.Message.PlayerID).Username;
                    this.WriteTextToChatArea(logoffUsername + " has logged off.");
                    RemoveUser(e.Message.PlayerID);
                    // The logoff broadcast is skipped when no players remain in the lobby list.
                    if (_playerList.Players.Count > 0)
                        _tellAllPlayersAboutUserLogoff(e.Message.PlayerID, logoffUsername);
                }
            }
        }
        catch (Exception x)
        {
            MiddleTier.RecordExceptionToErrorFile("Lobby Server", x, "Problem in PlayerLeft()");
            throw x;
        }
    }

    /// <summary>
    /// Shuts down.
    /// </summary>
    public virtual void ShutDown()
    {
        // Cancels all pending asynchronous operations before disposing. This requires StartServer
        // to have created _lobbyServer, and the Disposed check keeps a second ShutDown from
        // disposing it again.
        _lobbyServer.CancelAsyncOperation(CancelFlags.AllOperations);
        if (!_lobbyServer.Disposed) _lobbyServer.Dispose();
    }
}
