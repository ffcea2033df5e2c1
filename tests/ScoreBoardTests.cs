/*
 * Tests of the eight-player score board, run against a game hosting eight online players and a
 * started race. They check three things: the score bar's eight finish targets in two rows of four;
 * the score rows, indicators and shared grid that Show builds; and how per-round labels are sized,
 * then restored and hidden. The last test covers ranking a player who did not finish, and skipping
 * a reorder when the layout lacks enough rows.
 */
using System.Linq;
using Game;
using Game.Scores;
using UI;
using UI.ScoreBoard;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class ScoreBoardTests : PluginSession
    {
        /// <summary>
        /// Host plus seven remote joins gives eight players before the race starts, so every test
        /// here sees a full board.
        /// </summary>
        private static ScoreBoardMenu RaceWithEightPlayers()
        {
            HostOnline(8);
            Manager.StartGame();
            return Manager.scoreBoardMenu;
        }

        [Fact]
        public void ScoreBoardShowsEightLinkedRowsInAFourByTwoGrid()
        {
            ScoreBoardMenu board = RaceWithEightPlayers();
            // Called only for its side effect: asking the bar for any position makes the finish
            // targets exist before they are read.
            board.mainScoreBar.GetPositionFromScore(0, 0);
            RectTransform[] targets = board.mainScoreBar.finishModeTargets;
            Assert.Equal(8, targets.Length);
            for (int index = 0; index < 8; index++)
            {
                // Targets sit at the centres of four equal columns; for index 5 the x anchor is (1
                // + 0.5) / 4 = 0.375.
                Assert.Equal(new Vector2((index % 4 + 0.5f) / 4f, 0f), targets[index].anchorMin);
                // Indices 0 to 3 form the row at y = -25 and indices 4 to 7 the row at y = 80.
                Assert.Equal(index < 4 ? -25f : 80f, targets[index].anchoredPosition.y);
            }

            board.Show();
            PlayerScoreIndicator[] indicators = board.playersScoreIndicators;
            PlayerScoreElement[] rows = board.playersScoreElements;
            Assert.Equal(8, indicators.Length);
            Assert.Equal(8, rows.Length);
            RectTransform grid = Named<RectTransform>("EightPlayers_ScoreGrid");
            for (int index = 0; index < 8; index++)
            {
                Assert.Same(indicators[index], rows[index].playerScoreIndicator);
                Assert.Same(board.mainScoreBar, indicators[index].scoreBar);
                Assert.Same(grid, rows[index].transform.parent);
                Assert.True(rows[index].scoreLabel.enableAutoSizing);
            }
            for (int index = 4; index < 8; index++)
            {
                // Indicators 4 to 7 each get a moving target of their own, named with a two-digit
                // index, so none shares one with the indicator four places before it.
                Assert.Equal("EightPlayers_ScoreMovingTarget_0" + index, indicators[index].movingTarget.name);
                Assert.Same(indicators[index].movingTarget, indicators[index].positionEase.target);
                Assert.NotSame(indicators[index - 4].movingTarget, indicators[index].movingTarget);
            }
            Assert.Same(grid, board.playerScoreElementsLayout.transform);
            Assert.Equal(8, board.playerScoreElementsLayout.elements.Length);
            // The guard component and the grid cell size are only checked after one frame has run.
            Frames(1);
            Assert.NotNull(grid.GetComponent<ScoreGridGuard>());
            Assert.Equal(new Vector2(455.5f, 437f), grid.GetComponent<GridLayoutGroup>().cellSize);
        }

        [Fact]
        public void LongRoundLabelsLastLongerAndFitTheirCard()
        {
            ScoreBoardMenu board = RaceWithEightPlayers();
            for (int chunk = 0; chunk < 7; chunk++)
                GameManager.Players[0].score.AddChunk(new ScoreChunk { type = ScoreChunkType.Obstacle, points = 1 });
            // Setting the indicator label first shows that ending the race leaves the row's score
            // text at "12".
            board.playersScoreIndicators[0].scoreLabel.text = "12";
            Manager.EndRace();

            PlayerScoreElement row = board.playersScoreElements[0];
            Assert.Equal("12", row.scoreLabel.text);
            FloatingTextLabel[] labels = row.labelsHolder.GetComponentsInChildren<FloatingTextLabel>();
            Assert.Equal(7, labels.Length);
            Assert.All(labels, label => Assert.Equal(1.8f, label.duration));
            // Seven labels share 287 units with six 6-unit gaps: (287 - 36) / 7 ≈ 35.857 each, and
            // the maximum font size is 8 less, ≈ 27.857.
            float height = (287f - 6f * 6) / 7;
            Assert.Equal(height, labels[0].GetComponent<LayoutElement>().preferredHeight, 3);
            Assert.Equal(height - 8f, labels[0].label.fontSizeMax, 3);

            // After 20 frames each label is hidden and its font cap, auto-sizing and preferred
            // height (-1) are reset.
            Frames(20);
            Assert.False(labels[0].gameObject.activeSelf);
            Assert.Equal(72f, labels[0].label.fontSizeMax);
            Assert.False(labels[0].label.enableAutoSizing);
            Assert.Equal(-1f, labels[0].GetComponent<LayoutElement>().preferredHeight);

            var rules = Manager.networkVariables.currentGameRules.Value;
            rules.rushModeRoundCount = 2;
            Manager.networkVariables.SetRules(rules);
            PlayerScoreIndicator indicator = board.playersScoreIndicators[6];
            // In a two-round rush game, moving to the winning score reports true and shrinks the
            // indicator to 0.7; moving back to 0 reports false and restores full scale.
            Assert.True(indicator.MoveToScore(rules.pointsToWin, 6));
            Assert.Equal(Vector3.one * 0.7f, indicator.currentTransform.localScale);
            Assert.False(indicator.MoveToScore(0, 6));
            Assert.Equal(Vector3.one, indicator.currentTransform.localScale);
        }

        [Fact]
        public void PlayerWhoDidNotFinishRanksLastAndAnUnfitReorderIsSkipped()
        {
            ScoreBoardMenu board = RaceWithEightPlayers();
            // Eight indices against a layout holding four rows must only log the skip; the call
            // must not throw.
            board.playerScoreElementsLayout.Reorder(Enumerable.Range(0, 8).ToArray());
            Assert.Contains("Tri du classement ignoré sans bloquer la manche : 4 ligne(s) disponible(s) pour 8 joueur(s).", Log);

            // Player 0 gets no rank, which stands for not finishing; players 1 to 7 take ranks 2
            // to 8.
            for (int index = 1; index < 8; index++) GameManager.Players[index].rank.Value = index + 1;
            board.Show();
            Frames(30);
            Transform grid = Named<RectTransform>("EightPlayers_ScoreGrid");
            // The unfinished player ends in the last grid slot, and player 5 (rank 6) sits in slot
            // 4.
            Assert.Same(board.playersScoreElements[0].transform, grid.GetChild(7));
            Assert.Same(board.playersScoreElements[5].transform, grid.GetChild(4));
        }
    }
}
