using System;

namespace LobbyServer
{
	/// <summary>
	/// A player in the lobby, or in a game on the game server.
	/// </summary>
	public class PlayerObject
	{
		private int				_playerID;
		private string			_username;
		private int				_userID;
		private int				_wins;
		private int				_losses;
		private int				_xp;
		private int				_level;
		private bool			_isRegisteredUser;
		private string			_preferencesString;

		public int PlayerID										{ get { return _playerID; } }
		public string Username									{ get { return _username; } }
		public int UserID										{ get { return _userID; } }
		public int Wins											{ get { return _wins; } }
		public int Losses										{ get { return _losses; } }
		public int XP											{ get { return _xp; } }
		public int Level										{ get { return _level; } }
		public bool IsRegisteredUser							{ get { return _isRegisteredUser; } }
		public string PreferencesString							{ get { return _preferencesString; } set { _preferencesString = value; } }

		/// <summary>
		/// Constructor.
		/// </summary>
		public PlayerObject(int playerID, string username, int userID, int wins, int losses, int xp, int level, bool isRegisteredUser, string preferencesString)
		{
			_playerID											= playerID;
			_username											= username;
			_userID												= userID;
			_wins												= wins;
			_losses												= losses;
			_xp													= xp;
			_level												= level;
			_isRegisteredUser									= isRegisteredUser;
			_preferencesString									= preferencesString;
		}

		/// <summary>
		/// 0 XP is level 1, and every further 1000 XP is one level more.
		/// </summary>
		public static int GetLevelFromXP(int xp)
		{
			return xp / 1000 + 1;
		}
	}
}
