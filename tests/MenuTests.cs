/*
 * Checks the menu changes made for eight players. The lobby holds eight seats in a four-by-two
 * grid, seats 5 to 8 having their own preview textures, and obstacle selection gets eight cursors,
 * with a right column mirroring the left and positions shifted by round. Other per-player arrays
 * widen to eight, the main menu badge reads 2-8p and each array still at four is logged once per
 * scene. Deliberately malformed menus are built to check the warnings the plugin logs when it
 * cannot extend a menu. Local games are checked to stay as they are.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using Menus;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class MenuTests : PluginSession
    {
        /// <summary>
        /// In Unity, a component added to an inactive object gets no Awake until the object is
        /// activated, so the setup delegate fills its fields before the game's or the plugin's
        /// start-up code sees it.
        /// </summary>
        private static T Build<T>(System.Action<T> setup) where T : Component
        {
            GameObject holder = new GameObject("Test " + typeof(T).Name, typeof(RectTransform));
            holder.SetActive(false);
            T component = holder.AddComponent<T>();
            setup(component);
            holder.SetActive(true);
            return component;
        }

        [Fact]
        public void LobbySeatsBecomeAFourByTwoGridWithTheirOwnPreviews()
        {
            HostOnline(1);
            LobbySeat[] seats = Find<LobbyMenu>().playerSeats;
            Assert.Equal(8, seats.Length);
            RectTransform grid = Named<RectTransform>("EightPlayers_LobbyGrid");
            // Each seat sits two levels below a cell of the new grid, with the cell at the same
            // index as the seat.
            for (int index = 0; index < 8; index++) Assert.Same(grid.GetChild(index), seats[index].transform.parent.parent);
            // Seats 5 to 8 must each show their own camera's render texture, not the texture of
            // the seat four places before them that they were modelled on.
            for (int index = 4; index < 8; index++)
            {
                RawImage preview = seats[index].GetComponentsInChildren<RawImage>(true)[0];
                Assert.Same(preview.texture, seats[index].GetComponentsInChildren<Camera>(true)[0].targetTexture);
                Assert.NotSame(seats[index - 4].GetComponentsInChildren<RawImage>(true)[0].texture, preview.texture);
            }
            Frames(1);
            Assert.NotNull(grid.parent.GetComponent<LobbyGridGuard>());
            Assert.Equal(new Vector2(452.5f, 475f), grid.GetComponent<GridLayoutGroup>().cellSize);
            RectTransform first = (RectTransform)grid.GetChild(0);
            RectTransform fifth = (RectTransform)grid.GetChild(4);
            // With four columns, index 4 opens row 1 in the first column. The row step of 485 is
            // the cell height of 475 plus a vertical spacing of 10.
            Assert.Equal(first.anchoredPosition.x, fifth.anchoredPosition.x);
            Assert.Equal(first.anchoredPosition.y - 485f, fifth.anchoredPosition.y, 3);

            Build<LobbyMenu>(menu => menu.playerSeats = new LobbySeat[0]);
            Assert.Contains("Impossible d'étendre le lobby : sièges modèles absents ou invalides.", Log);
        }

        [Fact]
        public void ObstacleCursorsGetAMirroredRightColumnRotatedByRound()
        {
            HostOnline(6);
            Manager.StartGame();
            InGameMenu menu = Manager.inGameMenu;
            RectTransform[] spawns = menu.cursorSpawns;
            Assert.Equal(8, menu.playerCursors.Length);
            Assert.Equal(8, spawns.Length);
            // The right column mirrors the left about x = 0: x is negated and y is the same.
            for (int row = 0; row < 4; row++)
            {
                Assert.Equal(-spawns[row].position.x, spawns[4 + row].position.x, 3);
                Assert.Equal(spawns[row].position.y, spawns[4 + row].position.y, 3);
            }
            Assert.Equal("EightPlayers_CursorRightBackground", menu.obstacleSelectionMainContainer.GetChild(0).name);
            Assert.All(new[] { menu.obstacleSelectionCanvas, menu.obstacleSelectionSubCanvas },
                canvas => Assert.Equal(CanvasScaler.ScreenMatchMode.Expand, canvas.GetComponent<CanvasScaler>().screenMatchMode));
            Assert.Equal(240f, menu.obstacleSelectionElementHolder.offsetMin.x);
            Assert.All(menu.playerCursors, cursor => Assert.True(cursor.playerNameLabel.color == Color.white));

            Manager.networkVariables.roundIndex.Value = 3;
            menu.StartObstacleSelection();
            // Both cases fit (cursor + round) mod 8: (2 + 3) gives 5, and (5 + 3) wraps to 0.
            Assert.Equal(spawns[5].position, menu.playerCursors[2].transform.position);
            Assert.Equal(spawns[0].position, menu.playerCursors[5].transform.position);

            // After a left spawn moves, one frame is enough for its mirrored twin to follow.
            spawns[0].anchoredPosition += new Vector2(30f, 0f);
            Frames(1);
            Assert.Equal(-spawns[0].position.x, spawns[4].position.x, 3);

            Build<InGameMenu>(odd =>
            {
                odd.playerCursors = new PlayerCursor[0];
                odd.obstacleSelectionMainContainer = (RectTransform)odd.transform;
                // Three spawn points instead of the four native ones must produce the warning
                // below rather than an extension.
                odd.cursorSpawns = Enumerable.Range(0, 3).Select(index => new GameObject("Spot", typeof(RectTransform)).transform)
                    .Cast<RectTransform>().ToArray();
            });
            Assert.Contains("La grille d'attente des curseurs ne contient pas les quatre positions natives attendues.", Log);
        }

        [Fact]
        public void LocalGamesLeaveTheCursorLabelsAlone()
        {
            Find<MainMenu>().HostLocalGame();
            Manager.networkVariables.roundIndex.Value = 1;
            Manager.StartGame();
            Assert.All(Manager.inGameMenu.playerCursors, cursor => Assert.True(cursor.playerNameLabel.color == Color.white));
            Assert.Equal(4, Manager.inGameMenu.cursorSpawns.Length);
        }

        [Fact]
        public void OtherPerPlayerArraysWidenWhenTheGameFirstUsesThem()
        {
            HostOnline(6);
            // The array is read before the frame runs. It must already hold eight rows, each with
            // exactly one child whose name contains _placeHolder.
            BestTimeRow[] times = Find<LevelSelect>().playerBestTimes;
            Frames(1);
            Assert.Equal(8, times.Length);
            Assert.All(times, row => Assert.Single(Enumerable.Range(0, row.transform.childCount),
                index => row.transform.GetChild(index).name.Contains("_placeHolder")));
            Build<LevelSelect>(empty => empty.playerBestTimes = new BestTimeRow[0]);
            Assert.Contains("Aucun modèle de meilleur temps joueur dans la sélection de niveau.", Log);

            Manager.StartGame();
            Assert.Equal(8, Manager.playerRaceRecapDisplays.Length);
            FinishLine finish = Find<FinishLine>();
            Assert.Equal(8, finish.playerLightsMaterials.Length);
            Assert.NotSame(finish.playerLightsMaterials[1], finish.playerLightsMaterials[5]);

            EndGamePlatform podium = Find<EndGamePlatform>();
            // Six players are given ranks 2 to 7, so the podium also needs spots beyond the native
            // four.
            for (int index = 0; index < 6; index++) GameManager.Players[index].rank.Value = index + 2;
            podium.PlacePlayers();
            Transform[] spots = podium.playerSpawnsInFinishOrder;
            Assert.Equal(8, spots.Length);
            // An added spot is expected 2.4 m behind the native spot four places earlier, along
            // that spot's forward direction: spot 5 is behind spot 1.
            Assert.Equal(spots[1].position - spots[1].forward * 2.4f, spots[5].position);
            Assert.Equal(spots[5].position, GameManager.Players[5].car.position);
        }

        [Fact]
        public void MainMenuBadgeReadsTwoToEight()
        {
            SceneManager.RegisterScene("MainMenu", () =>
            {
                // The spaced en dash and the no-break-space variants are both rewritten to 2-8p,
                // while a label in another wording is left as it is.
                foreach (string text in new[] { "2 \u2013 4p", "2\u00A0-\u00A04p", "2-4 players" })
                    Build<TMP_Text>(label => label.text = text);
            });
            SceneManager.LoadScene("MainMenu");
            Assert.Equal(new[] { "2-8p", "2-8p", "2-4 players" }, Resources.FindObjectsOfTypeAll<TMP_Text>().Select(label => label.text));
        }

        [Fact]
        public void AuditWarnsOncePerSceneAboutArraysStillShort()
        {
            HostOnline(1);
            SceneManager.LoadScene("Race");
            // Twenty frames in the race scene must still log each short array once, not once per
            // frame. The finish-line lights, already widened, must not appear.
            Frames(20);
            foreach (string array in new[] { "UI.ScoreBoard.ScoreBoardMenu.playersScoreElements", "UI.ScoreBoard.ScoreBoardMenu.playersScoreIndicators",
                "UI.ScoreBar.finishModeTargets", "Game.EndGamePlatform.playerSpawnsInFinishOrder" })
                Assert.Single(Regex.Matches(Log, Regex.Escape(array + " contient 4 élément(s)")));
            Assert.DoesNotContain("Game.FinishLine.playerLightsMaterials contient", Log);
        }
    }
}
