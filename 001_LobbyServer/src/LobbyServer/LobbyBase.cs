/*
 * Declares the lobby's message kinds, covering login outcomes, chat to everyone or one user, the
 * challenge handshake, user lists and preferences, and server notices, plus a sixteen-entry color
 * enum. MiddleTier.AuthenticateUser returns five of these values.
 */
namespace LobbyServer
{
	public enum LobbyMessageType {Login, Logout, LoginSuccess, 
									   InvalidPassword, InvalidUser, UserNotValidated, LoggedInAlready, OutdatedVersion,
									   MessageToAll, MessageToUser, MessageToUserFailed, ReceiveMessageToAll, ReceiveMessageToUser,
									   ChallengePlayerToGame, ChallengeAlreadyIssuedToPlayer, ChallengeTargetAlreadyChallenging, 
									   ChallengeDenied, ChallengeAccepted, ChallengeCancelled, ChallengeTargetNotLoggedIn, ChallengeTimedOut,
									   UserLogon, UserLogoff, PlayerPreferences, CurrentUserList, ServerKick, AuthenticatedOnly, 
									   SystemMessage, MismatchedModChecksum, CurrentInGamePlayerList, PlayerGoingToGame, Status};

	public enum RtfColor {Black, Maroon, Green, Olive, Navy, Purple, Teal, Gray, Silver, Red, Lime, Yellow, Blue, Fuchsia, Aqua, White};
}
