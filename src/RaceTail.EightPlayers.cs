/*
 * A rules-menu row that shows and steps the points given for one lower finishing place, chosen by
 * PlaceIndex. Reading, comparing and changing the value are all handed to EightPlayerModePlugin.
 * Init uses reflection to find the base class's private name label and button. LateUpdate then
 * colors the name when that button is the current UI selection.
 */
using Game;
using HarmonyLib;
using Menus.UI.Rules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace LanleVo.EightPlayers
{
    public sealed class DynamicRacePlaceRuleOption : GameRulesOption
    {
        Graphic nameGraphic;
        GameObject optionButtonObject;
        Color deselectedNameColor;
        bool hasDeselectedNameColor;
        /// <summary>
        /// Selects which finishing place this row edits. It is set from outside and passed
        /// unchanged to every plugin call.
        /// </summary>
        internal int PlaceIndex { get; set; }
        public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules currentRules)
        { return EightPlayerModePlugin.CompareDynamicTailScoreToDefault(currentRules, PlaceIndex); }
        public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules currentRules)
        {
            // A dash is shown when the ExtendRacingPoints setting is missing or turned off.
            // Otherwise the current score for this place is shown.
            return EightPlayerModePlugin.ExtendRacingPoints == null || !EightPlayerModePlugin.ExtendRacingPoints.Value ? "—" :
                EightPlayerModePlugin.GetDynamicTailScore(currentRules, PlaceIndex).ToString();
        }
        public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules currentRules)
        { EightPlayerModePlugin.AdjustDynamicTailScore(currentRules, PlaceIndex, -1); }
        public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules currentRules)
        { EightPlayerModePlugin.AdjustDynamicTailScore(currentRules, PlaceIndex, 1); }
        public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules currentRules) { }
        public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules currentRules) { }

        public override void Init(GameManagerNetworkVariables.CustomGameRules currentRules, UnityEngine.Events.UnityAction onEnter)
        {
            base.Init(currentRules, onEnter);
            // The base class fields "nameLabel" and "customButton" are private, so they are read
            // by name. If either field is not found, its reference stays null.
            var nameLabelField = AccessTools.Field(typeof(GameRulesOption), "nameLabel");
            nameGraphic = nameLabelField == null ? null : nameLabelField.GetValue(this) as Graphic;
            // The color at the first Init is taken as the color when the row is not selected; a
            // later Init may find the selected color. LateUpdate uses it to restore the name when
            // selection moves away.
            if (nameGraphic != null && !hasDeselectedNameColor) { deselectedNameColor = nameGraphic.color; hasDeselectedNameColor = true; }
            var buttonField = AccessTools.Field(typeof(GameRulesOption), "customButton");
            Component button = buttonField == null ? null : buttonField.GetValue(this) as Component;
            optionButtonObject = button == null ? null : button.gameObject;
        }

        void LateUpdate()
        {
            // The method does nothing unless Init found a name label.
            if (nameGraphic == null || !hasDeselectedNameColor) return;
            EventSystem eventSystem = EventSystem.current;
            bool selected = eventSystem != null && optionButtonObject != null &&
                eventSystem.currentSelectedGameObject == optionButtonObject;
            // A fixed dark color is used while this row's button is selected, and the saved color
            // is used otherwise. A missing EventSystem or button counts as not selected.
            nameGraphic.color = selected
                ? new Color(0.05882353f, 0.14901961f, 0.16862746f, 1f)
                : deselectedNameColor;
        }
    }

}
