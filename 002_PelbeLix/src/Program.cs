using System;

/// <summary>
/// The game server's start: its messages go to the console, and Enter shuts it down.
/// </summary>
public class ConsoleGameServer : Base_GameServer
{
	public override void LogMessage( string message )
	{
		Console.WriteLine( message );
	}

	public static void Main()
	{
		ConsoleGameServer gameServer = new ConsoleGameServer();
		Console.ReadLine();
		gameServer.ShutDown();
	}
}
