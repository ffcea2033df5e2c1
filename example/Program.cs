// The host's part: the game starts at its main menu, the loader loads the plug-ins from its
// plugins folder, and frames run. With a player count, the main menu hosts an online session
// that many players join, a race starts and the game's results are printed.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Game;
using Menus;
using Unity.Netcode;
using UnityEngine;
using Utils.Networking;

public static class Program
{
    public static void Main(string[] args)
    {
        GameStartup.Launch();
        Chainloader.Start(AppContext.BaseDirectory);
        EngineLoop.RunFrames(15);
        if (args.Length == 0) return;

        int players = int.Parse(args[0]);
        Resources.FindObjectsOfTypeAll<MainMenu>().First().HostNetworkGame().Wait();
        for (int index = 1; index < players; index++)
        {
            GameObject remote = new GameObject("Remote player " + index);
            UnityEngine.Object.DontDestroyOnLoad(remote);
            NetworkManager network = remote.AddComponent<NetworkManager>();
            network.NetworkConfig.NetworkTransport = remote.AddComponent<OnlineNetworkTransport>();
            if (!network.StartClient()) Console.WriteLine("Player " + (index + 1) + " refused.");
        }
        EngineLoop.RunFrames(5);
        Console.WriteLine(GameManager.Players.Count + " players in a lobby for " + GameManager.instance.lobby.MaxMembers + ".");

        GameManager.instance.StartGame();
        EngineLoop.RunFrames(3);
        foreach (Player.PlayerData player in GameManager.Players)
            Console.WriteLine(player.playerName + " starts at " + player.car.position);

        for (int index = 0; index < GameManager.Players.Count; index++) GameManager.Players[index].rank.Value = index + 2;
        GameManager.instance.EndRace();
        EngineLoop.RunFrames(60);
        foreach (Player.PlayerData player in GameManager.Players)
            Console.WriteLine(player.playerName + ": " + player.score.Total + " points");
    }
}
