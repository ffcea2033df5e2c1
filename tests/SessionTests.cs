/*
 * Tests of how the plug-in widens the game for online sessions while local ones stay at four. They
 * check when online mode is turned on (hosting or joining over the online transport), the raised
 * player caps, and the render textures added for the extra players. They also check the lobby's
 * capacity and joinable state as it fills, and that admission stops at eight online and four
 * locally.
 */
using System.Linq;
using Game;
using Game.GameMode;
using Menus;
using Unity.Netcode;
using UnityEngine;
using Utils.Networking;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class SessionTests : PluginSession
    {
        private static GameMode[] Modes => Resources.FindObjectsOfTypeAll<GameMode>();

        [Fact]
        public void HostingOnlineRaisesCapsTexturesAndLobbyCapacity()
        {
            // Captured before hosting so that the added textures can be compared with an existing
            // one.
            RenderTexture first = Manager.inGameRenderTexture[1];
            HostOnline(1);
            Assert.True(EightPlayerModePlugin.OnlineModeArmed);
            Assert.All(Modes.Where(mode => mode.isMultiplayer), mode => Assert.Equal(8, mode.maxPlayerCount));
            Assert.Equal(1, Modes.Single(mode => !mode.isMultiplayer).maxPlayerCount);
            Assert.Equal(8, Manager.inGameRenderTexture.Length);
            // Slot 5 holds a new texture of the same width, not the captured one.
            Assert.NotSame(first, Manager.inGameRenderTexture[5]);
            Assert.Equal(first.width, Manager.inGameRenderTexture[5].width);
            Assert.Same(Manager.inGameRenderTexture[7], Manager.GetInGameRenderTexture(7));
            Assert.Equal(8, Manager.lobby.MaxMembers);
        }

        [Fact]
        public void JoiningOnlineArmsAndWidensTextures()
        {
            Remote<OnlineNetworkTransport>(true);
            Find<MainMenu>().JoinNetworkGame();
            Assert.True(Manager.networkManager.IsListening);
            Assert.True(EightPlayerModePlugin.IsOnlineModeActive());
            Assert.Equal(8, Manager.inGameRenderTexture.Length);
        }

        [Fact]
        public void LocalGamesKeepFourAndOnlineIsToldByTransport()
        {
            HostOnline(1);
            Manager.networkManager.Shutdown();
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
            Find<MainMenu>().HostLocalGame();
            Assert.False(EightPlayerModePlugin.IsOnlineModeActive());
            Assert.All(Modes.Where(mode => mode.isMultiplayer), mode => Assert.Equal(4, mode.maxPlayerCount));
            // Host plus three local peers fills the four local slots, so a fifth peer is refused.
            for (int index = 1; index < 4; index++) Assert.NotNull(Remote<LocalNetworkTransport>(false));
            Assert.Null(Remote<LocalNetworkTransport>(false));
            Assert.Equal(4, GameManager.Players.Count);

            Manager.networkManager.Shutdown();
            // Hosting on the online transport turns online mode on without going through the menu.
            Manager.Host(Manager.onlineTransport);
            Assert.True(EightPlayerModePlugin.IsOnlineModeActive());
        }

        [Fact]
        public void OnlineAdmitsAndSpawnsUpToEightAndKeepsTheLobbyJoinable()
        {
            // With seven players the lobby is still joinable; the eighth join fills it and turns
            // joining off.
            HostOnline(7);
            Frames(1);
            Assert.True(Manager.lobby.Joinable);
            Assert.NotNull(JoinRemote());
            Frames(1);
            Assert.Equal(8, GameManager.Players.Count);
            Assert.False(Manager.lobby.Joinable);
            // A ninth join is refused, and a spawn request for an extra player leaves the count at
            // eight.
            Assert.Null(JoinRemote());
            Manager.SpawnPlayerServerRpc(99);
            Assert.Equal(8, GameManager.Players.Count);
        }
    }
}
