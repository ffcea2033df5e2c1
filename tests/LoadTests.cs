/*
 * Checks the plugin's lifecycle. Loading must apply seven patches that each replace exactly one
 * expected value, write the default configuration and relabel the mode badge. Destroying the
 * BepInEx manager object must unpatch everything and restore player caps, points and created
 * objects. A disabled configuration must patch nothing, and a game build whose connection check
 * holds an extra literal 4 must roll every patch back.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Game;
using Game.GameMode;
using HarmonyLib;
using Utils.Networking;
using Xunit;

namespace LanleVo.EightPlayers.Tests
{
    public class LoadTests : PluginSession
    {
        [Fact]
        public void LoadPatchesWritesDefaultsAndInitialisesTheActiveScene()
        {
            // Seven patch sites each log one replacement found out of one expected.
            Assert.Equal(7, Regex.Matches(Log, @"1 remplacement\(s\), 1 attendu\(s\)\.").Count);
            Assert.Contains("Mode 8 joueurs 0.1.18 chargé.", Log);
            string config = File.ReadAllText(ConfigPath);
            foreach (string line in new[] { "Enabled = true", "BackRowDistance = 2.7", "SnapGeneratedSpawnsToGround = true", "ExtendRacingPoints = true" })
                Assert.Contains(line, config);
            Frames(13);
            Assert.Equal("2-8p", Named<TMPro.TMP_Text>("ClassicModeBadge").text);
        }

        [Fact]
        public void UnloadRemovesPatchesRestoresCapsAndClearsState()
        {
            HostOnline(5);
            Manager.StartGame();
            // These are grabbed before unloading: the render texture created for a fifth player
            // and the light material of a seventh. This lets the test check that they are
            // destroyed afterwards.
            UnityEngine.RenderTexture added = Manager.inGameRenderTexture[4];
            UnityEngine.Material light = Find<FinishLine>().playerLightsMaterials[6];
            Assert.Equal(8, Manager.currentGameMode.maxPlayerCount);
            Assert.Equal(25, Manager.networkVariables.currentGameRules.Value.pointsToWin);

            // Destroying the chainloader's manager object unloads the plugin, and one frame lets
            // the destruction run.
            UnityEngine.Object.Destroy(BepInEx.Bootstrap.Chainloader.ManagerObject);
            Frames(1);

            Assert.Empty(PluginPatchedMethods());
            Assert.All(UnityEngine.Resources.FindObjectsOfTypeAll<GameMode>().Where(mode => mode.isMultiplayer),
                mode => Assert.Equal(4, mode.maxPlayerCount));
            // The check uses == null rather than Assert.Null, because a destroyed engine object
            // only compares equal to null through the engine's overloaded operator.
            Assert.True(added == null);
            Assert.True(light == null);
            Assert.Equal(20, Manager.networkVariables.currentGameRules.Value.pointsToWin);
            Assert.Null(EightPlayerModePlugin.Instance);
            Assert.False(EightPlayerModePlugin.OnlineModeArmed);
            Assert.False(EightPlayerModePlugin.IsOnlineModeActive());
            // Only log text written after the unload is searched, to show that loading a race no
            // longer triggers any grid handling.
            int logged = Log.Length;
            UnityEngine.SceneManagement.SceneManager.LoadScene("Race");
            Frames(2);
            Assert.DoesNotContain("Grille", Log.Substring(logged));
        }
    }

    public class DisabledByConfigTests : PluginSession
    {
        public DisabledByConfigTests() : base("[General]\nEnabled = false\n") { }

        [Fact]
        public void DisabledConfigurationPatchesNothing()
        {
            Assert.Contains("Mode 8 joueurs désactivé par la configuration.", Log);
            Assert.Empty(PluginPatchedMethods());
        }
    }

    public class IncompatibleGameTests : PluginSession
    {
        private Harmony gameUpdate;

        /// <summary>A game version whose connection check holds a second 4.</summary>
        protected override void BeforeLoad()
        {
            gameUpdate = new Harmony("tests.game-update");
            gameUpdate.Patch(AccessTools.Method(typeof(ConnectionApprovalCheck), "CheckIfGameIsFull"),
                transpiler: new HarmonyMethod(typeof(IncompatibleGameTests), nameof(AddSecondFour)));
        }

        /// <summary>
        /// Pushing 4 and popping it straight away leaves the method's behaviour unchanged. It does
        /// add a second literal 4, so the plugin's transpiler finds two candidates where it expects
        /// one.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> AddSecondFour(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4_4);
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Pop);
            foreach (CodeInstruction instruction in instructions) yield return instruction;
        }

        [Fact]
        public void MismatchRollsEveryPatchBack()
        {
            Assert.Contains("2 remplacement(s), 1 attendu(s).", Log);
            Assert.Contains("Mode 8 joueurs désactivé : version du jeu incompatible ou patch incomplet.", Log);
            Assert.Empty(PluginPatchedMethods());
            // After the rollback, the native cap of four holds: a fifth join is refused and the
            // lobby stays at four members.
            HostOnline(4);
            Assert.Null(JoinRemote());
            Assert.Equal(4, GameManager.Players.Count);
            Assert.Equal(4, Manager.lobby.MaxMembers);
        }

        public override void Dispose()
        {
            // Only this test's own patches are removed, by their Harmony id, before the shared
            // session teardown runs.
            gameUpdate.UnpatchAll(gameUpdate.Id);
            base.Dispose();
        }
    }
}
