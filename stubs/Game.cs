// Stand-in for the host racing game's core (Game, Game.GameMode, Game.Scores, Player,
// Utils.Networking) as the plug-in sees it, with its native four-player rules: the game
// manager, its network variables and rules, players, cars, spawns, scores, the connection
// check and the two transports. GameStartup.Launch is the stand-in-only start of the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Scores;
using Menus;
using Player;
using UI.ScoreBoard;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utils.Networking;

namespace Game
{
    public class GameManager : MonoBehaviour
    {
        public enum GameState { Lobby, Racing, Results }

        public static GameManager instance;
        public static List<PlayerData> Players = new List<PlayerData>();

        public NetworkManager networkManager;
        public NetworkTransport localTransport;
        public NetworkTransport onlineTransport;
        public GameManagerNetworkVariables networkVariables;
        public Game.GameMode.GameMode currentGameMode;
        public InGameMenu inGameMenu;
        public ScoreBoardMenu scoreBoardMenu;
        public RenderTexture[] inGameRenderTexture;
        public PlayerRaceRecapDisplay[] playerRaceRecapDisplays;
        public Lobbies.Lobby lobby;
        public string raceScene = "Race";
        public bool raceStarted;

        private void Awake()
        {
            instance = this;
            networkManager.ConnectionApprovalCallback = ConnectionApprovalCheck.ApproveConnection;
            networkManager.OnClientConnectedCallback += SpawnPlayerServerRpc;
            networkManager.OnClientDisconnectCallback += DespawnPlayer;
        }

        /// <summary>Listens on the given transport as host, adds the host's own player and opens the lobby.</summary>
        public void Host(NetworkTransport transport)
        {
            networkManager.NetworkConfig.NetworkTransport = transport;
            if (!networkManager.StartHost()) return;
            networkVariables.SetSpawned(true);
            networkVariables.state.Value = GameState.Lobby;
            SpawnPlayerServerRpc(NetworkManager.ServerClientId);
            SceneManager.LoadScene("Lobby");
        }

        /// <summary>Connects to the host listening on the given transport and opens the lobby.</summary>
        public void Join(NetworkTransport transport)
        {
            networkManager.NetworkConfig.NetworkTransport = transport;
            if (!networkManager.StartClient()) return;
            networkVariables.SetSpawned(true);
            SceneManager.LoadScene("Lobby");
        }

        /// <summary>Adds a player for a connected client; the game holds four at most.</summary>
        public void SpawnPlayerServerRpc(ulong clientId)
        {
            if (Players.Count >= 4) return;
            GameObject playerObject = new GameObject("Player " + (Players.Count + 1).ToString());
            playerObject.SetActive(false);
            PlayerData player = playerObject.AddComponent<PlayerData>();
            player.clientId = clientId;
            player.playerName = playerObject.name;
            player.score.playerName = playerObject.name;
            GameObject car = new GameObject("Car");
            car.transform.SetParent(playerObject.transform, false);
            car.AddComponent<SphereCarController>();
            car.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.6f, 2f);
            player.car = car.transform;
            DontDestroyOnLoad(playerObject);
            playerObject.SetActive(true);
            Players.Add(player);
        }

        /// <summary>A client that left takes its player with it.</summary>
        public void DespawnPlayer(ulong clientId)
        {
            PlayerData player = Players.FirstOrDefault(candidate => candidate.clientId == clientId);
            if (player == null) return;
            Players.Remove(player);
            Destroy(player.gameObject);
        }

        public Component GetPlayerCursor(int playerIndex)
        {
            return inGameMenu.playerCursors[playerIndex];
        }

        public RenderTexture GetInGameRenderTexture(int playerIndex)
        {
            return inGameRenderTexture[playerIndex];
        }

        /// <summary>Server: leaves the lobby, loads the race and puts every car at its spawn.</summary>
        public void StartGame()
        {
            networkVariables.state.Value = GameState.Racing;
            SceneManager.LoadScene(raceScene);
            for (int index = 0; index < Players.Count; index++) PlacePlayerAtSpawn(index);
            StartGameClientRpc();
        }

        /// <summary>
        /// The method has no ClientRpc attribute, and GameManager is a MonoBehaviour rather than a
        /// NetworkBehaviour, so Netcode for GameObjects does not send this call to other peers. The
        /// call runs like any other method and sets the flag only on the instance it is called on.
        /// In Netcode, a ClientRpc sent by the server runs on every client.
        /// </summary>
        public void StartGameClientRpc()
        {
            raceStarted = true;
        }

        public void PlacePlayerAtSpawn(int playerIndex)
        {
            RandomPositionPlayerSpawner spawner = FindSpawner();
            if (spawner == null || spawner.SpawnCount == 0) return;
            Transform spawn = spawner.GetSpawnPoint(playerIndex);
            Players[playerIndex].car.position = spawn.position;
            Players[playerIndex].car.rotation = spawn.rotation;
        }

        /// <summary>Shows each player's ghost at the spot the player started from.</summary>
        public void DisplayPlayerRacingPositions()
        {
            RandomPositionPlayerSpawner spawner = FindSpawner();
            for (int index = 0; index < Players.Count; index++)
                playerRaceRecapDisplays[index].PlaceGhostAtSpawn(spawner, index);
        }

        /// <summary>Scores the round from each finisher's place, then shows the score board.</summary>
        public void EndRace()
        {
            int round = networkVariables.roundIndex.Value;
            foreach (PlayerData player in Players.Where(player => player.rank.Value >= 2))
            {
                player.score.AddChunk(new ScoreChunk
                {
                    type = ScoreChunkType.Racing,
                    rank = player.rank.Value - 2,
                    roundIndex = round,
                    points = ScoreChunk.GetScore(player, ScoreChunkType.Racing)
                });
            }
            networkVariables.state.Value = GameState.Results;
            if (scoreBoardMenu != null) scoreBoardMenu.Show();
        }

        private static RandomPositionPlayerSpawner FindSpawner()
        {
            return Resources.FindObjectsOfTypeAll<RandomPositionPlayerSpawner>()
                .FirstOrDefault(spawner => spawner.gameObject.scene.IsValid());
        }
    }

    public class GameManagerNetworkVariables : NetworkBehaviour
    {
        public struct CustomGameRules
        {
            public int pointsToWin;
            public int pointsRacingFirst;
            public int pointsRacingSecond;
            public int pointsRacingThird;
            public int pointsRacingFourth;
            public int rushModeRoundCount;

            public static CustomGameRules Default => new CustomGameRules
            {
                pointsToWin = 20,
                pointsRacingFirst = 4,
                pointsRacingSecond = 3,
                pointsRacingThird = 2,
                pointsRacingFourth = 1
            };
        }

        public NetworkVariable<CustomGameRules> currentGameRules = new NetworkVariable<CustomGameRules>(CustomGameRules.Default);
        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>(GameManager.GameState.Lobby);
        public NetworkVariable<int> roundIndex = new NetworkVariable<int>(0);

        public void SetRules(CustomGameRules rules) { currentGameRules.Value = rules; }
        public void ResetRules() { SetRules(CustomGameRules.Default); }

        /// <summary>Obstacle cards offered each round.</summary>
        public int GetObstacleToGenerateCount() { return 4; }
    }

    /// <summary>The podium: finishers are placed on its spots in finishing order.</summary>
    public class EndGamePlatform : MonoBehaviour
    {
        public Transform[] playerSpawnsInFinishOrder;

        public void PlacePlayers()
        {
            List<PlayerData> finishers = GameManager.Players.OrderBy(player => player.rank.Value < 2 ? int.MaxValue : player.rank.Value).ToList();
            for (int index = 0; index < finishers.Count; index++)
            {
                finishers[index].car.position = playerSpawnsInFinishOrder[index].position;
                finishers[index].car.rotation = playerSpawnsInFinishOrder[index].rotation;
            }
        }
    }

    public class FinishLine : MonoBehaviour
    {
        public Material[] playerLightsMaterials;
        /// <summary>Every player's light starts off.</summary>
        private void Awake()
        {
            foreach (Material light in playerLightsMaterials) light.color = Color.white;
        }
    }

    /// <summary>Stand-in only: starts the game from nothing at its main menu.</summary>
    public static class GameStartup
    {
        public static void Launch()
        {
            EngineLoop.Reset();
            GameManager.Players.Clear();
            GameScenes.Register();
            Game.GameMode.GameMode classic = Game.GameMode.GameMode.Create("Classic", true, 4);
            Game.GameMode.GameMode.Create("Rush", true, 4);
            Game.GameMode.GameMode.Create("Solo", false, 1);
            GameScenes.BuildGameManager(classic);
            SceneManager.LoadScene("MainMenu");
        }
    }
}

namespace Game.GameMode
{
    public class GameMode : ScriptableObject
    {
        public bool isMultiplayer;
        public int maxPlayerCount;

        internal static GameMode Create(string modeName, bool multiplayer, int players)
        {
            GameMode mode = CreateInstance<GameMode>();
            mode.name = modeName;
            mode.isMultiplayer = multiplayer;
            mode.maxPlayerCount = players;
            return mode;
        }
    }
}

namespace Game.Scores
{
    public enum ScoreChunkType { Racing, Obstacle }

    public class ScoreChunk
    {
        public enum ScoreDisplayType { None, Points }

        public ScoreChunkType type;
        public int rank;
        public int points;
        public int roundIndex;
        public ScoreDisplayType scoreDisplay = ScoreDisplayType.Points;
        public bool scoreForceDisplay;

        /// <summary>Racing points of the player's place under the current rules; places past fourth score nothing.</summary>
        public static int GetScore(Player.PlayerData playerData, ScoreChunkType scoreChunkType)
        {
            if (scoreChunkType != ScoreChunkType.Racing) return 0;
            GameManagerNetworkVariables.CustomGameRules rules = GameManager.instance.networkVariables.currentGameRules.Value;
            switch (playerData.rank.Value - 2)
            {
                case 0: return rules.pointsRacingFirst;
                case 1: return rules.pointsRacingSecond;
                case 2: return rules.pointsRacingThird;
                case 3: return rules.pointsRacingFourth;
                default: return 0;
            }
        }
    }

    public class PlayerScore
    {
        private readonly List<ScoreChunk> chunks = new List<ScoreChunk>();
        public string playerName;
        public int Total => chunks.Sum(chunk => chunk.points);
        public void AddChunk(ScoreChunk chunk) { chunks.Add(chunk); }
        public List<ScoreChunk> GetChunks(int roundIndex) { return chunks.Where(chunk => chunk.roundIndex == roundIndex).ToList(); }
    }

    public static class TextProcessor
    {
        /// <summary>A label, four spaces, then the place.</summary>
        public static string GetChunkText(ScoreChunk scoreChunk)
        {
            return scoreChunk.type.ToString() + "    " + (scoreChunk.rank + 1).ToString();
        }
    }
}

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        /// <summary>Finishing place plus two; below two the player has not finished.</summary>
        public NetworkVariable<int> rank = new NetworkVariable<int>(0);
        public ulong clientId;
        public string playerName;
        public Transform car;
        public PlayerScore score = new PlayerScore();
    }

    public class SphereCarController : MonoBehaviour { }

    public class RandomPositionPlayerSpawner : MonoBehaviour
    {
        private List<Transform> spawnPositions = new List<Transform>();

        public int SpawnCount => spawnPositions.Count;

        public Transform GetSpawnPoint(int index)
        {
            return spawnPositions[index];
        }

        internal void AddSpawn(Transform spawn) { spawnPositions.Add(spawn); }
    }

    public class PlayerRaceRecapDisplay : MonoBehaviour
    {
        public Transform ghost;

        public void PlaceGhostAtSpawn(RandomPositionPlayerSpawner spawner, int playerIndex)
        {
            Transform spawn = spawner.GetSpawnPoint(playerIndex);
            ghost.position = spawn.position;
            ghost.rotation = spawn.rotation;
        }
    }
}

namespace Utils.Networking
{
    public static class ConnectionApprovalCheck
    {
        public static bool ApproveConnection(ulong clientId) { return !CheckIfGameIsFull(); }

        /// <summary>Full at the current mode's cap, and never above four.</summary>
        public static bool CheckIfGameIsFull()
        {
            return Game.GameManager.Players.Count >= Mathf.Min(4, Game.GameManager.instance.currentGameMode.maxPlayerCount);
        }
    }

    /// <summary>Transport of local games.</summary>
    public class LocalNetworkTransport : NetworkTransport { }

    /// <summary>Transport of online games.</summary>
    public class OnlineNetworkTransport : NetworkTransport { }
}

namespace Lobbies
{
    /// <summary>Stand-in for the online lobby service: a lobby as large as asked, with a joinable flag.</summary>
    public sealed class Lobby
    {
        internal Lobby(int maxMembers) { MaxMembers = maxMembers; }
        public int MaxMembers { get; }
        public bool Joinable { get; set; } = true;
    }

    public static class LobbyService
    {
        public static System.Threading.Tasks.Task<Lobby> CreateLobbyAsync(int maxMembers)
        {
            return System.Threading.Tasks.Task.FromResult(new Lobby(maxMembers));
        }
    }
}
