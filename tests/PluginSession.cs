using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Game;
using Menus;
using Unity.Netcode;
using UnityEngine;
using Utils.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleVo.EightPlayers.Tests
{
    /// <summary>
    /// Starts the game at its main menu and loads the plug-in through the loader from a plugins
    /// folder of its own; destroys the plug-in at the end. The console is captured as the log.
    /// </summary>
    public class PluginSession : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly string GameRoot = Path.Combine(Path.GetTempPath(), "eightplayers-" + Guid.NewGuid().ToString("N"));

        public PluginSession() : this(null) { }

        protected PluginSession(string configText)
        {
            Console.SetOut(log);
            string plugins = Path.Combine(GameRoot, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(EightPlayerModePlugin).Assembly.Location, Path.Combine(plugins, "EightPlayers.dll"));
            if (configText != null)
            {
                Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "config"));
                File.WriteAllText(ConfigPath, configText);
            }
            GameStartup.Launch();
            BeforeLoad();
            Chainloader.Start(GameRoot);
        }

        protected virtual void BeforeLoad() { }

        protected string ConfigPath => Path.Combine(GameRoot, "BepInEx", "config", "lanlevo.eightplayers.cfg");
        protected string Log => log.ToString();
        protected static GameManager Manager => GameManager.instance;

        protected static T Find<T>() where T : UnityEngine.Object
        {
            return Resources.FindObjectsOfTypeAll<T>().First();
        }

        protected static T Named<T>(string name) where T : Component
        {
            return Resources.FindObjectsOfTypeAll<T>().First(component => component.name == name);
        }

        /// <summary>Game methods that still carry one of the plug-in's patches.</summary>
        protected static MethodBase[] PluginPatchedMethods()
        {
            return Harmony.GetAllPatchedMethods()
                .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(EightPlayerModePlugin.PluginGuid)).ToArray();
        }

        protected static void Frames(int count) { EngineLoop.RunFrames(count); }

        /// <summary>The main menu's own online host entry, then remote players joining.</summary>
        protected static void HostOnline(int players)
        {
            Find<MainMenu>().HostNetworkGame().Wait();
            for (int index = 1; index < players; index++) JoinRemote();
        }

        /// <summary>A player on another machine asks to join the online host; null when refused.</summary>
        protected static NetworkManager JoinRemote()
        {
            return Remote<OnlineNetworkTransport>(false);
        }

        /// <summary>A network peer on another machine, as a client or as a host.</summary>
        protected static NetworkManager Remote<TTransport>(bool host) where TTransport : NetworkTransport
        {
            GameObject remote = new GameObject("Remote peer");
            UnityEngine.Object.DontDestroyOnLoad(remote);
            NetworkManager network = remote.AddComponent<NetworkManager>();
            network.NetworkConfig.NetworkTransport = remote.AddComponent<TTransport>();
            return (host ? network.StartHost() : network.StartClient()) ? network : null;
        }

        public virtual void Dispose()
        {
            if (Chainloader.ManagerObject != null) UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            EngineLoop.RunFrames(1);
            Console.SetOut(console);
            try { Directory.Delete(GameRoot, true); } catch (IOException) { }
        }
    }
}
