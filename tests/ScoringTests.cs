/*
 * Tests of the racing points the plug-in adds for places five to eight, and of how it scales the
 * winning target to the lobby size. The host's lobby rules are checked as players join and leave,
 * as a game starts, and after a new session. Edits in the added rule rows and in the game's own
 * options are also checked. A named network message carries the rows from host to clients. Its
 * format is exercised from both ends with hand-built messages, and the scaling helpers are checked
 * directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using Game.Scores;
using Menus;
using Menus.UI.Rules;
using Player;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils.Networking;
using Xunit;
using CustomGameRules = Game.GameManagerNetworkVariables.CustomGameRules;

namespace LanleVo.EightPlayers.Tests
{
    public class ScoringTests : PluginSession
    {
        private const string MessageName = "LanleVo.EightPlayers.DynamicScoring.v1";

        private static CustomGameRules Rules => Manager.networkVariables.currentGameRules.Value;

        /// <summary>
        /// Winning target followed by the first four places' points, the values these tests
        /// compare.
        /// </summary>
        private static int[] Points(CustomGameRules rules)
        {
            return new[] { rules.pointsToWin, rules.pointsRacingFirst, rules.pointsRacingSecond, rules.pointsRacingThird, rules.pointsRacingFourth };
        }

        private static DynamicRacePlaceRuleOption[] Rows()
        {
            return Resources.FindObjectsOfTypeAll<DynamicRacePlaceRuleOption>().OrderBy(row => row.PlaceIndex).ToArray();
        }

        private static string Text(Component row, string child)
        {
            return row.transform.Find(child).GetComponent<TMP_Text>().text;
        }

        /// <summary>
        /// Writes the values as 4-byte integers. A server broadcasts them reliably in order; a
        /// client sends only to the given target.
        /// </summary>
        private static void Send(NetworkManager sender, ulong target, params int[] values)
        {
            using (FastBufferWriter writer = new FastBufferWriter(values.Length * 4, Allocator.Temp))
            {
                foreach (int value in values) writer.WriteValueSafe(value);
                if (sender.IsServer) sender.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
                else sender.CustomMessagingManager.SendNamedMessage(MessageName, target, writer);
            }
        }

        [Fact]
        public void LobbyRulesFollowThePlayerCountWithoutStacking()
        {
            HostOnline(1);
            // Host plus five remotes makes six players; the list is kept so that three of them can
            // be shut down later.
            List<NetworkManager> remotes = Enumerable.Range(0, 5).Select(index => JoinRemote()).ToList();
            Frames(3);
            // Consistent with the default target of 20 scaled from four to six players: 20 × 6 / 4
            // = 30.
            Assert.Equal(new[] { 30, 6, 5, 4, 3 }, Points(Rules));
            Assert.Contains("Barème verrouillé pour 6 joueurs : 6 / 5 / 4 / 3 / 2 / 1; objectif 20 -> 30.", Log);
            JoinRemote();
            Frames(3);
            // A seventh player gives 20 × 7 / 4 = 35, worked from the default 20 and not from the
            // 30 already applied.
            Assert.Equal(new[] { 35, 7, 6, 5, 4 }, Points(Rules));
            remotes.Take(3).ToList().ForEach(remote => remote.Shutdown());
            Frames(3);
            // With four players left the rules fall back to the defaults.
            Assert.Equal(Points(CustomGameRules.Default), Points(Rules));

            JoinRemote();
            JoinRemote();
            Frames(3);
            int plans = Regex.Matches(Log, "Barème verrouillé pour 6 joueurs").Count;
            // Starting the game must write the six-player plan exactly once more.
            Manager.StartGame();
            Assert.Equal(plans + 1, Regex.Matches(Log, "Barème verrouillé pour 6 joueurs").Count);
            JoinRemote();
            Frames(3);
            // A player joining after the start leaves the six-player values in place.
            Assert.Equal(new[] { 30, 6, 5, 4, 3 }, Points(Rules));

            Manager.networkManager.Shutdown();
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
            HostOnline(6);
            Frames(3);
            // A fresh host session with six players gets 30 again, so nothing carries over from
            // the earlier session.
            Assert.Equal(new[] { 30, 6, 5, 4, 3 }, Points(Rules));
        }

        [Fact]
        public void HostEditsRowsAndNativeOptionsThenResetsToAutomatic()
        {
            HostOnline(6);
            Frames(3);
            DynamicRacePlaceRuleOption[] rows = Rows();
            Find<GameRulesMenu>().BuildUI();
            // Building the rules menu again must not add another set of rows.
            Assert.Equal(4, Rows().Length);
            Transform options = rows[0].transform.parent;
            Assert.Equal(new[] { "Points 5e", "Points 6e", "Points 7e", "Points 8e" }, rows.Select(row => Text(row, "Name")));
            // The four added rows sit as children 5 to 8 of the options container.
            Assert.Equal(rows.Select(row => row.transform), Enumerable.Range(5, 4).Select(options.GetChild));
            // For six players places five to eight default to 2, 1, 0 and 0.
            Assert.Equal(new[] { "2", "1", "0", "0" }, rows.Select(row => Text(row, "Value")));

            rows[0].SelectNext();
            Assert.Equal("3", Text(rows[0], "Value"));
            // A value the host changed is shown in green.
            Assert.True(rows[0].transform.Find("Value").GetComponent<TMP_Text>().color == Color.green);
            EventSystem.current.SetSelectedGameObject(rows[0].transform.Find("Button").gameObject);
            Frames(1);
            // Selecting the row's button recolours its name; after the menu is rebuilt and the
            // selection cleared, the name is white again.
            Assert.True(rows[0].transform.Find("Name").GetComponent<TMP_Text>().color == new Color(0.05882353f, 0.14901961f, 0.16862746f, 1f));
            Find<GameRulesMenu>().BuildUI();
            EventSystem.current.SetSelectedGameObject(null);
            Frames(1);
            Assert.True(rows[0].transform.Find("Name").GetComponent<TMP_Text>().color == Color.white);
            JoinRemote();
            Frames(3);
            // Because a row was edited, a seventh player does not rescale the plan, and the log
            // says the custom plan was kept.
            Assert.Equal(new[] { 30, 6, 5, 4, 3 }, Points(Rules));
            Assert.Contains("Barème personnalisé conservé pour 7 joueurs.", Log);

            Manager.networkVariables.ResetRules();
            // Resetting returns to automatic scaling for the seven players present, while the
            // edited row still shows 3.
            Assert.Equal(new[] { 35, 7, 6, 5, 4 }, Points(Rules));
            Assert.Equal("3", Text(rows[0], "Value"));
            options.GetComponentsInChildren<GameRulesOptionPointsRacingFirst>()[0].SelectNext();
            JoinRemote();
            Frames(3);
            // A host edit to the game's own first-place option is kept when the next player joins;
            // only the target is still scaled.
            Assert.Equal(new[] { 35, 8, 6, 5, 4 }, Points(Rules));
        }

        [Fact]
        public void HostSendsTheTailToClientsAndRefusesClientMessages()
        {
            HostOnline(1);
            NetworkManager peer = JoinRemote();
            List<int[]> received = new List<int[]>();
            peer.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, (sender, reader) =>
            {
                int[] values = new int[reader.Length / 4];
                for (int index = 0; index < values.Length; index++) reader.ReadValueSafe(out values[index]);
                received.Add(values);
            });
            for (int index = 0; index < 4; index++) JoinRemote();
            Frames(3);
            int[] last = received.Last();
            // The first value is left out of the check; the rest must match the six-player tail
            // twice over.
            Assert.Equal(new[] { 0, 2, 1, 0, 0, 2, 1, 0, 0 }, last.Skip(1));
            int count = received.Count;
            Frames(21);
            Assert.True(received.Count > count);
            // After 21 more frames the host has sent again, and the latest message matches the
            // previous one, first value included.
            Assert.Equal(last, received.Last());

            // A message from a client to the server must not change the host's rows.
            Send(peer, NetworkManager.ServerClientId, 99, 1, 50, 50, 50, 50, 2, 1, 0, 0);
            Assert.Equal("2", Text(Rows()[0], "Value"));
        }

        [Fact]
        public void ClientTakesOnlyNewFullMessagesFromTheServer()
        {
            NetworkManager host = Remote<OnlineNetworkTransport>(true);
            Find<MainMenu>().JoinNetworkGame();
            Frames(3);
            Send(host, 0, 5, 1, 9, 8, 7, 6, 2, 1, 0, 0);
            // Values three to six of an accepted message become the four row values.
            Assert.Equal(new[] { "9", "8", "7", "6" }, Rows().Select(row => Text(row, "Value")));
            // A message whose first value is below the last accepted one is ignored.
            Send(host, 0, 4, 1, 1, 1, 1, 1, 2, 1, 0, 0);
            // A message one value short is ignored even though its first value is higher.
            Send(host, 0, 6, 1, 1, 1, 1, 1, 2, 1, 0);
            Assert.Equal("9", Text(Rows()[0], "Value"));
            Send(host, 0, 5, 1, 3, 8, 7, 6, 2, 1, 0, 0);
            // A message whose first value equals the accepted one still updates the rows.
            Assert.Equal("3", Text(Rows()[0], "Value"));
        }

        [Fact]
        public void PlacesFiveToEightScoreAndShowTheirPlace()
        {
            HostOnline(8);
            Frames(3);
            PlayerData player = GameManager.Players[6];
            player.rank.Value = 7;
            // With eight players, rank 7 is scored from the sixth-place row, since raising that
            // row raises the score from 3 to 4.
            Assert.Equal(3, ScoreChunk.GetScore(player, ScoreChunkType.Racing));
            Rows()[1].SelectNext();
            Assert.Equal(4, ScoreChunk.GetScore(player, ScoreChunkType.Racing));
            player.rank.Value = 3;
            Assert.Equal(7, ScoreChunk.GetScore(player, ScoreChunkType.Racing));

            ScoreChunk sixth = new ScoreChunk { type = ScoreChunkType.Racing, rank = 5 };
            // A chunk with rank 5 is shown as place 6, and building the text leaves the chunk's
            // rank field at 5.
            Assert.Equal("Racing    6", TextProcessor.GetChunkText(sixth));
            Assert.Equal(5, sixth.rank);
            Assert.Equal("Racing    3", TextProcessor.GetChunkText(new ScoreChunk { type = ScoreChunkType.Racing, rank = 2 }));
        }

        [Fact]
        public void ObstacleChoicesGrowWithTheLobby()
        {
            HostOnline(4);
            Assert.Equal(4, Manager.networkVariables.GetObstacleToGenerateCount());
            JoinRemote();
            // Obstacle choices go from 4 with four players to 6 with five and 8 with seven.
            Assert.Equal(6, Manager.networkVariables.GetObstacleToGenerateCount());
            JoinRemote();
            JoinRemote();
            Assert.Equal(8, Manager.networkVariables.GetObstacleToGenerateCount());
        }

        [Fact]
        public void TargetScalingRoundsUpAndAdditionsSaturate()
        {
            // 15 × 6 / 4 = 22.5 rounds up to 23.
            Assert.Equal(23, EightPlayerModePlugin.ScaleWinningTarget(15, 4, 6));
            // Scaling that would overflow stops at int.MaxValue.
            Assert.Equal(int.MaxValue, EightPlayerModePlugin.ScaleWinningTarget(int.MaxValue, 1, 2));
            // A base player count of zero leaves the target unchanged.
            Assert.Equal(20, EightPlayerModePlugin.ScaleWinningTarget(20, 0, 5));
            CustomGameRules rules = CustomGameRules.Default;
            rules.pointsRacingFirst = int.MaxValue - 1;
            // Adding place points to a value one below int.MaxValue saturates instead of wrapping.
            Assert.Equal(int.MaxValue, EightPlayerModePlugin.BuildAdjustedScoringRules(rules, 8).pointsRacingFirst);
        }
    }

    public class ScoringExtensionOffTests : PluginSession
    {
        /// <summary>
        /// The config file written before the plug-in loads turns racing-point extension off.
        /// </summary>
        public ScoringExtensionOffTests() : base("[Scoring]\nExtendRacingPoints = false\n") { }

        [Fact]
        public void RulesStayNativeAndRowsShowADash()
        {
            HostOnline(6);
            Frames(3);
            // With extension off, six players keep the default target of 20, and every added row
            // shows a dash.
            Assert.Equal(20, Manager.networkVariables.currentGameRules.Value.pointsToWin);
            Assert.All(Resources.FindObjectsOfTypeAll<DynamicRacePlaceRuleOption>(),
                row => Assert.Equal("—", row.transform.Find("Value").GetComponent<TMP_Text>().text));
        }
    }
}
