using System;
using System.Collections;

namespace LobbyServer
{
	/// <summary>
	/// A pending challenge from one player to another.
	/// </summary>
	public class ChallengeInfo
	{
		public static Hashtable Challenges = new Hashtable();

		private PlayerObject _challengingPlayer;
		private PlayerObject _challengedPlayer;
		private DateTime _timeChallenged;

		public static bool isPlayerAlreadyBeingChallenged(string playerUsername)
		{
			foreach(string challengingGuyUsername in Challenges.Keys)
			{
				ChallengeInfo ci  = (ChallengeInfo)Challenges[challengingGuyUsername];
				if(ci._challengedPlayer.Username.ToLower() == playerUsername.ToLower())
					return true;
			}
			
			return false;
		}

		public static bool isPlayerAlreadyChallengingSomeone(string playerUsername)
		{
			foreach(string challengingGuyUsername in Challenges.Keys)
				if(challengingGuyUsername.ToLower() == playerUsername.ToLower())
					return true;
			
			return false;
		}
		
		public static PlayerObject GetChallengingPlayerFromChallengedPlayer(string challengedPlayerUsername)
		{
			foreach(string challengingGuyUsername in Challenges.Keys)
			{
				ChallengeInfo ci = (ChallengeInfo)Challenges[challengingGuyUsername];
				if(ci._challengedPlayer.Username.ToLower() == challengedPlayerUsername.ToLower())
					return ci.ChallengingPlayer;
			}

			return null;
		}

		public PlayerObject ChallengingPlayer
		{
			get
			{
				return this._challengingPlayer;
			}
		}

		public PlayerObject ChallengedPlayer
		{
			get
			{
				return this._challengedPlayer;
			}
		}

		public DateTime TimeChallenged
		{
			get
			{
				return this._timeChallenged;
			}
		}

		public ChallengeInfo(PlayerObject challengingPlayer, PlayerObject challengedPlayer)
		{
			this._challengingPlayer = challengingPlayer;
			this._challengedPlayer = challengedPlayer;
			this._timeChallenged = DateTime.Now;
		}
	}
}
