// Stand-in for the host game's scenes, written as plain code instead of scene files: each
// builds its objects inactive, sets their fields, then activates them, as a scene load does.
// The per-player objects carry the game's native four. No art: textures are blank.
using System;
using System.Linq;
using Game.Scores;
using Menus;
using Menus.UI.Rules;
using Player;
using TMPro;
using UI;
using UI.ScoreBoard;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utils.Networking;

namespace Game
{
    public static class GameScenes
    {
        private const int NativePlayers = 4;

        internal static void Register()
        {
            SceneManager.RegisterScene("MainMenu", BuildMainMenu);
            SceneManager.RegisterScene("Lobby", BuildLobby);
            SceneManager.RegisterScene("Race", BuildRace);
        }

        internal static void BuildGameManager(Game.GameMode.GameMode mode)
        {
            GameObject root = Root("GameManager", false);
            GameManager manager = root.AddComponent<GameManager>();
            manager.networkManager = root.AddComponent<NetworkManager>();
            manager.localTransport = root.AddComponent<LocalNetworkTransport>();
            manager.onlineTransport = root.AddComponent<OnlineNetworkTransport>();
            manager.networkVariables = root.AddComponent<GameManagerNetworkVariables>();
            manager.currentGameMode = mode;
            manager.inGameRenderTexture = Enumerable.Range(0, NativePlayers)
                .Select(index => new RenderTexture(512, 512, 24) { name = "InGameRender " + index }).ToArray();
            manager.playerRaceRecapDisplays = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                PlayerRaceRecapDisplay display = Child("RaceRecap " + index, root.transform, false).AddComponent<PlayerRaceRecapDisplay>();
                display.ghost = Child("Ghost", display.transform, false).transform;
                return display;
            }).ToArray();
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.SetActive(true);
        }

        private static void BuildMainMenu()
        {
            GameObject events = Root("EventSystem", false);
            events.AddComponent<EventSystem>();
            GameObject canvas = CanvasRoot("MainMenuCanvas");
            canvas.AddComponent<MainMenu>();
            Text("ClassicModeBadge", canvas.transform, "2-4p");
            Activate(events, canvas);
        }

        private static void BuildLobby()
        {
            GameObject events = Root("EventSystem", false);
            events.AddComponent<EventSystem>();

            GameObject lobbyCanvas = CanvasRoot("LobbyCanvas");
            LobbyMenu lobby = lobbyCanvas.AddComponent<LobbyMenu>();
            GameObject seats = Child("Seats", lobbyCanvas.transform);
            Stretch(seats, new Vector2(40f, 40f), new Vector2(-40f, -80f));
            seats.AddComponent<HorizontalLayoutGroup>().spacing = 20f;
            lobby.playerSeats = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                GameObject seatObject = Child("Seat " + index, seats.transform);
                Place(seatObject, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(440f, 960f));
                LobbySeat seat = seatObject.AddComponent<LobbySeat>();
                RenderTexture preview = new RenderTexture(256, 256, 16) { name = "LobbyPreview " + index };
                Child("PreviewCamera", seatObject.transform, false).AddComponent<Camera>().targetTexture = preview;
                Child("Preview", seatObject.transform).AddComponent<RawImage>().texture = preview;
                seat.nameLabel = Text("Name", seatObject.transform, "...");
                return seat;
            }).ToArray();

            GameObject levelCanvas = CanvasRoot("LevelSelectCanvas");
            LevelSelect levelSelect = levelCanvas.AddComponent<LevelSelect>();
            GameObject times = Child("BestTimes", levelCanvas.transform);
            times.AddComponent<VerticalLayoutGroup>();
            levelSelect.playerBestTimes = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                GameObject rowObject = Child("BestTime " + index, times.transform);
                BestTimeRow row = rowObject.AddComponent<BestTimeRow>();
                rowObject.AddComponent<FloatingLayoutElement>();
                row.label = Text("Time", rowObject.transform, string.Empty);
                return row;
            }).ToArray();

            GameObject rulesCanvas = CanvasRoot("RulesCanvas");
            GameRulesMenu rules = rulesCanvas.AddComponent<GameRulesMenu>();
            GameObject options = Child("Options", rulesCanvas.transform);
            options.AddComponent<VerticalLayoutGroup>();
            GameRulesOption[] list =
            {
                Option<GameRulesOptionPointsToWin>(options.transform, "Points to win"),
                Option<GameRulesOptionPointsRacingFirst>(options.transform, "Points 1st"),
                Option<GameRulesOptionPointsRacingSecond>(options.transform, "Points 2nd"),
                Option<GameRulesOptionPointsRacingThird>(options.transform, "Points 3rd"),
                Option<GameRulesOptionPointsRacingFourth>(options.transform, "Points 4th")
            };
            rules.SetRulesValues(new GameRulesValues { options = new[] { new GameRulesOptionList { gameRulesOptionList = list } } });
            Activate(events, lobbyCanvas, levelCanvas, rulesCanvas);
        }

        private static GameRulesOption Option<T>(Transform parent, string displayName) where T : GameRulesOption
        {
            GameObject row = Child(typeof(T).Name, parent);
            T option = row.AddComponent<T>();
            Image button = Child("Button", row.transform).AddComponent<Image>();
            option.Build(Text("Name", row.transform, string.Empty), Text("Value", row.transform, string.Empty), button, displayName);
            return option;
        }

        private static void BuildRace()
        {
            AddGround(new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 60f));
            AddSpawner(new Vector3(-3f, 0.5f, 0f), new Vector3(-1f, 0.5f, 0f), new Vector3(1f, 0.5f, 0f), new Vector3(3f, 0.5f, 0f));
            AddRaceMenus();
        }

        /// <summary>A flat ground box in the active scene.</summary>
        public static BoxCollider AddGround(Vector3 center, Vector3 size)
        {
            GameObject ground = Root("Ground", false);
            ground.transform.position = center;
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = size;
            ground.SetActive(true);
            return box;
        }

        /// <summary>The start grid: one spawn per position, all facing the track's forward (+z).</summary>
        public static RandomPositionPlayerSpawner AddSpawner(params Vector3[] positions)
        {
            GameObject root = Root("PlayerSpawner", false);
            RandomPositionPlayerSpawner spawner = root.AddComponent<RandomPositionPlayerSpawner>();
            for (int index = 0; index < positions.Length; index++)
            {
                GameObject spawn = Child("Spawn " + index, root.transform, false);
                spawn.transform.position = positions[index];
                spawner.AddSpawn(spawn.transform);
            }
            root.SetActive(true);
            return spawner;
        }

        /// <summary>The finish line, the podium, the obstacle-selection menu and the score board.</summary>
        public static void AddRaceMenus()
        {
            GameObject finish = Root("FinishLine", false);
            finish.AddComponent<FinishLine>().playerLightsMaterials = Enumerable.Range(0, NativePlayers)
                .Select(index => new Material { name = "FinishLight " + index }).ToArray();

            GameObject podium = Root("EndGamePlatform", false);
            podium.transform.position = new Vector3(0f, 0f, 40f);
            podium.AddComponent<EndGamePlatform>().playerSpawnsInFinishOrder = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                Transform spot = Child("Spot " + index, podium.transform, false).transform;
                spot.localPosition = new Vector3(index * 2f - 3f, 1f, 0f);
                return spot;
            }).ToArray();

            GameObject selection = CanvasRoot("ObstacleSelectionCanvas");
            InGameMenu menu = selection.AddComponent<InGameMenu>();
            menu.obstacleSelectionCanvas = selection.GetComponent<Canvas>();
            GameObject container = Child("MainContainer", selection.transform);
            menu.obstacleSelectionMainContainer = Stretch(container, Vector2.zero, Vector2.zero);
            menu.obstacleSelectionElementHolder = Stretch(Child("ElementHolder", container.transform), Vector2.zero, Vector2.zero);
            GameObject subCanvas = Child("SubCanvas", container.transform);
            Stretch(subCanvas, Vector2.zero, Vector2.zero);
            menu.obstacleSelectionSubCanvas = subCanvas.AddComponent<Canvas>();
            subCanvas.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            menu.cursorSpawns = Enumerable.Range(0, NativePlayers).Select(index => Place(Child("CursorSpawn " + index, container.transform),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(140f, -200f - 180f * index), new Vector2(200f, 160f))).ToArray();
            menu.playerCursors = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                PlayerCursor cursor = Child("Cursor " + index, container.transform).AddComponent<PlayerCursor>();
                cursor.playerNameLabel = Text("Name", cursor.transform, "P" + (index + 1));
                return cursor;
            }).ToArray();

            GameObject board = CanvasRoot("ScoreBoardCanvas");
            ScoreBoardMenu scoreBoard = board.AddComponent<ScoreBoardMenu>();
            scoreBoard.labelGenerator = board.AddComponent<FloatingTextLabelGenerator>();
            GameObject bar = Child("MainScoreBar", board.transform);
            Place(bar, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -80f), new Vector2(-200f, 40f));
            ScoreBar scoreBar = bar.AddComponent<ScoreBar>();
            scoreBoard.mainScoreBar = scoreBar;
            scoreBar.finishModeTargets = Enumerable.Range(0, NativePlayers).Select(index => Place(Child("FinishTarget " + index,
                bar.transform), new Vector2(0.2f * (index + 1), 0f), new Vector2(0.2f * (index + 1), 0f), Vector2.zero, new Vector2(40f, 40f))).ToArray();
            scoreBoard.playersScoreIndicators = Enumerable.Range(0, NativePlayers).Select(index =>
            {
                RectTransform target = Place(Child("MovingTarget " + index, bar.transform), Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(40f, 40f));
                GameObject indicatorObject = Child("Indicator " + index, bar.transform);
                PlayerScoreIndicator indicator = indicatorObject.AddComponent<PlayerScoreIndicator>();
                indicator.currentTransform = (RectTransform)indicatorObject.transform;
                indicator.scoreLabel = Text("Score", indicatorObject.transform, "0");
                indicator.movingTarget = target;
                indicator.positionEase.target = target;
                indicator.scoreBar = scoreBar;
                return indicator;
            }).ToArray();
            GameObject rows = Child("Rows", board.transform);
            Stretch(rows, new Vector2(40f, 40f), new Vector2(-40f, -160f));
            FloatingLayout layout = rows.AddComponent<FloatingLayout>();
            layout.layout = rows.AddComponent<HorizontalLayoutGroup>();
            scoreBoard.playerScoreElementsLayout = layout;
            scoreBoard.playersScoreElements = Enumerable.Range(0, NativePlayers).Select(index => ScoreRow(rows.transform, index, layout)).ToArray();
            for (int index = 0; index < NativePlayers; index++)
                scoreBoard.playersScoreElements[index].playerScoreIndicator = scoreBoard.playersScoreIndicators[index];
            GameManager.instance.scoreBoardMenu = scoreBoard;
            Activate(finish, podium, selection, board);
        }

        private static PlayerScoreElement ScoreRow(Transform parent, int index, FloatingLayout layout)
        {
            GameObject rowObject = Child("ScoreRow " + index, parent);
            Place(rowObject, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(440f, 860f));
            PlayerScoreElement row = rowObject.AddComponent<PlayerScoreElement>();
            rowObject.AddComponent<FloatingLayoutElement>().layout = layout;
            row.roundTimeLabel = Text("RoundTime", Child("DurationRow", rowObject.transform).transform, string.Empty);
            row.playerCarThumbnail = Child("Thumbnail", Child("AvatarHolder", rowObject.transform).transform).AddComponent<RawImage>();
            row.scoreLabel = Text("Score", rowObject.transform, string.Empty);
            row.playerNameLabel = Text("Name", Child("NameRow", rowObject.transform).transform, string.Empty);
            row.playerAvatar = Child("Avatar", Child("AvatarFrame", rowObject.transform).transform).AddComponent<Image>();
            row.checkPointIndicatorsHolder = (RectTransform)Child("CheckPoints", rowObject.transform).transform;
            GameObject labels = Child("Labels", rowObject.transform);
            labels.AddComponent<VerticalLayoutGroup>();
            row.labelsHolder = (RectTransform)labels.transform;
            return row;
        }

        private static GameObject Root(string name, bool rect)
        {
            GameObject root = new GameObject(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            root.SetActive(false);
            return root;
        }

        private static GameObject Child(string name, Transform parent, bool rect = true)
        {
            GameObject child = new GameObject(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            child.transform.SetParent(parent, false);
            return child;
        }

        private static GameObject CanvasRoot(string name)
        {
            GameObject root = Root(name, true);
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
            root.AddComponent<Canvas>();
            root.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            return root;
        }

        private static RectTransform Place(GameObject gameObject, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static RectTransform Stretch(GameObject gameObject, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rect = Place(gameObject, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        private static TMP_Text Text(string name, Transform parent, string text)
        {
            TMP_Text label = Child(name, parent).AddComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        private static void Activate(params GameObject[] roots)
        {
            foreach (GameObject root in roots) root.SetActive(true);
        }
    }
}
