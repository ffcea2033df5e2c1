// Stand-in for the host game's menus (Menus, Menus.UI.Rules) with their native four: the main
// menu's host and join entry points, the lobby seats and joinable state, the level
// select's best times, the in-game obstacle-selection cursors, and the rules menu with its
// five native scoring options.
using System.Linq;
using System.Threading.Tasks;
using Game;
using Lobbies;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using CustomGameRules = Game.GameManagerNetworkVariables.CustomGameRules;

namespace Menus
{
    public class MainMenu : MonoBehaviour
    {
        /// <summary>Creates the online lobby, then hosts on the online transport.</summary>
        public async Task HostNetworkGame()
        {
            GameManager manager = GameManager.instance;
            manager.lobby = await LobbyService.CreateLobbyAsync(4);
            manager.Host(manager.onlineTransport);
        }

        public void JoinNetworkGame() { GameManager.instance.Join(GameManager.instance.onlineTransport); }
        public void HostLocalGame() { GameManager.instance.Host(GameManager.instance.localTransport); }
        public void JoinLocalGame() { GameManager.instance.Join(GameManager.instance.localTransport); }
    }

    public class LobbySeat : MonoBehaviour
    {
        public int seatIndex;
        public TMP_Text nameLabel;
    }

    public class LobbyMenu : MonoBehaviour
    {
        public LobbySeat[] playerSeats;

        private void Awake()
        {
            for (int index = 0; index < playerSeats.Length; index++) playerSeats[index].seatIndex = index;
        }

        private void Update()
        {
            for (int index = 0; index < GameManager.Players.Count && index < playerSeats.Length; index++)
                playerSeats[index].nameLabel.text = GameManager.Players[index].playerName;
            UpdateSteamLobbyStatus();
        }

        /// <summary>The online lobby takes new members while the game is not full.</summary>
        private void UpdateSteamLobbyStatus()
        {
            Lobby lobby = GameManager.instance.lobby;
            if (lobby == null) return;
            lobby.Joinable = GameManager.Players.Count < 4;
        }
    }

    public class BestTimeRow : MonoBehaviour
    {
        public TMP_Text label;
    }

    public class LevelSelect : MonoBehaviour
    {
        public BestTimeRow[] playerBestTimes;

        private void Awake()
        {
            foreach (BestTimeRow row in playerBestTimes) row.label.text = "--:--";
        }
    }

    public class PlayerCursor : MonoBehaviour
    {
        public TMP_Text playerNameLabel;
    }

    public class InGameMenu : MonoBehaviour
    {
        public PlayerCursor[] playerCursors;
        public RectTransform[] cursorSpawns;
        public RectTransform obstacleSelectionMainContainer;
        public Canvas obstacleSelectionCanvas;
        public Canvas obstacleSelectionSubCanvas;
        public RectTransform obstacleSelectionElementHolder;

        private void Awake() { GameManager.instance.inGameMenu = this; }

        public Vector3 GetCursorSpawnPosition(int positionIndex)
        {
            return cursorSpawns[positionIndex].position;
        }

        /// <summary>Puts every player's cursor at its waiting spot for the obstacle choice.</summary>
        public void StartObstacleSelection()
        {
            for (int index = 0; index < GameManager.Players.Count; index++)
                GameManager.instance.GetPlayerCursor(index).transform.position = GetCursorSpawnPosition(index);
        }
    }
}

namespace Menus.UI.Rules
{
    public abstract class GameRulesOption : MonoBehaviour
    {
        private TMP_Text nameLabel;
        private TMP_Text valueLabel;
        private Image customButton;
        protected string optionDisplayName;
        private UnityAction onEnter;

        public abstract int CompareToDefaultValue(CustomGameRules currentRules);
        public abstract string ValueLabel(CustomGameRules currentRules);
        public abstract void PreviousValue(ref CustomGameRules currentRules);
        public abstract void NextValue(ref CustomGameRules currentRules);
        public abstract void ValidateValue(ref CustomGameRules currentRules);
        public abstract void ApplyValue(ref CustomGameRules currentRules);

        public virtual void Init(CustomGameRules currentRules, UnityAction onEnter)
        {
            this.onEnter = onEnter;
            if (!string.IsNullOrEmpty(optionDisplayName)) UpdateNameLabel(optionDisplayName);
            UpdateStyle();
        }

        internal void Build(TMP_Text name, TMP_Text value, Image button, string displayName)
        {
            nameLabel = name;
            valueLabel = value;
            customButton = button;
            optionDisplayName = displayName;
        }

        public void UpdateNameLabel(string text) { nameLabel.text = text; }

        /// <summary>Shows the value, coloured by how it compares with the default.</summary>
        public void UpdateStyle()
        {
            CustomGameRules rules = GameManager.instance.networkVariables.currentGameRules.Value;
            valueLabel.text = ValueLabel(rules);
            int comparison = CompareToDefaultValue(rules);
            valueLabel.color = comparison == 0 ? Color.white : comparison > 0 ? Color.green : Color.red;
        }

        /// <summary>The host steps the option down.</summary>
        public void SelectPrevious() { Step(false); }

        /// <summary>The host steps the option up.</summary>
        public void SelectNext() { Step(true); }

        private void Step(bool next)
        {
            if (!GameManager.instance.networkManager.IsServer) return;
            CustomGameRules rules = GameManager.instance.networkVariables.currentGameRules.Value;
            if (next) NextValue(ref rules);
            else PreviousValue(ref rules);
            ValidateValue(ref rules);
            UpdateRules(rules);
        }

        public void UpdateRules(CustomGameRules rules)
        {
            ApplyValue(ref rules);
            GameManager.instance.networkVariables.SetRules(rules);
            GameRulesMenu.UpdateOptionValues();
        }
    }

    /// <summary>An option that steps one integer field of the rules, never below zero.</summary>
    public abstract class GameRulesOptionPoints : GameRulesOption
    {
        protected abstract ref int Points(ref CustomGameRules rules);

        public override int CompareToDefaultValue(CustomGameRules currentRules)
        {
            CustomGameRules defaults = CustomGameRules.Default;
            return Points(ref currentRules).CompareTo(Points(ref defaults));
        }

        public override string ValueLabel(CustomGameRules currentRules) { return Points(ref currentRules).ToString(); }
        public override void PreviousValue(ref CustomGameRules currentRules) { Points(ref currentRules)--; }
        public override void NextValue(ref CustomGameRules currentRules) { Points(ref currentRules)++; }
        public override void ValidateValue(ref CustomGameRules currentRules)
        {
            if (Points(ref currentRules) < 0) Points(ref currentRules) = 0;
        }
        public override void ApplyValue(ref CustomGameRules currentRules) { }
    }

    public sealed class GameRulesOptionPointsToWin : GameRulesOptionPoints
    {
        protected override ref int Points(ref CustomGameRules rules) { return ref rules.pointsToWin; }
    }

    public sealed class GameRulesOptionPointsRacingFirst : GameRulesOptionPoints
    {
        protected override ref int Points(ref CustomGameRules rules) { return ref rules.pointsRacingFirst; }
    }

    public sealed class GameRulesOptionPointsRacingSecond : GameRulesOptionPoints
    {
        protected override ref int Points(ref CustomGameRules rules) { return ref rules.pointsRacingSecond; }
    }

    public sealed class GameRulesOptionPointsRacingThird : GameRulesOptionPoints
    {
        protected override ref int Points(ref CustomGameRules rules) { return ref rules.pointsRacingThird; }
    }

    public sealed class GameRulesOptionPointsRacingFourth : GameRulesOptionPoints
    {
        protected override ref int Points(ref CustomGameRules rules) { return ref rules.pointsRacingFourth; }
    }

    [System.Serializable]
    public class GameRulesOptionList
    {
        public GameRulesOption[] gameRulesOptionList;
    }

    [System.Serializable]
    public class GameRulesValues
    {
        public GameRulesOptionList[] options;
    }

    public class GameRulesMenu : MonoBehaviour
    {
        private static GameRulesMenu current;
        private GameRulesValues rulesValues;

        internal void SetRulesValues(GameRulesValues values) { rulesValues = values; }

        private void Awake()
        {
            current = this;
            BuildUI();
        }

        public void BuildUI()
        {
            CustomGameRules rules = GameManager.instance.networkVariables.currentGameRules.Value;
            foreach (GameRulesOption option in AllOptions()) option.Init(rules, null);
        }

        /// <summary>Refreshes every option's value label from the rules in force.</summary>
        public static void UpdateOptionValues()
        {
            if (current == null) return;
            foreach (GameRulesOption option in current.AllOptions()) option.UpdateStyle();
        }

        private GameRulesOption[] AllOptions()
        {
            return rulesValues.options.SelectMany(list => list.gameRulesOptionList).Where(option => option != null).ToArray();
        }
    }
}
