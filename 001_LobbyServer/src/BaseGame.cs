/// <summary>
/// Declares enumerations shared by game sessions: the role a client plays, the kinds of messages a
/// game connection exchanges from login through turns, reconnection and game end, how a game
/// finished, and its three stages.
/// </summary>
public enum ClientRole {None, Challenger, Challengee, Observer, CPU};

public enum GameMessageType {Login, Logout, LoginSuccess, 
								InvalidPassword, InvalidUser, UserNotValidated, LoggedInAlready, OutdatedVersion,
								GameDoesNotExist, InvalidPlayerRole, 
								BeginGame, GameStarted, 
								SendStateString, GameAction, EndTurn, EndTurnConfirm, PlayerLoggedOff, 
								GameOver, Rematch, MessageConfirmation, DisconnectThisUser,
								PlayerReconnection, PlayerReconnectFailed, CaughtUpOnResentPackets, CaughtUpConfirm, LastRecievedMessage,
								InGamePlayerListLogin, CurrentInGamePlayerList};
public enum GameOverType {Victory, Error, SetupCancel, None};
public enum GameState {GameSetup, GameInProgress, GameOver};
