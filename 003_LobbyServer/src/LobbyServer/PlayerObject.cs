/*
 * Immutable record of a lobby player: the values passed to the constructor are stored once and
 * exposed through get-only properties, with no validation and no derived values.
 */
using System;

namespace LobbyServer
{
	/// <summary>
	/// A player logged in to the lobby, with the rating and rank from his stats.
	/// </summary>
	public class PlayerObject
	{
		private int _playerID;
		private string _username;
		private int _playerRating;
		private int _playerRank;
		private int _userID;

		public int PlayerID
		{
			get
			{
				return this._playerID;
			}
		}

		public string Username
		{
			get
			{
				return this._username;
			}
		}

		public int PlayerRating
		{
			get
			{
				return this._playerRating;
			}
		}

		public int PlayerRank
		{
			get
			{
				return this._playerRank;
			}
		}

		public int UserID
		{
			get
			{
				return this._userID;
			}
		}

		public PlayerObject(int playerID, string username, int playerRating, int playerRank, int userID)
		{
			this._playerID = playerID;
			this._username = username;
			this._playerRating = playerRating;
			this._playerRank = playerRank;
			this._userID = userID;
		}
	}
}
