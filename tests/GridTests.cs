/*
 * Checks how starting grids are handled in online sessions: a four-position grid gains a rear row,
 * interleaved with the front one and dropped onto the ground beneath it; grids that cannot be
 * converted safely are left alone and logged once; an eight-position grid is reordered into front
 * and rear pairs. Most tests host an online session, then register and load a track built by a
 * delegate. They read the spawner's positions in index order and compare them and the plugin's log
 * with values worked out from the ground boxes. The last tests check where cars and ghosts are
 * placed, that local races keep the native grid, and the index mapping on its own.
 */
using System;
using System.Linq;
using Game;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class GridTests : PluginSession
    {
        /// <summary>
        /// Four front positions, 2 m apart along x, at height 0.5 and z 0. Every expected rear
        /// position is derived from these by an offset.
        /// </summary>
        private static readonly Vector3[] FrontRow =
            { new Vector3(-3f, 0.5f, 0f), new Vector3(-1f, 0.5f, 0f), new Vector3(1f, 0.5f, 0f), new Vector3(3f, 0.5f, 0f) };

        /// <summary>Loads a track of the test's own while an online session is running.</summary>
        internal static RandomPositionPlayerSpawner LoadTrack(Action build)
        {
            // Registering the builder before loading lets the delegate create the track's objects
            // during LoadScene, so the spawner can be found right after.
            SceneManager.RegisterScene("Track", build);
            SceneManager.LoadScene("Track");
            return Find<RandomPositionPlayerSpawner>();
        }

        internal static Vector3[] SpawnPositions(RandomPositionPlayerSpawner spawner)
        {
            // Positions are returned in spawn-index order, which is the order the assertions on
            // pairs rely on.
            return Enumerable.Range(0, spawner.SpawnCount).Select(index => spawner.GetSpawnPoint(index).position).ToArray();
        }

        /// <summary>Ground under the front row (top at 0) from z = -1 forward, and a step 0.3 lower behind it.</summary>
        internal static void SteppedTrack()
        {
            // Centre -0.5 with height 1 puts the top at y 0, and depth 11 around z 4.5 covers z -1
            // to 10. The second box tops out at -0.3 and covers z -10 to -1, so a point 2.7 m
            // behind the front row lands on the lower step.
            GameScenes.AddGround(new Vector3(0f, -0.5f, 4.5f), new Vector3(20f, 1f, 11f));
            GameScenes.AddGround(new Vector3(0f, -0.8f, -5.5f), new Vector3(20f, 1f, 9f));
            GameScenes.AddSpawner(FrontRow);
        }

        [Fact]
        public void FourSpawnGridGetsARearRowAtTheFrontClearance()
        {
            HostOnline(1);
            Vector3[] spawns = SpawnPositions(LoadTrack(SteppedTrack));
            Assert.Equal(8, spawns.Length);
            // Spawn 2k is front position k, and spawn 2k+1 is its partner 2.7 m back (the
            // BackRowDistance default) and 0.3 m down on the step. For example, spawn 1 is (-3,
            // 0.2, -2.7).
            for (int row = 0; row < 4; row++)
            {
                Assert.Equal(FrontRow[row], spawns[2 * row]);
                Assert.Equal(FrontRow[row] + new Vector3(0f, -0.3f, -2.7f), spawns[2 * row + 1]);
            }
            Assert.Contains("Grille Track étendue de 4 à 8 positions (rangée arrière à 2.7-2.7 m, 4/4 recalées sur la route).", Log);
        }

        [Fact]
        public void ShortGroundBehindShortensTheRearRow()
        {
            HostOnline(1);
            Vector3[] spawns = SpawnPositions(LoadTrack(() =>
            {
                // This ground spans z -2.3 to 10 (3.85 ± 12.3/2), so 2.7 m back would be off its
                // edge. The rear row is expected 1.7 m back instead, still on the ground at the
                // same height.
                GameScenes.AddGround(new Vector3(0f, -0.5f, 3.85f), new Vector3(20f, 1f, 12.3f));
                GameScenes.AddSpawner(FrontRow);
            }));
            Assert.Equal(FrontRow[0] + new Vector3(0f, 0f, -1.7f), spawns[1]);
            Assert.Contains("(rangée arrière à 1.7-1.7 m, 4/4 recalées sur la route)", Log);
        }

        [Fact]
        public void UnsafeOrOddGridsAreLeftAsTheyAreAndLoggedOnce()
        {
            HostOnline(1);
            // Ground here ends at z -1, so nothing lies under a rear row. The four-point spawner
            // must be refused, and the second spawner, holding the four points plus the first two
            // moved 3 m forward, has six and cannot be converted.
            LoadTrack(() =>
            {
                GameScenes.AddGround(new Vector3(0f, -0.5f, 4.5f), new Vector3(20f, 1f, 11f));
                GameScenes.AddSpawner(FrontRow);
                GameScenes.AddSpawner(FrontRow.Concat(FrontRow.Select(point => point + new Vector3(0f, 0f, 3f)).Take(2)).ToArray());
            });
            // Running 14 frames before counting the messages shows that neither grid is retried
            // and logged again on later frames.
            Frames(14);
            Assert.All(Resources.FindObjectsOfTypeAll<RandomPositionPlayerSpawner>(), spawner => Assert.NotEqual(8, spawner.SpawnCount));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Transform>(), point => point.name.StartsWith("EightPlayers_BackSpawn"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log, "Grille 4 -> 8 refusée dans Track"));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log, @"Grille non convertible dans Track : 6 position\(s\)"));
        }

        [Fact]
        public void EightSpawnGridIsReorderedOnceIntoFrontBackPairs()
        {
            HostOnline(1);
            Vector3[] rear = FrontRow.Select(point => point + new Vector3(0f, 0f, -3f)).ToArray();
            RandomPositionPlayerSpawner spawner = LoadTrack(() =>
            {
                GameScenes.AddGround(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
                // The eight points are handed over scrambled. They are expected back as
                // front-then-rear pairs, running left to right across x.
                GameScenes.AddSpawner(rear[2], FrontRow[3], rear[0], FrontRow[1], FrontRow[0], rear[3], FrontRow[2], rear[1]);
            });
            Frames(2);
            Vector3[] expected = Enumerable.Range(0, 4).SelectMany(row => new[] { FrontRow[row], rear[row] }).ToArray();
            Assert.Equal(expected, SpawnPositions(spawner));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log, "Grille 8 positions normalisée"));
        }

        [Fact]
        public void CarsAndGhostsStartOnEveryMappedSpawnWithMoreThanFourPlayers()
        {
            HostOnline(6);
            Manager.StartGame();
            Manager.DisplayPlayerRacingPositions();
            RandomPositionPlayerSpawner spawner = Find<RandomPositionPlayerSpawner>();
            for (int index = 0; index < 6; index++)
            {
                Assert.Equal(spawner.GetSpawnPoint(index).position, GameManager.Players[index].car.position);
                Assert.Equal(spawner.GetSpawnPoint(index).position, Manager.playerRaceRecapDisplays[index].ghost.position);
            }
            // Index 3 is the rear partner of front position 1: (-1, 0.5, 0) moved 2.7 m back. The
            // default track's ground keeps the front height here.
            Assert.Equal(new Vector3(-1f, 0.5f, -2.7f), GameManager.Players[3].car.position);
        }

        [Fact]
        public void SmallRacesUseTheFrontRowWithTheCountFrozenAtTheStart()
        {
            HostOnline(3);
            Manager.StartGame();
            // With three players, index 2 maps to the third front position, (1, 0.5, 0), and not
            // to a rear point.
            Assert.Equal(new Vector3(1f, 0.5f, 0f), GameManager.Players[2].car.position);
            JoinRemote();
            JoinRemote();
            // Two more players join after the start, yet placement still uses the front-row
            // mapping chosen when three were racing.
            Manager.PlacePlayerAtSpawn(2);
            Assert.Equal(new Vector3(1f, 0.5f, 0f), GameManager.Players[2].car.position);
        }

        [Fact]
        public void LocalRacesKeepTheNativeGrid()
        {
            Find<Menus.MainMenu>().HostLocalGame();
            Remote<Utils.Networking.LocalNetworkTransport>(false);
            Manager.StartGame();
            RandomPositionPlayerSpawner spawner = Find<RandomPositionPlayerSpawner>();
            // Hosting locally leaves the spawner at its four native positions, so index 1 stays at
            // the second front position.
            Assert.Equal(4, spawner.SpawnCount);
            Assert.Equal(FrontRow[1], GameManager.Players[1].car.position);
        }

        [Fact]
        public void SpawnIndexMappingWrapsAndKeepsSmallRacesInFront()
        {
            // With eight spawns, -1 wraps to 7 when the second argument is 0, and to 6 when it is
            // 3. Index 6 with four spawns gives 2, and a spawn count of 0 gives 0.
            Assert.Equal(7, EightPlayerModePlugin.MapRaceSpawnIndex(-1, 0, 8));
            Assert.Equal(6, EightPlayerModePlugin.MapRaceSpawnIndex(-1, 3, 8));
            Assert.Equal(2, EightPlayerModePlugin.MapRaceSpawnIndex(6, 2, 4));
            Assert.Equal(0, EightPlayerModePlugin.MapRaceSpawnIndex(3, 3, 0));
        }
    }

    public class RearRowWithoutSnappingTests : PluginSession
    {
        /// <summary>
        /// The configuration text turns ground snapping off for this class only, so the same
        /// stepped track can be compared.
        /// </summary>
        public RearRowWithoutSnappingTests() : base("[Maps]\nSnapGeneratedSpawnsToGround = false\n") { }

        [Fact]
        public void RearRowStaysAtTheRawPointBehind()
        {
            HostOnline(1);
            Vector3[] spawns = GridTests.SpawnPositions(GridTests.LoadTrack(GridTests.SteppedTrack));
            // Without snapping, the rear point keeps the front height of 0.5 instead of dropping
            // 0.3 onto the step, and the log reports 0 of 4 moved.
            Assert.Equal(new Vector3(-3f, 0.5f, -2.7f), spawns[1]);
            Assert.Contains("0/4 recalées sur la route", Log);
        }
    }
}
