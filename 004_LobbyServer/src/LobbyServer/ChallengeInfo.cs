using System;
using System.Collections;

namespace LobbyServer
{
	/// <summary>
	/// Summary description for ChallengeInfo.
	/// </summary>
	public class ChallengeInfo
	{
		private PlayerObject	_challengingPlayer;
		private PlayerObject	_challengedPlayer;
		private DateTime		_timeChallenged;

		/// <summary>
		/// Shared table of open challenges keyed by the challenging player's username, so a player
		/// can have at most one outgoing challenge at a time.
		/// </summary>
		public static Hashtable	Challenges						= new Hashtable();

		public PlayerObject ChallengingPlayer					{ get { return _challengingPlayer; } }
		public PlayerObject ChallengedPlayer					{ get { return _challengedPlayer; } }
		public DateTime TimeChallenged							{ get { return _timeChallenged; } }
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public ChallengeInfo(PlayerObject challengingPlayer, PlayerObject challengedPlayer)
		{	
			// Initialize members.
			_challengingPlayer									= challengingPlayer;
			_challengedPlayer									= challengedPlayer;
			// Local server time, not UTC, so comparisons across a clock change can be off.
			_timeChallenged										= DateTime.Now;
		}

		/// <summary>
		/// Checks to see if the player passed in is the challenging player in the challenge.
		/// </summary>
		/// <param name="playerUsername"></param>
		public bool IsPlayerChallengerInChallenge(string playerUsername)
		{
			if (_challengingPlayer.Username.ToLower() == playerUsername.ToLower())
				return true;
			return false;
		}

		/// <summary>
		/// Checks to see if the given player is already being challenged by someone else.
		/// </summary>
		/// <param name="playerUsername"></param>
		/// <returns>true if the player passed in is being challenged, false if not.</returns>
		public static bool isPlayerAlreadyBeingChallenged(string playerUsername)
		{
			// Cycle through the challenge hashtable, and if the username matches the player passed in
			// then return true.
			foreach(string username in Challenges.Keys)
			{
				ChallengeInfo ci			= (ChallengeInfo)Challenges[username];
				if (ci._challengedPlayer.Username.ToLower() == playerUsername.ToLower())
					return true;
			}
					
			return false;
		}

		/// <summary>
		/// Checks to see if the given player is already making some challenges.
		/// </summary>
		/// <param name="playerUsername"></param>
		/// <returns>true if the player passed in is challenging someone, false if not.</returns>
		public static bool isPlayerAlreadyChallengingSomeone(string playerUsername)
		{
			// Cycle through the challenge hashtable, and if the username matches the player passed in
			// then return true.
			foreach(string username in Challenges.Keys)
			{
				// Keys are compared lowercased, so "Bob" and "bob" count as the same challenger
				// whatever case the key was stored in.
				if (username.ToLower() == playerUsername.ToLower())
					return true;
			}
					
			return false;
		}

		public static PlayerObject GetChallengingPlayerFromChallengedPlayer(string challengedPlayerUsername)
		{
			// Cycle through the challenge hashtable, and if the username matches the player passed in
			// then return it!
			foreach(string username in Challenges.Keys)
			{
				ChallengeInfo ci			= (ChallengeInfo)Challenges[username];
				// If several players challenge the same person, only the first one met in the
				// table is returned.
				if (ci._challengedPlayer.Username.ToLower() == challengedPlayerUsername.ToLower())
					return ci.ChallengingPlayer;
			}
					
			return null;
		}

		public static ChallengeInfo GetChallengeForPlayer(string playerUsername)
		{
			// Cycle through the challenge hashtable, and if the username matches the player passed in
			// then return it!
			foreach(ChallengeInfo ci in Challenges.Values)
			{
				// Returns the first challenge found in either role; table order is unspecified, so
				// if a player is both challenged and challenging, which one comes back is not
				// fixed.
				if (ci._challengedPlayer.Username.ToLower() == playerUsername.ToLower())
					return ci;
				if (ci._challengingPlayer.Username.ToLower() == playerUsername.ToLower())
					return ci;
			}
					
			return null;
		}

		public static void CancelChallenge(ChallengeInfo challenge)
		{
			// Removes by the challenger's username lowercased, so this only works if the entry was
			// added under that same lowercased key; an entry keyed any other way stays in the
			// table. Removing a key that isn't present does nothing.
			Challenges.Remove(challenge._challengingPlayer.Username.ToLower());
		}

	}
}
