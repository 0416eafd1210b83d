using System;
using System.Collections;

namespace LobbyServer
{
	/// <summary>
	/// The players who are logged in, keyed by username.
	/// </summary>
	public class PlayerList
	{
		public Hashtable Players								= new Hashtable();

		public PlayerObject GetPlayerByID(int playerID)
		{
			foreach(PlayerObject po in Players.Values)
			{
				if (po.PlayerID == playerID)
					return po;
			}

			return null;
		}

		public bool PlayerIDExists(int playerID)
		{
			return GetPlayerByID(playerID) != null;
		}
	}
}
