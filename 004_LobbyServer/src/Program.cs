using System;

/// <summary>
/// The lobby server's start: its messages go to the console, and Enter shuts it down.
/// </summary>
public class ConsoleLobbyServer : Base_LobbyServer
{
    public ConsoleLobbyServer() : base(true)
    {
    }

    public override void WriteTextToChatArea(string textToWrite)
    {
        Console.WriteLine(textToWrite);
    }

    public static void Main()
    {
        ConsoleLobbyServer lobbyServer = new ConsoleLobbyServer();
        Console.ReadLine();
        lobbyServer.ShutDown();
        // The game-server connect threads may still be retrying; they do not hold the program open.
        Environment.Exit(0);
    }
}
