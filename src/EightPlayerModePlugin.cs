/*
 * Raises the online player cap from four to eight by patching game methods with Harmony and by
 * widening the game's four-slot arrays, spawn grids and UI layouts. Awake applies every patch
 * class and rolls all of them back if any transpiler misses its expected match count. After that,
 * scene loads retry the expansions for a few frames, while prefixes widen each array just before
 * native code reads it. All of this is gated by IsOnlineModeActive, which the network host and
 * join entry points switch on and the local ones switch off. Race points for places five to eight
 * come from the fourth-place score or from host edits, and the server pushes those values to
 * clients in a named network message that carries a revision number; the static state shared by
 * all patches is cleared on destroy and whenever a new session is prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.Mono;
using Game;
using Game.GameMode;
using Game.Scores;
using HarmonyLib;
using Menus.UI.Rules;
using Player;
using UI;
using UI.ScoreBoard;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CustomGameRules = Game.GameManagerNetworkVariables.CustomGameRules;

namespace LanleVo.EightPlayers
{
    /// <summary>
    /// Harmony is created with PluginGuid, the same id as here, so UnpatchSelf in Awake and
    /// OnDestroy removes only the patches this plugin applied.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class EightPlayerModePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "lanlevo.eightplayers";
        public const string PluginName = "Slip & Skid - Eight Player Mode";
        public const string PluginVersion = "0.1.18";
        /// <summary>
        /// Target size for every widened array, spawn list and grid. Checks of the form "length
        /// &gt;= MaxPlayers" throughout treat a collection as already expanded, which keeps
        /// repeated calls from cloning twice.
        /// </summary>
        public const int MaxPlayers = 8;
        /// <summary>
        /// Number of places the native rules score. Place indexes 0-3 read the native
        /// first-to-fourth fields and indexes 4-7 are the added places. The same value is used as
        /// the native spawn row size and the cursor column size.
        /// </summary>
        private const int ExtendedRacePlaceCount = 4;
        /// <summary>
        /// Named-message channel carrying the tail scores. Server and clients look the handler up
        /// by this exact string, so both sides must use the same value.
        /// </summary>
        private const string DynamicScoringMessageName = "LanleVo.EightPlayers.DynamicScoring.v1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static helpers log through it and several
        /// dereference it directly, so they must only run while the plugin object is alive.
        /// </summary>
        internal static EightPlayerModePlugin Instance;
        internal static ConfigEntry<bool> ModeEnabled;
        /// <summary>
        /// Copy of ModeEnabled taken once in Awake, so later config edits take effect only after a
        /// restart. Awake clears it when patching fails, which makes IsOnlineModeActive return
        /// false and turns every helper into a no-op.
        /// </summary>
        internal static bool SessionEnabled;
        /// <summary>
        /// Raised by the host-network and join-network prefixes and lowered by the local host and
        /// join prefixes. Online behavior therefore starts before NetworkManager is listening and
        /// stays off for local games.
        /// </summary>
        internal static bool OnlineModeArmed;
        internal static ConfigEntry<float> BackRowDistance;
        internal static ConfigEntry<bool> SnapGeneratedSpawnsToGround;
        internal static ConfigEntry<bool> ExtendRacingPoints;

        /// <summary>
        /// Private spawn list, read and replaced through reflection. It is null when the field is
        /// missing, and EnsureEightSpawns then logs an error and leaves the spawner untouched.
        /// </summary>
        private static readonly FieldInfo SpawnPositionsField =
            AccessTools.Field(typeof(RandomPositionPlayerSpawner), "spawnPositions");

        /// <summary>
        /// Instance IDs of spawners already widened or normalized. Add returning false keeps an
        /// existing eight-point grid from being reordered more than once.
        /// </summary>
        private static readonly HashSet<int> ExpandedSpawners = new HashSet<int>();
        /// <summary>
        /// Instance IDs whose conversion failed, used only so each failure is logged once. The
        /// conversion itself is retried on every later call, for example from the SpawnCount
        /// prefix.
        /// </summary>
        private static readonly HashSet<int> InvalidSpawners = new HashSet<int>();
        /// <summary>
        /// Keys of the form "sceneHandle:Type.field" that AuditArray has already warned about.
        /// </summary>
        private static readonly HashSet<string> ReportedUiArrays = new HashSet<string>();
        /// <summary>
        /// Operation labels already logged by LogRuntimeExceptionOnce; later exceptions under the
        /// same label are dropped silently.
        /// </summary>
        private static readonly HashSet<string> ReportedRuntimeErrors = new HashSet<string>();
        /// <summary>
        /// Maps a full type name to its Type. Only successful lookups are stored, so a type from an
        /// assembly loaded later can still be found.
        /// </summary>
        private static readonly Dictionary<string, Type> LoadedTypeCache =
            new Dictionary<string, Type>();
        /// <summary>
        /// maxPlayerCount of each GameMode before the first override. The first recorded value
        /// wins, so calling SetModeLimit repeatedly never overwrites the native limit with 8.
        /// </summary>
        private static readonly Dictionary<GameMode, int> OriginalModeLimits =
            new Dictionary<GameMode, int>();
        /// <summary>
        /// Textures created here and owned by the plugin; OnDestroy releases and destroys each one.
        /// </summary>
        private static readonly List<RenderTexture> GeneratedRenderTextures =
            new List<RenderTexture>();
        /// <summary>
        /// Finish-light material copies owned by the plugin and destroyed in OnDestroy.
        /// </summary>
        private static readonly List<Material> GeneratedMaterials =
            new List<Material>();
        /// <summary>
        /// Player count used by the last ApplyDynamicScoringRules run. The value -1 guarantees that
        /// the first lobby refresh sees a change and applies the rules.
        /// </summary>
        private static int LastDynamicScoringPlayerCount = -1;
        private static bool ClassicPlayerCountBadgeReported;
        /// <summary>
        /// True while currentGameRules holds values produced by BuildAdjustedScoringRules.
        /// BaseScoringRules and LastAdjustedScoringRules then describe how to undo them.
        /// </summary>
        private static bool HasDynamicScoringSnapshot;
        /// <summary>
        /// Player count frozen at race start for spawn mapping. 0 means not frozen, and
        /// GetStartGridPlayerCount then counts the live players.
        /// </summary>
        private static int LockedStartGridPlayerCount;
        /// <summary>
        /// Rule rows created for places five to eight. Entries destroyed along with their menu are
        /// pruned in RefreshDynamicScoringRuleOptions.
        /// </summary>
        private static readonly List<DynamicRacePlaceRuleOption>
            DynamicRacePlaceRuleOptions =
            new List<DynamicRacePlaceRuleOption>();
        /// <summary>
        /// Rules as they were before the last automatic adjustment.
        /// </summary>
        private static CustomGameRules BaseScoringRules;
        /// <summary>
        /// Rules exactly as the last automatic adjustment wrote them. They are compared field by
        /// field to detect host edits made since then.
        /// </summary>
        private static CustomGameRules LastAdjustedScoringRules;
        /// <summary>
        /// Points for places five to eight, with index 0 as fifth place. On the server they are
        /// filled automatically or by host edits; on clients they are overwritten from the network.
        /// </summary>
        private static readonly int[] DynamicTailScores = new int[4];
        /// <summary>
        /// Automatic values for the same places, kept so CompareDynamicTailScoreToDefault can tell
        /// whether an edited value is above or below them.
        /// </summary>
        private static readonly int[] DefaultDynamicTailScores = new int[4];
        /// <summary>
        /// False until tail scores are computed or received. While it is false,
        /// GetDynamicRacingScore falls back to the automatic scores and broadcasts are skipped.
        /// </summary>
        private static bool HasDynamicTailScores;
        /// <summary>
        /// Set when the host edits any native scoring option or a tail score. While it is set,
        /// ApplyDynamicScoringRules keeps the rules as they are instead of rescaling them to the
        /// player count.
        /// </summary>
        private static bool ScoringRulesManuallyEdited;
        /// <summary>
        /// Sequence number carried by each broadcast; receivers ignore messages with a lower
        /// number. It is reset only together with the whole session.
        /// </summary>
        private static int DynamicScoringRevision;
        /// <summary>
        /// Unscaled time after which the server re-sends the unchanged tail scores.
        /// </summary>
        private static float NextDynamicScoringBroadcastTime;
        /// <summary>
        /// Network manager that the named handler is registered with. Receivers ignore every
        /// message while it is null, and a different messaging manager triggers re-registration.
        /// </summary>
        private static NetworkManager DynamicScoringNetworkManager;
        private static CustomMessagingManager DynamicScoringMessagingManager;

        private Harmony harmony;
        /// <summary>
        /// Set by LogTranspilerResult when a transpiler replaces a different number of instructions
        /// than expected. Awake reads it after PatchAll to decide whether to roll everything back.
        /// </summary>
        private static bool PatchValidationFailed;
        /// <summary>
        /// Instance-side throttle for the lobby refresh that Update runs.
        /// </summary>
        private float nextDynamicScoringRefreshTime;

        /// <summary>
        /// Result of TryFindSafeRearSpawn: the world position for the generated spawn, the distance
        /// behind the front spawn that passed validation, and whether the height was taken from the
        /// ground hit.
        /// </summary>
        private struct RearSpawnPlacement
        {
            internal Vector3 position;
            internal float distance;
            internal bool snapped;
        }

        /// <summary>
        /// Binds the configuration, applies every patch class in the assembly and starts scene
        /// initialization. If patching fails in any way, it unpatches and disables the session so
        /// the game runs unmodified.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModeEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Active le mode multijoueur en ligne jusqu'à huit joueurs.");
            BackRowDistance = Config.Bind(
                "Maps",
                "BackRowDistance",
                2.7f,
                "Distance en mètres entre la rangée native et la rangée générée.");
            SnapGeneratedSpawnsToGround = Config.Bind(
                "Maps",
                "SnapGeneratedSpawnsToGround",
                true,
                "Replace la deuxième rangée à la même hauteur au-dessus de la " +
                "route que la rangée native.");
            ExtendRacingPoints = Config.Bind(
                "Scoring",
                "ExtendRacingPoints",
                true,
                "Adapte le barème de course et l'objectif de victoire " +
                "au nombre de joueurs (5 à 8).");
            // Read only once here; the log message below tells the user that a restart is needed
            // after a config change.
            SessionEnabled = ModeEnabled.Value;

            if (!SessionEnabled)
            {
                Logger.LogInfo(
                    "Mode 8 joueurs désactivé par la configuration. " +
                    "Redémarrage requis après modification.");
                return;
            }

            // The flag must be cleared before PatchAll, because transpilers run during PatchAll
            // and only ever set it to true.
            harmony = new Harmony(PluginGuid);
            PatchValidationFailed = false;
            try
            {
                harmony.PatchAll(typeof(EightPlayerModePlugin).Assembly);
                // A transpiler that finds the wrong number of matches does not throw by itself.
                // The flag is turned into an exception here so that case shares the rollback path
                // below.
                if (PatchValidationFailed)
                {
                    throw new InvalidOperationException(
                        "Une ou plusieurs limites natives attendues n'ont pas pu " +
                        "être remplacées.");
                }
            }
            catch (Exception exception)
            {
                // Removes whatever subset of patches was applied before the failure. A cleanup
                // failure is logged on its own, so the original exception is still reported
                // afterwards.
                try { harmony.UnpatchSelf(); }
                catch (Exception cleanupException)
                {
                    Logger.LogError(
                        "Nettoyage des patchs incomplets impossible.\n" +
                        cleanupException);
                }
                harmony = null;
                // With the session off, IsOnlineModeActive returns false, so any patch that
                // survived cleanup only passes control on to native code.
                SessionEnabled = false;
                Logger.LogError(
                    "Mode 8 joueurs désactivé : version du jeu incompatible " +
                    "ou patch incomplet.\n" +
                    exception);
                return;
            }

            // Subscribed only after patching succeeds, and removed again in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo(
                "Mode 8 joueurs " + PluginVersion + " chargé. " +
                "Limites réseau et compatibilité des grilles 4 -> 8 actives.");
            // The scene already active when the plugin loads raises no sceneLoaded event, so it is
            // initialized directly here.
            StartCoroutine(InitializeScene(SceneManager.GetActiveScene()));
        }

        /// <summary>
        /// Runs the lobby scoring refresh four times a second. Using unscaled time keeps it running
        /// while the game is paused or time-scaled.
        /// </summary>
        private void Update()
        {
            if (!SessionEnabled || Time.unscaledTime < nextDynamicScoringRefreshTime)
            {
                return;
            }
            nextDynamicScoringRefreshTime = Time.unscaledTime + 0.25f;
            RunSafely(
                "Synchronisation du barème avec le lobby",
                RefreshDynamicScoringRulesFromLobby);
        }

        /// <summary>
        /// Tears everything down in this order: the message handler, the patches, the native mode
        /// limits, the owned textures and materials, and finally every static cache and flag, so a
        /// new instance starts from empty state; the scoring reset also undoes an automatic
        /// adjustment still in the rules.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UnregisterDynamicScoringMessaging();
            // harmony is null when patching failed or the mode was disabled, and then there is
            // nothing to remove.
            if (harmony != null) harmony.UnpatchSelf();
            RestoreMultiplayerModeLimits();
            ExpandedSpawners.Clear();
            InvalidSpawners.Clear();
            ReportedUiArrays.Clear();
            ReportedRuntimeErrors.Clear();
            LoadedTypeCache.Clear();
            foreach (RenderTexture texture in GeneratedRenderTextures)
            {
                if (texture == null) continue;
                texture.Release();
                Destroy(texture);
            }
            GeneratedRenderTextures.Clear();
            foreach (Material material in GeneratedMaterials)
            {
                if (material != null) Destroy(material);
            }
            GeneratedMaterials.Clear();
            ClassicPlayerCountBadgeReported = false;
            LastDynamicScoringPlayerCount = -1;
            ResetDynamicScoringSession();
            DynamicRacePlaceRuleOptions.Clear();
            LockedStartGridPlayerCount = 0;
            OnlineModeArmed = false;
            SessionEnabled = false;
            Instance = null;
        }

        /// <summary>
        /// Static handler that forwards to the instance coroutine. It is ignored once the plugin is
        /// gone or the session is disabled.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (Instance == null || !SessionEnabled) return;
            Instance.StartCoroutine(Instance.InitializeScene(scene));
        }

        /// <summary>
        /// Retries the per-scene expansions once per frame for up to twelve frames and stops early
        /// once every spawner in the scene has eight non-null points. Objects that appear a few
        /// frames after load are caught by a later attempt. For example, a scene without any
        /// spawner never reports ready, so all twelve attempts run. The UI audit runs once
        /// afterwards in every case.
        /// </summary>
        private System.Collections.IEnumerator InitializeScene(Scene scene)
        {
            if (!SessionEnabled) yield break;

            for (int attempt = 0; attempt < 12; attempt++)
            {
                // Each step is wrapped on its own, so a failure in one does not skip the others in
                // the same attempt.
                RunSafely(
                    "Mise à jour du libellé multijoueur",
                    () => UpdateClassicPlayerCountBadge(scene));
                RunSafely("Application de la limite à 8 joueurs", ApplyMultiplayerModeLimits);
                GameManager manager = GameManager.instance;
                if (manager != null)
                {
                    RunSafely(
                        "Extension des textures de rendu joueurs",
                        () => EnsureInGameRenderTextures(manager));
                    RunSafely(
                        "Extension du récapitulatif de course",
                        () => EnsureRaceRecapDisplays(manager));
                    if (manager.inGameMenu != null)
                    {
                        RunSafely(
                            "Extension des curseurs joueurs",
                            () => EnsurePlayerCursors(manager.inGameMenu));
                    }
                }
                // false is the fallback, so an exception counts as not ready and the loop keeps
                // trying.
                if (RunSafely(
                    "Extension des grilles de départ",
                    () => EnsureSceneSpawners(scene),
                    false))
                {
                    break;
                }
                // Waits one frame between attempts.
                yield return null;
            }

            RunSafely("Audit des tableaux UI", () => AuditLoadedUiArrays(scene));
        }

        /// <summary>
        /// Runs one expansion step and swallows its exception after logging it once per operation
        /// label. A failing step therefore never propagates into the native method that a prefix is
        /// attached to.
        /// </summary>
        private static void RunSafely(string operation, Action action)
        {
            try { action(); }
            catch (Exception exception) { LogRuntimeExceptionOnce(operation, exception); }
        }

        /// <summary>
        /// Same as the overload above but returns a value; the fallback is returned when the action
        /// throws.
        /// </summary>
        private static T RunSafely<T>(string operation, Func<T> action, T fallback)
        {
            try { return action(); }
            catch (Exception exception)
            {
                LogRuntimeExceptionOnce(operation, exception);
                return fallback;
            }
        }

        /// <summary>
        /// Logs only the first exception for each operation label. The label is recorded even when
        /// Instance is null, and in that case its first exception is never logged.
        /// </summary>
        private static void LogRuntimeExceptionOnce(string operation, Exception exception)
        {
            if (!ReportedRuntimeErrors.Add(operation)) return;
            if (Instance != null)
            {
                Instance.Logger.LogError(
                    operation + " : échec isolé, le jeu natif continue.\n" + exception);
            }
        }

        /// <summary>
        /// Raises maxPlayerCount to 8 on every multiplayer GameMode found, recording each original
        /// value first. Does nothing outside online mode. FindObjectsOfTypeAll also returns loaded
        /// objects that are not in a scene.
        /// </summary>
        internal static void ApplyMultiplayerModeLimits()
        {
            if (!IsOnlineModeActive()) return;
            GameMode[] modes = Resources.FindObjectsOfTypeAll<GameMode>();
            foreach (GameMode mode in modes)
            {
                if (mode == null || !mode.isMultiplayer) continue;
                SetModeLimit(mode, MaxPlayers);
            }
            GameManager manager = GameManager.instance;
            // The current mode is handled explicitly in case it is not among the objects found
            // above. SetModeLimit keeps the original value it recorded the first time.
            if (manager != null && manager.currentGameMode != null &&
                manager.currentGameMode.isMultiplayer)
            {
                SetModeLimit(manager.currentGameMode, MaxPlayers);
            }
        }

        /// <summary>
        /// Records the native limit only the first time a mode is seen, then overwrites the limit.
        /// </summary>
        private static void SetModeLimit(GameMode mode, int playerCount)
        {
            if (mode == null) return;
            if (!OriginalModeLimits.ContainsKey(mode))
                OriginalModeLimits.Add(mode, mode.maxPlayerCount);
            mode.maxPlayerCount = playerCount;
        }

        /// <summary>
        /// Writes every recorded original back and forgets them, so the next
        /// ApplyMultiplayerModeLimits records fresh originals. Destroyed modes compare equal to
        /// null and are skipped.
        /// </summary>
        internal static void RestoreMultiplayerModeLimits()
        {
            foreach (KeyValuePair<GameMode, int> entry in OriginalModeLimits)
            {
                if (entry.Key != null) entry.Key.maxPlayerCount = entry.Value;
            }
            OriginalModeLimits.Clear();
        }

        /// <summary>
        /// True when armed by a network host or join prefix. Otherwise true only while the
        /// NetworkManager is listening on a transport other than the game's localTransport.
        /// Example: a local session listening on localTransport returns false, while a listening
        /// session on any other transport returns true.
        /// </summary>
        internal static bool IsOnlineModeActive()
        {
            if (!SessionEnabled) return false;
            if (OnlineModeArmed) return true;
            GameManager manager = GameManager.instance;
            if (manager == null || manager.networkManager == null ||
                !manager.networkManager.IsListening ||
                manager.networkManager.NetworkConfig == null)
            {
                return false;
            }
            NetworkTransport transport =
                manager.networkManager.NetworkConfig.NetworkTransport;
            return transport != null &&
                   (manager.localTransport == null || transport != manager.localTransport);
        }

        /// <summary>
        /// Widens every spawner in the scene and reports whether all of them now hold eight
        /// non-null points. An invalid scene argument turns off the scene filter, and spawners
        /// outside any loaded scene are skipped. Returns false when the scene has no spawner at
        /// all.
        /// </summary>
        private static bool EnsureSceneSpawners(Scene scene)
        {
            int sceneSpawners = 0;
            int readySpawners = 0;
            RandomPositionPlayerSpawner[] spawners =
                Resources.FindObjectsOfTypeAll<RandomPositionPlayerSpawner>();
            foreach (RandomPositionPlayerSpawner spawner in spawners)
            {
                if (spawner == null ||
                    !spawner.gameObject.scene.IsValid()) continue;
                if (scene.IsValid() &&
                    spawner.gameObject.scene.handle != scene.handle) continue;
                sceneSpawners++;
                EnsureEightSpawns(spawner);
                List<Transform> points = SpawnPositionsField == null ? null :
                    SpawnPositionsField.GetValue(spawner) as List<Transform>;
                if (points != null && points.Count >= MaxPlayers &&
                    points.Take(MaxPlayers).All(point => point != null)) readySpawners++;
            }
            return sceneSpawners > 0 && readySpawners == sceneSpawners;
        }

        /// <summary>
        /// Turns a four-point start grid into an eight-point one by placing a generated spawn
        /// behind each native spawn. Grids that already have eight or more points are checked and
        /// reordered once. Any other size, or a grid with a null point, is refused with a one-time
        /// log. The result is interleaved as front0, back0, front1, back1 and so on, so even
        /// indexes are the native spawns, which MapRaceSpawnIndex relies on.
        /// </summary>
        internal static void EnsureEightSpawns(RandomPositionPlayerSpawner spawner)
        {
            if (spawner == null || !IsOnlineModeActive()) return;
            if (SpawnPositionsField == null)
            {
                Instance.Logger.LogError(
                    "Champ RandomPositionPlayerSpawner.spawnPositions introuvable.");
                return;
            }
            List<Transform> positions =
                SpawnPositionsField.GetValue(spawner) as List<Transform>;
            if (positions == null) return;
            int instanceId = spawner.GetInstanceID();
            // With eight or more points, a null point is reported once; otherwise the grid is
            // reordered into the interleaved layout the first time this spawner is seen.
            if (positions.Count >= MaxPlayers)
            {
                if (positions.Take(MaxPlayers).Any(point => point == null))
                {
                    if (InvalidSpawners.Add(instanceId))
                        Instance.Logger.LogError(
                            "Grille 8 positions incomplète : au moins un spawn est nul.");
                }
                else if (ExpandedSpawners.Add(instanceId))
                {
                    NormalizeEightSpawnGrid(spawner, positions);
                }
                return;
            }
            // Only four-point grids can be doubled; a six-point grid, for example, is left as it
            // is.
            if (positions.Count != 4)
            {
                if (InvalidSpawners.Add(instanceId))
                {
                    Instance.Logger.LogWarning(
                        "Grille non convertible dans " + spawner.gameObject.scene.name +
                        " : " + positions.Count.ToString() +
                        " position(s), 4 ou 8 attendues.");
                }
                return;
            }
            if (positions.Any(point => point == null))
            {
                if (InvalidSpawners.Add(instanceId))
                    Instance.Logger.LogError("Grille native incomplète : au moins un spawn est nul.");
                return;
            }

            List<Transform> expanded = new List<Transform>(MaxPlayers);
            List<GameObject> generated = new List<GameObject>();
            // The configured distance is floored at 1.5 m, the same value TryFindSafeRearSpawn
            // uses as its last candidate.
            float requestedDistance = Mathf.Max(1.5f, BackRowDistance.Value);
            RearSpawnPlacement[] placements = new RearSpawnPlacement[4];
            int snappedSpawns = 0;
            // Minimum and maximum distances actually used; they appear only in the success log.
            float actualMinimum = requestedDistance;
            float actualMaximum = 0f;
            // All four placements are validated before any GameObject is created. A refusal for
            // one native spawn therefore leaves both the scene and the spawn list untouched.
            for (int nativeIndex = 0; nativeIndex < 4; nativeIndex++)
            {
                if (!TryFindSafeRearSpawn(
                        positions[nativeIndex],
                        requestedDistance,
                        SnapGeneratedSpawnsToGround.Value,
                        out placements[nativeIndex]))
                {
                    if (InvalidSpawners.Add(instanceId))
                    {
                        Instance.Logger.LogError(
                            "Grille 4 -> 8 refusée dans " +
                            spawner.gameObject.scene.name +
                            " : la plateforme ne supporte pas une rangée " +
                            "arrière sûre, même à 1,5 m. " +
                            "Aucun spawn hors piste n'a été créé.");
                    }
                    return;
                }
                actualMinimum = Mathf.Min(actualMinimum, placements[nativeIndex].distance);
                actualMaximum = Mathf.Max(actualMaximum, placements[nativeIndex].distance);
                if (placements[nativeIndex].snapped) snappedSpawns++;
            }
            // Object creation and the field write share one try block. On failure every generated
            // object is destroyed and the exception is rethrown, leaving the native list in place.
            try
            {
                for (int nativeIndex = 0; nativeIndex < 4; nativeIndex++)
                {
                    Transform nativeSpawn = positions[nativeIndex];

                    // Generated spawns share the native spawn's parent, or the spawner when there
                    // is none, and keep their world position, so they follow any movement of that
                    // parent.
                    Transform parent = nativeSpawn.parent != null ?
                        nativeSpawn.parent : spawner.transform;
                    GameObject backSpawn = new GameObject(
                        "EightPlayers_BackSpawn_" + nativeIndex.ToString("00"));
                    generated.Add(backSpawn);
                    backSpawn.transform.SetParent(parent, true);
                    backSpawn.transform.rotation = nativeSpawn.rotation;
                    backSpawn.transform.position = placements[nativeIndex].position;

                    // Adding the front spawn and then the back spawn for each row produces the
                    // interleaved order.
                    expanded.Add(nativeSpawn);
                    expanded.Add(backSpawn.transform);
                }
                // A new list replaces the field; the native list object is left as it was.
                SpawnPositionsField.SetValue(spawner, expanded);
            }
            catch
            {
                DestroyGameObjects(generated);
                throw;
            }
            // Marks the spawner so the eight-point branch above does not reorder this grid again.
            ExpandedSpawners.Add(instanceId);
            Instance.Logger.LogInfo(
                "Grille " + spawner.gameObject.scene.name +
                " étendue de 4 à 8 positions (rangée arrière à " +
                actualMinimum.ToString("0.0") + "-" +
                actualMaximum.ToString("0.0") + " m, " +
                snappedSpawns.ToString() + "/4 recalées sur la route).");
        }

        /// <summary>
        /// Reorders an existing eight-point grid into interleaved front/back order. The average
        /// facing of all eight points gives the track direction, points are ranked by their
        /// projection on it, and the four furthest forward form the front row. When the two rows
        /// are less than 0.25 m apart on average, the split is ambiguous and the list's own first
        /// four are taken as the front. Each row is then sorted left to right and the rows are
        /// interleaved; any points beyond eight stay at the end.
        /// </summary>
        private static void NormalizeEightSpawnGrid(
            RandomPositionPlayerSpawner spawner,
            List<Transform> positions)
        {
            if (positions == null || positions.Count < MaxPlayers ||
                positions.Take(MaxPlayers).Any(point => point == null))
            {
                return;
            }

            Transform[] candidates = positions.Take(MaxPlayers).ToArray();
            Vector3 forward = candidates.Aggregate(
                Vector3.zero, (sum, point) => sum + point.forward);
            // When the facings cancel out, for example with points facing opposite ways, the first
            // point's forward is used.
            if (forward.sqrMagnitude < 0.01f) forward = candidates[0].forward;
            forward.Normalize();
            // Right is up crossed with forward. If forward is vertical the cross product is nearly
            // zero, so the first point's right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 0.01f) right = candidates[0].right;
            right.Normalize();

            Transform[] byForward = candidates
                .OrderByDescending(point => Vector3.Dot(point.position, forward))
                .ToArray();
            Transform[] front = byForward.Take(4).ToArray();
            Transform[] rear = byForward.Skip(4).Take(4).ToArray();
            float frontDepth = front.Average(point => Vector3.Dot(point.position, forward));
            float rearDepth = rear.Average(point => Vector3.Dot(point.position, forward));
            // Example: a front row at depth 10 and a rear row at depth 7 give a 3 m gap, so the
            // sorted split is kept. A single line of eight at equal depth falls back to list
            // order.
            if (frontDepth - rearDepth < 0.25f)
            {
                front = candidates.Take(4).ToArray();
                rear = candidates.Skip(4).Take(4).ToArray();
            }
            front = front
                .OrderBy(point => Vector3.Dot(point.position, right))
                .ToArray();
            rear = rear
                .OrderBy(point => Vector3.Dot(point.position, right))
                .ToArray();

            List<Transform> normalized = new List<Transform>(positions.Count);
            // Pairs front[i] with rear[i], so index 2i is the i-th front spot from the left and
            // index 2i+1 is the spot behind it.
            for (int row = 0; row < 4; row++)
            {
                normalized.Add(front[row]);
                normalized.Add(rear[row]);
            }
            normalized.AddRange(positions.Skip(MaxPlayers));
            SpawnPositionsField.SetValue(spawner, normalized);
            if (Instance != null)
            {
                Instance.Logger.LogInfo(
                    "Grille 8 positions normalisée dans " +
                    spawner.gameObject.scene.name +
                    " : rangée avant détectée et ordre avant/arrière garanti.");
            }
        }

        /// <summary>
        /// Finds a position behind a front spawn that stands on ground similar to the front
        /// spawn's. The ground under the front spawn is found first. Candidate distances are then
        /// tried from the requested one downwards in 0.2 m steps, always ending at exactly 1.5 m;
        /// for example, the default 2.7 m tries 2.7, 2.5, down to 1.7 and finally 1.5. The first
        /// candidate whose footprint validates is used, and false means none passed.
        /// </summary>
        private static bool TryFindSafeRearSpawn(
            Transform front,
            float requestedDistance,
            bool snapToGround,
            out RearSpawnPlacement placement)
        {
            placement = default(RearSpawnPlacement);
            RaycastHit frontHit;
            // Rays start 3 m above the sample and reach 12 m down, so ground up to 9 m below the
            // spawn is found.
            if (!TryFindSceneSupport(
                    front.position,
                    front.gameObject.scene.handle,
                    3f,
                    12f,
                    out frontHit))
            {
                return false;
            }

            // Height of the front spawn above its ground, clamped to 0.05-3 m. It is used both to
            // reject candidates at a different height and to place a snapped spawn at the same
            // height.
            float frontClearance = Mathf.Clamp(
                front.position.y - frontHit.point.y, 0.05f, 3f);
            int reductionSteps = Mathf.CeilToInt(
                (Mathf.Max(1.5f, requestedDistance) - 1.5f) / 0.2f);
            for (int step = 0; step <= reductionSteps; step++)
            {
                // The last step is pinned to 1.5 instead of computed, so rounding in the step
                // count cannot skip the minimum distance.
                float candidateDistance = step == reductionSteps
                    ? 1.5f
                    : requestedDistance - step * 0.2f;
                Vector3 candidate = front.position - front.forward * candidateDistance;
                RaycastHit hit;
                if (!TryValidateRearSpawnFootprint(
                        front,
                        candidate,
                        frontHit,
                        frontClearance,
                        3f,
                        12f,
                        out hit))
                {
                    continue;
                }
                // With snapping, the spawn is lifted by the front clearance above the ground hit
                // under the candidate. Without snapping, the raw point behind the front spawn is
                // used as it is.
                placement.position = snapToGround
                    ? hit.point + Vector3.up * frontClearance
                    : candidate;
                placement.distance = candidateDistance;
                placement.snapped = snapToGround;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks a footprint about 0.9 m wide and 1.1 m long around the candidate: the centre plus
        /// four corners offset 0.45 m sideways and 0.55 m along the front spawn's axes, each
        /// needing compatible ground. The centre is checked first and sets centerHit. Its clearance
        /// must be within 1 m of the front clearance, and each corner's ground must be within 0.45
        /// m of the centre's, which rejects footprints that straddle a drop or a step.
        /// </summary>
        private static bool TryValidateRearSpawnFootprint(
            Transform front,
            Vector3 candidate,
            RaycastHit frontHit,
            float frontClearance,
            float rayStartHeight,
            float rayDistance,
            out RaycastHit centerHit)
        {
            centerHit = default(RaycastHit);
            Vector3 lateral = front.right * 0.45f;
            Vector3 longitudinal = front.forward * 0.55f;
            Vector3[] samples =
            {
                candidate,
                candidate + lateral + longitudinal,
                candidate + lateral - longitudinal,
                candidate - lateral + longitudinal,
                candidate - lateral - longitudinal
            };
            for (int index = 0; index < samples.Length; index++)
            {
                RaycastHit hit;
                if (!TryFindCompatibleSupport(
                        samples[index],
                        frontHit,
                        rayStartHeight,
                        rayDistance,
                        out hit))
                {
                    return false;
                }
                if (index == 0)
                {
                    centerHit = hit;
                    float candidateClearance = candidate.y - hit.point.y;
                    if (Mathf.Abs(candidateClearance - frontClearance) > 1f)
                        return false;
                }
                else if (Mathf.Abs(hit.point.y - centerHit.point.y) > 0.45f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Casts down through every collider and keeps hits that are in the front ground's scene,
        /// not part of a car, and tilted like the front ground (normal dot product at least 0.65,
        /// at most about 49 degrees apart). Among those, the hit closest in height to the front
        /// ground wins, and hits more than 1 m above or below it are rejected. Triggers are ignored
        /// and all layers are tested.
        /// </summary>
        private static bool TryFindCompatibleSupport(
            Vector3 sample,
            RaycastHit frontHit,
            float rayStartHeight,
            float rayDistance,
            out RaycastHit supportHit)
        {
            supportHit = default(RaycastHit);
            // A default RaycastHit, as produced when no front ground was found, has no collider
            // and rejects every sample.
            if (frontHit.collider == null) return false;
            RaycastHit[] hits = Physics.RaycastAll(
                sample + Vector3.up * rayStartHeight,
                Vector3.down,
                rayDistance,
                ~0,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null ||
                    hit.collider.GetComponentInParent<SphereCarController>() != null ||
                    hit.collider.gameObject.scene.handle !=
                    frontHit.collider.gameObject.scene.handle ||
                    Vector3.Dot(hit.normal, frontHit.normal) < 0.65f)
                {
                    continue;
                }
                float heightDifference = Mathf.Abs(hit.point.y - frontHit.point.y);
                if (heightDifference > 1f || heightDifference >= best)
                    continue;
                best = heightDifference;
                supportHit = hit;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Works like TryFindCompatibleSupport but without a reference surface. It returns the
        /// nearest hit along the ray, which is the highest surface under the start point, in the
        /// given scene and not on a car.
        /// </summary>
        private static bool TryFindSceneSupport(
            Vector3 sample,
            int sceneHandle,
            float rayStartHeight,
            float rayDistance,
            out RaycastHit supportHit)
        {
            supportHit = default(RaycastHit);
            RaycastHit[] hits = Physics.RaycastAll(
                sample + Vector3.up * rayStartHeight,
                Vector3.down,
                rayDistance,
                ~0,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null ||
                    hit.collider.gameObject.scene.handle != sceneHandle ||
                    hit.collider.GetComponentInParent<SphereCarController>() != null ||
                    hit.distance >= nearest)
                {
                    continue;
                }
                nearest = hit.distance;
                supportHit = hit;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Freezes the non-null player count, clamped to 0-8, for the race about to start. It runs
        /// in the StartGame prefix on the server and after StartGameClientRpc on clients, so spawn
        /// mapping uses a count frozen at race start even if players join or leave later.
        /// </summary>
        internal static void LockStartGridPlayerCount()
        {
            if (!IsOnlineModeActive()) return;
            List<PlayerData> players = GameManager.Players;
            LockedStartGridPlayerCount = players == null ? 0 :
                Mathf.Clamp(players.Count(player => player != null), 0, MaxPlayers);
        }

        /// <summary>
        /// Unfreezes the count and clears all scoring state, including the revision. Called
        /// whenever a host, join or local session is being prepared.
        /// </summary>
        internal static void ResetStartGridPlayerCount()
        {
            LockedStartGridPlayerCount = 0;
            ResetDynamicScoringSession();
        }

        /// <summary>
        /// Returns the frozen count when there is one; otherwise the live non-null count clamped to
        /// 0-8.
        /// </summary>
        private static int GetStartGridPlayerCount()
        {
            if (LockedStartGridPlayerCount > 0)
                return LockedStartGridPlayerCount;
            List<PlayerData> players = GameManager.Players;
            return players == null ? 0 :
                Mathf.Clamp(players.Count(player => player != null), 0, MaxPlayers);
        }

        /// <summary>
        /// Maps a native spawn index onto the spawn list. With an eight-point list and four or
        /// fewer players, native index k goes to 2 * (k mod 4), the k-th front spot, so small races
        /// use only the native row. Otherwise the index wraps into range, negatives included.
        /// Examples: with 3 players, index 2 gives 4; with 6 players, index 5 gives 5, the spot
        /// behind native spawn 2; index -1 with 8 spawns gives 7.
        /// </summary>
        internal static int MapRaceSpawnIndex(
            int nativeIndex,
            int playerCount,
            int spawnCount)
        {
            // With no spawns, 0 is returned and GetSpawnPoint decides what index 0 means.
            if (spawnCount <= 0) return 0;
            int wrapped = ((nativeIndex % spawnCount) + spawnCount) % spawnCount;
            if (spawnCount >= MaxPlayers && playerCount > 0 &&
                playerCount <= ExtendedRacePlaceCount)
            {
                int nativeRow = ((nativeIndex % ExtendedRacePlaceCount) +
                                 ExtendedRacePlaceCount) % ExtendedRacePlaceCount;
                return nativeRow * 2;
            }
            return wrapped;
        }

        /// <summary>
        /// Static replacement for calls to GetSpawnPoint(int), inserted by ReplaceRaceSpawnLookup;
        /// the spawner that was the call's target arrives as the first argument. It widens the grid
        /// if needed, then asks the spawner for the remapped index. Outside online mode, or when
        /// the list cannot be read, it falls back to the native index.
        /// </summary>
        internal static Transform GetMappedRaceSpawnPoint(
            RandomPositionPlayerSpawner spawner,
            int nativeIndex)
        {
            if (spawner == null) return null;
            if (!IsOnlineModeActive()) return spawner.GetSpawnPoint(nativeIndex);
            EnsureEightSpawns(spawner);
            List<Transform> spawns = SpawnPositionsField == null ? null :
                SpawnPositionsField.GetValue(spawner) as List<Transform>;
            if (spawns == null || spawns.Count == 0)
                return spawner.GetSpawnPoint(nativeIndex);
            int playerCount = GetStartGridPlayerCount();
            int mappedIndex = MapRaceSpawnIndex(
                nativeIndex, playerCount, spawns.Count);
            return spawner.GetSpawnPoint(mappedIndex);
        }

        /// <summary>
        /// Clones the lobby seats up to eight, lays the seat parent out as a four-by-two grid and
        /// gives each new seat its own preview texture. Every existing entry must be a Component,
        /// because CloneComponentArray instantiates their GameObjects. Only seats added here get
        /// new textures; the native seats keep theirs.
        /// </summary>
        internal static void EnsureLobbySeats(object lobbyMenu)
        {
            if (lobbyMenu == null || !IsOnlineModeActive()) return;
            Type type = lobbyMenu.GetType();
            FieldInfo seatsField = AccessTools.Field(type, "playerSeats");
            Array seats = seatsField == null ? null :
                seatsField.GetValue(lobbyMenu) as Array;
            if (seats == null || seats.Length >= MaxPlayers) return;
            if (seats.Length == 0 || seats.Cast<object>().Any(item => !(item is Component)))
            {
                Instance.Logger.LogError(
                    "Impossible d'étendre le lobby : sièges modèles absents " +
                    "ou invalides.");
                return;
            }
            // CloneComponentArray logs its own failure and returns null, and the field is then
            // left unchanged.
            Array expanded = CloneComponentArray(seats, MaxPlayers, "EightPlayers_LobbySeat");
            if (expanded == null) return;
            seatsField.SetValue(lobbyMenu, expanded);

            Component firstSeat = expanded.GetValue(0) as Component;
            RectTransform parent = firstSeat == null
                ? null
                : firstSeat.transform.parent as RectTransform;
            if (parent != null)
            {
                ConfigureLobbyGrid(parent, firstSeat.transform as RectTransform, expanded);
            }

            // A clone keeps references to the render texture asset its source seat draws into.
            // Without this step the new seats would show the same image as the seats they were
            // copied from.
            for (int index = seats.Length; index < expanded.Length; index++)
                GiveLobbySeatItsOwnRenderTexture(expanded.GetValue(index) as Component, index);
            Instance.Logger.LogInfo("Lobby étendu à 8 sièges et disposé en grille 4 x 2.");
        }

        /// <summary>
        /// Widens the score board's rows and indicators to eight together, after first handling the
        /// score bar's finish targets. If either clone fails, the tail added to the other array is
        /// destroyed so the two arrays never differ in length. New indicators get a moving target
        /// of their own, every row is linked to the indicator at the same index, and the rows are
        /// then moved into a four-by-two grid.
        /// </summary>
        internal static void EnsureScoreBoard(object scoreBoardMenu)
        {
            if (scoreBoardMenu == null || !IsOnlineModeActive()) return;
            FieldInfo mainScoreBarField = AccessTools.Field(
                scoreBoardMenu.GetType(), "mainScoreBar");
            EnsureScoreBarFinishTargets(mainScoreBarField == null
                ? null : mainScoreBarField.GetValue(scoreBoardMenu));
            Type type = scoreBoardMenu.GetType();
            FieldInfo scoreField = AccessTools.Field(type, "playersScoreElements");
            FieldInfo indicatorField = AccessTools.Field(type, "playersScoreIndicators");
            Array scoreElements = scoreField == null
                ? null : scoreField.GetValue(scoreBoardMenu) as Array;
            Array indicators = indicatorField == null
                ? null : indicatorField.GetValue(scoreBoardMenu) as Array;
            if (scoreElements == null || indicators == null) return;
            // Nothing to do when both arrays are already eight or longer; if only one array is
            // short, that one is still widened.
            if (scoreElements.Length >= MaxPlayers && indicators.Length >= MaxPlayers) return;
            if (scoreElements.Length == 0 || indicators.Length == 0)
            {
                Instance.Logger.LogError("Impossible d'étendre le classement : modèles UI absents.");
                return;
            }

            Array expandedElements = scoreElements.Length < MaxPlayers
                ? CloneComponentArray(scoreElements, MaxPlayers, "EightPlayers_ScoreElement")
                : scoreElements;
            Array expandedIndicators = indicators.Length < MaxPlayers
                ? CloneComponentArray(indicators, MaxPlayers, "EightPlayers_ScoreIndicator")
                : indicators;
            if (expandedElements == null || expandedIndicators == null)
            {
                // Destroying the tail beyond the original length is a no-op for an array that was
                // not cloned, since its length equals the original.
                DestroyExpandedComponentTail(expandedElements, scoreElements.Length);
                DestroyExpandedComponentTail(expandedIndicators, indicators.Length);
                Instance.Logger.LogError(
                    "Impossible d'étendre le classement sans laisser " +
                    "d'éléments UI partiels.");
                return;
            }
            scoreField.SetValue(scoreBoardMenu, expandedElements);
            indicatorField.SetValue(scoreBoardMenu, expandedIndicators);
            for (int index = 0; index < expandedIndicators.Length; index++)
            {
                PlayerScoreIndicator indicator =
                    expandedIndicators.GetValue(index) as PlayerScoreIndicator;
                PlayerScoreElement row =
                    expandedElements.GetValue(index) as PlayerScoreElement;
                if (indicator == null || row == null) continue;
                // Only indicators created here get a new target. It is cloned beside the original
                // under the same parent, and both movingTarget and positionEase.target point to
                // it.
                if (index >= indicators.Length && indicator.movingTarget != null)
                {
                    RectTransform target = UnityEngine.Object.Instantiate(
                        indicator.movingTarget,
                        indicator.movingTarget.parent,
                        false);
                    target.name = "EightPlayers_ScoreMovingTarget_" +
                                  index.ToString("00");
                    indicator.movingTarget = target;
                    indicator.positionEase.target = target;
                }
                row.playerScoreIndicator = indicator;
                // Every indicator, native ones included, is pointed at the menu's current
                // mainScoreBar and given the same easing settings.
                indicator.scoreBar =
                    mainScoreBarField.GetValue(scoreBoardMenu) as ScoreBar;
                indicator.positionEase.damping = 1f;
                indicator.positionEase.initializationFactor = 0f;
                ConfigureScoreRecapCard(row);
            }
            RefreshFloatingScoreLayout(scoreBoardMenu, expandedElements);
            Instance.Logger.LogInfo("Classement étendu à 8 lignes et 8 indicateurs.");
        }

        /// <summary>
        /// Widens the score bar's finish targets to eight and places all of them, native ones
        /// included, in two rows of four along the bottom. Anchor x is (index mod 4 + 0.5) / 4,
        /// giving 0.125, 0.375, 0.625 and 0.875. Indexes 0-3 sit 25 units below the anchor and
        /// indexes 4-7 sit 80 units above it. ignoreLayout keeps a parent layout group from moving
        /// them.
        /// </summary>
        internal static void EnsureScoreBarFinishTargets(object scoreBar)
        {
            if (scoreBar == null || !IsOnlineModeActive()) return;
            FieldInfo targetsField = AccessTools.Field(
                scoreBar.GetType(), "finishModeTargets");
            RectTransform[] targets = targetsField == null
                ? null : targetsField.GetValue(scoreBar) as RectTransform[];
            if (targets == null || targets.Length >= MaxPlayers) return;
            if (targets.Length == 0 || targets.Any(target => target == null))
            {
                Instance.Logger.LogError(
                    "Cibles de fin du classement absentes : extension à 8 impossible.");
                return;
            }
            // The cast to RectTransform[] works because CloneComponentArray creates the array with
            // the source's element type.
            RectTransform[] expanded = CloneComponentArray(
                targets, MaxPlayers, "EightPlayers_ScoreFinishTarget") as RectTransform[];
            if (expanded == null) return;
            for (int index = 0; index < expanded.Length; index++)
            {
                RectTransform target = expanded[index];
                LayoutElement layout = target.GetComponent<LayoutElement>();
                if (layout == null)
                    layout = target.gameObject.AddComponent<LayoutElement>();
                layout.ignoreLayout = true;
                target.anchorMin = target.anchorMax =
                    new Vector2((index % 4 + 0.5f) / 4f, 0f);
                target.anchoredPosition = new Vector2(
                    0f, index < 4 ? -25f : 80f);
            }
            targetsField.SetValue(scoreBar, expanded);
            Instance.Logger.LogInfo(
                "Cibles de fin du classement étendues à 8 joueurs.");
        }

        /// <summary>
        /// Resizes one score card's parts and turns on TextMeshPro auto-sizing with fixed minimum
        /// and maximum font sizes, so the labels scale with the smaller cells of the score grid.
        /// Parents are resized only when they are RectTransforms. A ScoreRecapLayoutGuard is added
        /// once per labels holder, and later calls keep the existing one.
        /// </summary>
        private static void ConfigureScoreRecapCard(PlayerScoreElement row)
        {
            RectTransform durationRow = row.roundTimeLabel.transform.parent as RectTransform;
            if (durationRow != null)
                durationRow.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 60f);
            RectTransform avatarHolder =
                row.playerCarThumbnail.transform.parent as RectTransform;
            if (avatarHolder != null)
            {
                avatarHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 60f);
                avatarHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 60f);
            }
            RectTransform thumbnail = row.playerCarThumbnail.transform as RectTransform;
            if (thumbnail != null)
            {
                thumbnail.offsetMin = Vector2.zero;
                thumbnail.offsetMax = Vector2.zero;
            }

            row.roundTimeLabel.rectTransform.offsetMin = new Vector2(65f, 0f);
            row.roundTimeLabel.rectTransform.offsetMax = new Vector2(-85f, 0f);
            row.roundTimeLabel.enableAutoSizing = true;
            row.roundTimeLabel.fontSizeMin = 18f;
            row.roundTimeLabel.fontSizeMax = 38f;

            RectTransform scoreRect = row.scoreLabel.rectTransform;
            scoreRect.anchorMin = scoreRect.anchorMax = Vector2.one;
            scoreRect.pivot = Vector2.one;
            scoreRect.anchoredPosition = new Vector2(-8f, -5f);
            scoreRect.sizeDelta = new Vector2(70f, 50f);
            row.scoreLabel.enableAutoSizing = true;
            row.scoreLabel.fontSizeMin = 20f;
            row.scoreLabel.fontSizeMax = 38f;

            RectTransform nameRow = row.playerNameLabel.transform.parent as RectTransform;
            if (nameRow != null)
                nameRow.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 45f);
            RectTransform avatarFrame =
                row.playerAvatar.transform.parent as RectTransform;
            if (avatarFrame != null)
                avatarFrame.sizeDelta = new Vector2(32f, 32f);
            row.playerNameLabel.rectTransform.offsetMin = new Vector2(50f, 4f);
            row.playerNameLabel.rectTransform.offsetMax = new Vector2(-8f, -4f);
            row.playerNameLabel.enableAutoSizing = true;
            row.playerNameLabel.fontSizeMin = 16f;
            row.playerNameLabel.fontSizeMax = 30f;

            row.checkPointIndicatorsHolder.anchoredPosition = new Vector2(0f, 46f);
            row.checkPointIndicatorsHolder.localScale = new Vector3(0.5f, 0.5f, 1f);
            row.labelsHolder.anchorMin = Vector2.zero;
            row.labelsHolder.anchorMax = Vector2.one;
            row.labelsHolder.offsetMin = new Vector2(32f, 85f);
            row.labelsHolder.offsetMax = new Vector2(-32f, -65f);
            VerticalLayoutGroup labels =
                row.labelsHolder.GetComponent<VerticalLayoutGroup>();
            if (labels != null)
            {
                labels.padding = new RectOffset();
                labels.spacing = 6f;
                labels.childControlHeight = true;
                labels.childForceExpandHeight = false;
                labels.childAlignment = TextAnchor.MiddleCenter;
            }
            if (row.labelsHolder.GetComponent<ScoreRecapLayoutGuard>() == null)
                row.labelsHolder.gameObject.AddComponent<ScoreRecapLayoutGuard>();
        }

        /// <summary>
        /// Adds podium spots behind the native ones until there are eight. Spot i copies spot i mod
        /// n and is pushed back 2.4 m per full row, where row = i / n. Example with four native
        /// spots: spot 5 is 2.4 m behind spot 1. With three native spots, spot 6 is 4.8 m behind
        /// spot 0. Objects made before a failure are destroyed.
        /// </summary>
        internal static void EnsureEndGameSpawns(object endGamePlatform)
        {
            if (endGamePlatform == null || !IsOnlineModeActive()) return;
            FieldInfo spawnsField = AccessTools.Field(
                endGamePlatform.GetType(), "playerSpawnsInFinishOrder");
            Transform[] spawns = spawnsField == null
                ? null : spawnsField.GetValue(endGamePlatform) as Transform[];
            if (spawns == null || spawns.Length >= MaxPlayers) return;
            if (spawns.Length == 0 || spawns.Any(spawn => spawn == null))
            {
                Instance.Logger.LogError(
                    "Impossible d'étendre le podium : positions natives absentes.");
                return;
            }
            Transform[] expanded = new Transform[MaxPlayers];
            Array.Copy(spawns, expanded, spawns.Length);
            List<GameObject> generated = new List<GameObject>();
            try
            {
                for (int index = spawns.Length; index < expanded.Length; index++)
                {
                    Transform source = spawns[index % spawns.Length];
                    int row = index / spawns.Length;
                    GameObject spot = new GameObject(
                        "EightPlayers_FinishSpot_" + index.ToString("00"));
                    generated.Add(spot);
                    spot.transform.SetParent(source.parent, true);
                    spot.transform.position = source.position - source.forward * (2.4f * row);
                    spot.transform.rotation = source.rotation;
                    expanded[index] = spot.transform;
                }
                spawnsField.SetValue(endGamePlatform, expanded);
            }
            catch
            {
                DestroyGameObjects(generated);
                throw;
            }
            Instance.Logger.LogInfo(
                "Podium étendu de " + spawns.Length + " à 8 positions.");
        }

        /// <summary>
        /// Widens the level select's best-time list to eight with clones. An empty list has nothing
        /// to copy and only produces a warning.
        /// </summary>
        internal static void EnsureLevelBestTimes(object levelSelect)
        {
            if (levelSelect == null || !IsOnlineModeActive()) return;
            FieldInfo timesField = AccessTools.Field(
                levelSelect.GetType(), "playerBestTimes");
            Array times = timesField == null
                ? null : timesField.GetValue(levelSelect) as Array;
            if (times == null || times.Length >= MaxPlayers) return;
            if (times.Length == 0)
            {
                Instance.Logger.LogWarning(
                    "Aucun modèle de meilleur temps joueur dans la sélection de niveau.");
                return;
            }
            Array expanded = CloneComponentArray(times, MaxPlayers, "EightPlayers_BestTime");
            if (expanded == null) return;
            timesField.SetValue(levelSelect, expanded);
            Instance.Logger.LogInfo(
                "Liste des meilleurs temps étendue à 8 joueurs.");
        }

        /// <summary>
        /// Cursors are widened before their spawns, and labels are coloured last because
        /// ConfigureCursorLabelForSide reads both the cursor array and the right background created
        /// during spawn setup.
        /// </summary>
        internal static void EnsurePlayerCursors(object inGameMenu)
        {
            ExpandNamedComponentArray(
                inGameMenu,
                "playerCursors",
                "EightPlayers_PlayerCursor",
                "Curseurs de sélection");
            EnsureCursorSpawns(inGameMenu);
            ConfigureCursorLabelsForRound(inGameMenu);
        }

        /// <summary>
        /// Prepares the obstacle-selection screen for eight cursors: the four native waiting spots
        /// on the left and four mirrored spots on the right. Canvas scalers in
        /// scale-with-screen-size mode switch to Expand. The card holder is inset on both sides by
        /// 220 units or the spawn width plus 40, whichever is larger, to leave room for both
        /// columns. Both adjustments run on every call, before the length check.
        /// </summary>
        internal static void EnsureCursorSpawns(object inGameMenu)
        {
            if (inGameMenu == null || !IsOnlineModeActive()) return;
            FieldInfo spawnsField = AccessTools.Field(
                inGameMenu.GetType(), "cursorSpawns");
            RectTransform[] spawns = spawnsField == null
                ? null : spawnsField.GetValue(inGameMenu) as RectTransform[];
            FieldInfo containerField = AccessTools.Field(
                inGameMenu.GetType(), "obstacleSelectionMainContainer");
            RectTransform mainContainer = containerField == null
                ? null : containerField.GetValue(inGameMenu) as RectTransform;
            if (spawns == null || mainContainer == null) return;
            foreach (string canvasFieldName in new[] { "obstacleSelectionCanvas", "obstacleSelectionSubCanvas" })
            {
                Canvas canvas = AccessTools.Field(inGameMenu.GetType(), canvasFieldName)
                    ?.GetValue(inGameMenu) as Canvas;
                CanvasScaler scaler = canvas == null ? null :
                    canvas.GetComponent<CanvasScaler>();
                if (scaler != null && scaler.uiScaleMode ==
                    CanvasScaler.ScaleMode.ScaleWithScreenSize)
                {
                    scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                }
            }
            RectTransform cardHolder = AccessTools.Field(
                    inGameMenu.GetType(), "obstacleSelectionElementHolder")
                ?.GetValue(inGameMenu) as RectTransform;
            if (cardHolder != null && cardHolder.parent == mainContainer)
            {
                Vector2 offsetMin = cardHolder.offsetMin;
                Vector2 offsetMax = cardHolder.offsetMax;
                float requiredInset = Mathf.Max(
                    220f,
                    spawns[0] == null ? 220f : spawns[0].rect.width + 40f);
                cardHolder.offsetMin = new Vector2(requiredInset, offsetMin.y);
                cardHolder.offsetMax = new Vector2(-requiredInset, offsetMax.y);
            }
            // Already eight spots: only the mirroring and the background are refreshed.
            if (spawns.Length >= MaxPlayers)
            {
                ConfigureCursorColumns(mainContainer, spawns);
                return;
            }
            // Only exactly four native spots are widened, because the right column copies them row
            // by row.
            if (spawns.Length != 4 || spawns.Any(spawn => spawn == null))
            {
                Instance.Logger.LogError(
                    "La grille d'attente des curseurs ne contient pas les " +
                    "quatre positions natives attendues.");
                return;
            }

            RectTransform[] expanded = new RectTransform[MaxPlayers];
            Array.Copy(spawns, expanded, spawns.Length);
            List<GameObject> generated = new List<GameObject>();
            try
            {
                // The right-column container stretches over the whole main container and is reused
                // if an earlier call created it.
                RectTransform rightStart = mainContainer.Find(
                        "EightPlayers_CursorSpawnsRight")
                    as RectTransform;
                if (rightStart == null)
                {
                    GameObject rightObject = new GameObject(
                        "EightPlayers_CursorSpawnsRight",
                        typeof(RectTransform));
                    generated.Add(rightObject);
                    rightStart = rightObject.transform as RectTransform;
                    rightStart.SetParent(mainContainer, false);
                    rightStart.anchorMin = Vector2.zero;
                    rightStart.anchorMax = Vector2.one;
                    rightStart.pivot = new Vector2(0.5f, 0.5f);
                    rightStart.anchoredPosition = Vector2.zero;
                    rightStart.sizeDelta = Vector2.zero;
                }

                // Each new spot copies the pivot, size, rotation and scale of the left spot in the
                // same row. Its position is set afterwards by ConfigureCursorColumns, so the
                // anchors here are only a neutral centre.
                for (int index = spawns.Length; index < expanded.Length; index++)
                {
                    int rowPosition = index - spawns.Length;
                    RectTransform source = spawns[rowPosition];
                    GameObject point = new GameObject(
                        "EightPlayers_CursorSpawnRight_" + rowPosition.ToString("00"),
                        typeof(RectTransform));
                    generated.Add(point);
                    RectTransform rect = point.transform as RectTransform;
                    rect.SetParent(rightStart, false);
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.pivot = source.pivot;
                    rect.sizeDelta = source.sizeDelta;
                    rect.localRotation = source.localRotation;
                    rect.localScale = source.localScale;
                    expanded[index] = rect;
                }
                spawnsField.SetValue(inGameMenu, expanded);
                ConfigureCursorColumns(mainContainer, expanded);
            }
            catch
            {
                DestroyGameObjects(generated);
                throw;
            }
            Instance.Logger.LogInfo(
                "Positions initiales des curseurs étendues à 8 (4 à gauche, " +
                "4 à droite).");
        }

        /// <summary>
        /// Shifts the spawn index a cursor will use by the current round index, so each player
        /// moves one spot per round and changes column every four rounds. It applies only once the
        /// spawn list has eight entries, and negative indexes are left alone. It also recolours
        /// that player's label for the new side and re-mirrors the columns.
        /// </summary>
        internal static void RotateCursorSpawnIndex(
            object inGameMenu,
            ref int positionIndex)
        {
            if (inGameMenu == null || !IsOnlineModeActive() || positionIndex < 0)
                return;
            FieldInfo spawnsField = AccessTools.Field(
                inGameMenu.GetType(), "cursorSpawns");
            RectTransform[] spawns = spawnsField == null
                ? null : spawnsField.GetValue(inGameMenu) as RectTransform[];
            if (spawns == null || spawns.Length < MaxPlayers) return;
            GameManager manager = GameManager.instance;
            int roundIndex = manager == null || manager.networkVariables == null
                ? 0 : Mathf.Max(0, manager.networkVariables.roundIndex.Value);
            int nativeIndex = positionIndex;
            positionIndex = MapCursorSpawnIndex(
                positionIndex, roundIndex, spawns.Length);
            ConfigureCursorLabelForSide(inGameMenu, nativeIndex, positionIndex);
            FieldInfo containerField = AccessTools.Field(
                inGameMenu.GetType(), "obstacleSelectionMainContainer");
            ConfigureCursorColumns(containerField == null
                ? null : containerField.GetValue(inGameMenu) as RectTransform,
                spawns);
        }

        /// <summary>
        /// Computes (native + round) mod count, with the count capped at eight and negative results
        /// wrapped. Example: player 2 in round 3 with eight spots gets spot 5, the second row of
        /// the right column; in round 6 the same player gets spot 0.
        /// </summary>
        internal static int MapCursorSpawnIndex(
            int nativeIndex,
            int roundIndex,
            int spawnCount)
        {
            if (spawnCount <= 0) return 0;
            int effectiveCount = spawnCount >= MaxPlayers
                ? MaxPlayers
                : spawnCount;
            int mapped = (nativeIndex + Mathf.Max(0, roundIndex)) % effectiveCount;
            return mapped < 0 ? mapped + effectiveCount : mapped;
        }

        /// <summary>
        /// Recolours all eight player labels for the current round using an eight-spot rotation,
        /// whatever the actual spawn count is.
        /// </summary>
        internal static void ConfigureCursorLabelsForRound(object inGameMenu)
        {
            if (inGameMenu == null || !IsOnlineModeActive()) return;
            GameManager manager = GameManager.instance;
            int roundIndex = manager == null || manager.networkVariables == null
                ? 0 : Mathf.Max(0, manager.networkVariables.roundIndex.Value);
            for (int side = 0; side < MaxPlayers; side++)
            {
                int mappedIndex = MapCursorSpawnIndex(
                    side, roundIndex, MaxPlayers);
                ConfigureCursorLabelForSide(inGameMenu, side, mappedIndex);
            }
        }

        /// <summary>
        /// Uses a dark label colour when the player's spot is in the right column (index 4 or more)
        /// and the right background strip does not exist; otherwise the label is white. The name
        /// label is found by reflection on the cursor's own type, so cursors without a Graphic
        /// playerNameLabel are left unchanged.
        /// </summary>
        internal static void ConfigureCursorLabelForSide(
            object inGameMenu,
            int playerIndex,
            int mappedPositionIndex)
        {
            if (inGameMenu == null || playerIndex < 0 || playerIndex >= MaxPlayers)
                return;
            FieldInfo cursorsField = AccessTools.Field(
                inGameMenu.GetType(), "playerCursors");
            Array cursors = cursorsField == null
                ? null : cursorsField.GetValue(inGameMenu) as Array;
            if (cursors == null || playerIndex >= cursors.Length) return;
            Component cursor = cursors.GetValue(playerIndex) as Component;
            if (cursor == null) return;
            FieldInfo nameLabelField = AccessTools.Field(
                cursor.GetType(), "playerNameLabel");
            Graphic nameLabel = nameLabelField == null
                ? null : nameLabelField.GetValue(cursor) as Graphic;
            if (nameLabel == null) return;
            FieldInfo containerField = AccessTools.Field(
                inGameMenu.GetType(), "obstacleSelectionMainContainer");
            RectTransform mainContainer = containerField == null
                ? null : containerField.GetValue(inGameMenu) as RectTransform;
            bool hasRightBackground = mainContainer != null &&
                mainContainer.Find(
                    "EightPlayers_CursorRightBackground") != null;
            nameLabel.color = mappedPositionIndex >= 4 && !hasRightBackground
                ? new Color(0.12f, 0.16f, 0.22f, 1f)
                : Color.white;
        }

        /// <summary>
        /// Places each right spot at the mirror image of the left spot in the same row, across the
        /// container's vertical centre line in world space: x' = 2 * axis - x, with the same y and
        /// z. Example: an axis at 960 and a left spot at 200 put the right spot at 1720. A
        /// CursorColumnsGuard is attached once and given the container and the spawn list.
        /// </summary>
        internal static void ConfigureCursorColumns(
            RectTransform mainContainer,
            RectTransform[] cursorSpawns)
        {
            if (mainContainer == null || cursorSpawns == null ||
                cursorSpawns.Length < MaxPlayers)
            {
                return;
            }

            EnsureCursorRightBackground(mainContainer, cursorSpawns);
            Vector3[] corners = new Vector3[4];
            mainContainer.GetWorldCorners(corners);
            // corners[0] is bottom-left and corners[2] is top-right, so their average x is the
            // horizontal centre.
            float axisX = (corners[0].x + corners[2].x) * 0.5f;
            for (int row = 0; row < MaxPlayers / 2; row++)
            {
                RectTransform leftSpawn = cursorSpawns[row];
                RectTransform rightSpawn = cursorSpawns[4 + row];
                if (leftSpawn == null || rightSpawn == null) continue;
                Vector3 leftPosition = leftSpawn.position;
                rightSpawn.position = new Vector3(
                    2f * axisX - leftPosition.x,
                    leftPosition.y,
                    leftPosition.z);
            }

            CursorColumnsGuard guard = mainContainer.GetComponent<CursorColumnsGuard>();
            if (guard == null)
                guard = mainContainer.gameObject.AddComponent<CursorColumnsGuard>();
            guard.mainContainer = mainContainer;
            guard.cursorSpawns = cursorSpawns;
        }

        /// <summary>
        /// Creates or reuses a full-height strip on the right edge of the container, 190 units wide
        /// or the spawn width plus 10, whichever is larger. It never receives raycasts. Moving it
        /// to the first sibling makes it draw before, and therefore behind, the container's other
        /// children.
        /// </summary>
        internal static void EnsureCursorRightBackground(
            RectTransform mainContainer,
            RectTransform[] cursorSpawns)
        {
            if (mainContainer == null || cursorSpawns == null ||
                cursorSpawns.Length < MaxPlayers || cursorSpawns[0] == null) return;

            RectTransform background = mainContainer.Find(
                    "EightPlayers_CursorRightBackground")
                as RectTransform;
            if (background == null)
            {
                GameObject backgroundObject = new GameObject(
                    "EightPlayers_CursorRightBackground",
                    typeof(RectTransform), typeof(Image));
                background = backgroundObject.transform as RectTransform;
                background.SetParent(mainContainer, false);
            }

            float width = Mathf.Max(190f, cursorSpawns[0].rect.width + 10f);
            background.anchorMin = new Vector2(1f, 0f);
            background.anchorMax = Vector2.one;
            background.pivot = new Vector2(1f, 0.5f);
            background.anchoredPosition = Vector2.zero;
            background.sizeDelta = new Vector2(width, 0f);
            background.localRotation = Quaternion.identity;
            background.localScale = Vector3.one;

            Image image = background.GetComponent<Image>();
            image.color = new Color32(255, 231, 232, 255);
            image.raycastTarget = false;
            background.SetAsFirstSibling();
        }

        internal static void EnsureRaceRecapDisplays(object gameManager)
        {
            ExpandNamedComponentArray(
                gameManager,
                "playerRaceRecapDisplays",
                "EightPlayers_RaceRecap",
                "Tracés du récapitulatif de course");
        }

        /// <summary>
        /// Adds per-player render textures up to eight, each copied from the texture at index mod
        /// n. Copying from a RenderTexture takes its size and format, and Create allocates it.
        /// Textures are registered for cleanup only after the manager field is set; on failure,
        /// those made so far are released and destroyed.
        /// </summary>
        internal static void EnsureInGameRenderTextures(GameManager manager)
        {
            if (manager == null || !IsOnlineModeActive()) return;
            RenderTexture[] textures = manager.inGameRenderTexture;
            if (textures == null || textures.Length >= MaxPlayers) return;
            if (textures.Length == 0 || textures.Any(texture => texture == null))
            {
                Instance.Logger.LogError(
                    "Textures de rendu joueurs absentes : extension à 8 impossible.");
                return;
            }
            RenderTexture[] expanded = new RenderTexture[MaxPlayers];
            Array.Copy(textures, expanded, textures.Length);
            List<RenderTexture> generated = new List<RenderTexture>();
            try
            {
                for (int index = textures.Length; index < expanded.Length; index++)
                {
                    RenderTexture texture = new RenderTexture(textures[index % textures.Length]);
                    texture.name = "EightPlayers_InGameRender_" + index.ToString("00");
                    texture.Create();
                    expanded[index] = texture;
                    generated.Add(texture);
                }
                manager.inGameRenderTexture = expanded;
                GeneratedRenderTextures.AddRange(generated);
                Instance.Logger.LogInfo(
                    "Textures de rendu individuelles étendues à 8 joueurs.");
            }
            catch
            {
                foreach (RenderTexture texture in generated)
                {
                    if (texture == null) continue;
                    texture.Release();
                    Destroy(texture);
                }
                throw;
            }
        }

        /// <summary>
        /// Adds finish-light materials up to eight, each copied from the material at index mod n,
        /// so indexes 4-7 resolve to materials of their own. The copies are owned by the plugin and
        /// destroyed in OnDestroy.
        /// </summary>
        internal static void EnsureFinishLineMaterials(object finishLine)
        {
            if (finishLine == null || !IsOnlineModeActive()) return;
            FieldInfo materialsField = AccessTools.Field(
                finishLine.GetType(), "playerLightsMaterials");
            Material[] materials = materialsField == null
                ? null : materialsField.GetValue(finishLine) as Material[];
            if (materials == null || materials.Length >= MaxPlayers) return;
            if (materials.Length == 0 || materials.Any(material => material == null))
            {
                Instance.Logger.LogWarning(
                    "Matériaux de ligne d'arrivée absents : extension impossible.");
                return;
            }
            Material[] expanded = new Material[MaxPlayers];
            Array.Copy(materials, expanded, materials.Length);
            List<Material> generated = new List<Material>();
            try
            {
                for (int index = materials.Length; index < expanded.Length; index++)
                {
                    Material material = new Material(materials[index % materials.Length]);
                    material.name = "EightPlayers_FinishLight_" + index.ToString("00");
                    expanded[index] = material;
                    generated.Add(material);
                }
                materialsField.SetValue(finishLine, expanded);
                GeneratedMaterials.AddRange(generated);
            }
            catch
            {
                foreach (Material material in generated)
                {
                    if (material != null) Destroy(material);
                }
                throw;
            }
            Instance.Logger.LogInfo(
                "Ligne d'arrivée sécurisée pour 8 joueurs (4 lumières virtuelles " +
                "supplémentaires).");
        }

        /// <summary>
        /// Shared path for Component arrays that only need cloning. Does nothing outside online
        /// mode or when the array is already eight long, warns when it is empty, and logs an error
        /// when cloning fails.
        /// </summary>
        private static void ExpandNamedComponentArray(
            object owner,
            string fieldName,
            string clonePrefix,
            string displayName)
        {
            if (owner == null || !IsOnlineModeActive()) return;
            FieldInfo field = AccessTools.Field(owner.GetType(), fieldName);
            Array original = field == null
                ? null : field.GetValue(owner) as Array;
            if (original == null || original.Length >= MaxPlayers) return;
            if (original.Length == 0)
            {
                Instance.Logger.LogWarning(
                    displayName + " : aucun modèle à dupliquer.");
                return;
            }
            Array expanded = CloneComponentArray(original, MaxPlayers, clonePrefix);
            if (expanded == null)
            {
                Instance.Logger.LogError(displayName + " : duplication impossible.");
                return;
            }
            field.SetValue(owner, expanded);
            Instance.Logger.LogInfo(displayName + " étendus à 8 éléments.");
        }

        /// <summary>
        /// Runs only on the server, in the lobby, once the network variables are spawned, and has
        /// three outcomes. With host edits, the current rules are kept and only the tail scores are
        /// ensured and rebroadcast. With the extension off, or with four players or fewer, any
        /// earlier automatic adjustment is undone. Otherwise the rules are rebuilt from the
        /// unadjusted base for the current count. Undoing first stops bonuses from stacking: going
        /// from six to seven players adds 3 to the base, not 3 on top of 2.
        /// </summary>
        internal static void ApplyDynamicScoringRules(GameManager manager)
        {
            if (!IsOnlineModeActive() || manager == null ||
                manager.networkManager == null ||
                !manager.networkManager.IsServer ||
                manager.networkVariables == null ||
                !manager.networkVariables.IsSpawned ||
                manager.networkVariables.currentGameRules == null ||
                !CanAdjustLobbyScoring(manager.networkVariables.state.Value))
            {
                return;
            }
            EnsureDynamicScoringMessaging(manager.networkManager);
            List<PlayerData> players = GameManager.Players;
            // Counts the list entries as they are, nulls included, clamped to 0-8; this is the
            // count RefreshDynamicScoringRulesFromLobby compares against.
            int playerCount = players == null
                ? 0 : Mathf.Clamp(players.Count, 0, MaxPlayers);
            LastDynamicScoringPlayerCount = playerCount;
            CustomGameRules rules = manager.networkVariables.currentGameRules.Value;

            if (ScoringRulesManuallyEdited)
            {
                EnsureDynamicTailScoresInitialized(rules);
                BroadcastDynamicScoringRules(true);
                RefreshAllGameRuleOptionLabels();
                if (Instance != null)
                    Instance.Logger.LogInfo(
                        "Barème personnalisé conservé pour " + playerCount +
                        " joueurs.");
                return;
            }

            // Each field that still equals its adjusted value goes back to the base value, while a
            // field the host changed in the meantime stays as changed.
            CustomGameRules ruleBase = rules;
            if (HasDynamicScoringSnapshot)
            {
                RestorePreviouslyAdjustedScoringFields(
                    ref ruleBase,
                    BaseScoringRules,
                    LastAdjustedScoringRules);
            }

            if (ExtendRacingPoints == null ||
                !ExtendRacingPoints.Value || playerCount <= ExtendedRacePlaceCount)
            {
                // SetRules is called only when the live rules were adjusted earlier; otherwise
                // they are already the base rules.
                if (HasDynamicScoringSnapshot)
                    manager.networkVariables.SetRules(ruleBase);
                HasDynamicScoringSnapshot = false;
                // Automatic tail scores are recomputed from the rules in force, so fifth place
                // still follows the fourth-place score.
                SetAutomaticDynamicTailScores(ruleBase);
                BroadcastDynamicScoringRules(true);
                RefreshAllGameRuleOptionLabels();
                return;
            }
            CustomGameRules adjusted = BuildAdjustedScoringRules(ruleBase, playerCount);
            // The snapshot is saved before SetRules so the next run can undo exactly this
            // adjustment.
            BaseScoringRules = ruleBase;
            LastAdjustedScoringRules = adjusted;
            HasDynamicScoringSnapshot = true;
            manager.networkVariables.SetRules(adjusted);
            SetAutomaticDynamicTailScores(adjusted);
            BroadcastDynamicScoringRules(true);
            RefreshAllGameRuleOptionLabels();

            if (Instance != null)
            {
                // Used only for the log: the plan lists each place's points, tail edits included.
                string[] scoringPlan = Enumerable
                    .Range(0, playerCount)
                    .Select(rank => GetDynamicRacingScore(adjusted, rank)
                        .ToString())
                    .ToArray();
                Instance.Logger.LogInfo(
                    "Barème verrouillé pour " + playerCount + " joueurs : " +
                    string.Join(" / ", scoringPlan) +
                    "; objectif " + ruleBase.pointsToWin.ToString() + " -> " +
                    adjusted.pointsToWin.ToString() + ".");
            }
        }

        /// <summary>
        /// Throttled lobby refresh. Every peer registers the message handler, which clients need in
        /// order to receive tail scores; everything after the server check runs on the server only.
        /// The tail scores are re-sent every two seconds without a revision bump, so clients that
        /// connected since the last change receive them too. The rules are re-applied only when the
        /// player count has changed.
        /// </summary>
        private static void RefreshDynamicScoringRulesFromLobby()
        {
            if (!IsOnlineModeActive()) return;
            GameManager manager = GameManager.instance;
            if (manager == null || manager.networkManager == null) return;
            EnsureDynamicScoringMessaging(manager.networkManager);
            if (!manager.networkManager.IsServer ||
                manager.networkVariables == null ||
                !manager.networkVariables.IsSpawned ||
                manager.networkVariables.currentGameRules == null)
            {
                return;
            }
            if (HasDynamicTailScores &&
                Time.unscaledTime >= NextDynamicScoringBroadcastTime)
            {
                BroadcastDynamicScoringRules(false);
            }
            if (!CanAdjustLobbyScoring(manager.networkVariables.state.Value))
                return;
            int playerCount = GetDynamicScoringPlayerCount();
            if (playerCount == LastDynamicScoringPlayerCount) return;
            ApplyDynamicScoringRules(manager);
        }

        /// <summary>
        /// Gates both ApplyDynamicScoringRules and the lobby refresh; in any other state the rules
        /// in force are left alone.
        /// </summary>
        internal static bool CanAdjustLobbyScoring(
            GameManager.GameState state)
        {
            // Lobby uniquement.
            return state == GameManager.GameState.Lobby;
        }

        /// <summary>
        /// Adds one point per player beyond four to each of the four native place scores, and
        /// scales the win target by the growth of the first-place points, rounded up. With four
        /// players or fewer the rules are returned unchanged. Example: base 4/3/2/1 with a target
        /// of 20 and six players adds 2, giving 6/5/4/3 and a target of ceil(20 * 6 / 4) = 30.
        /// </summary>
        internal static CustomGameRules BuildAdjustedScoringRules(
            CustomGameRules baseRules,
            int playerCount)
        {
            int safePlayerCount = Math.Max(0, Math.Min(playerCount, MaxPlayers));
            int extraPlayers = Math.Max(0, safePlayerCount - ExtendedRacePlaceCount);
            if (extraPlayers == 0) return baseRules;

            CustomGameRules adjusted = baseRules;
            adjusted.pointsRacingFirst = AddWithoutOverflow(
                baseRules.pointsRacingFirst, extraPlayers);
            adjusted.pointsRacingSecond = AddWithoutOverflow(
                baseRules.pointsRacingSecond, extraPlayers);
            adjusted.pointsRacingThird = AddWithoutOverflow(
                baseRules.pointsRacingThird, extraPlayers);
            adjusted.pointsRacingFourth = AddWithoutOverflow(
                baseRules.pointsRacingFourth, extraPlayers);
            adjusted.pointsToWin = ScaleWinningTarget(
                baseRules.pointsToWin,
                baseRules.pointsRacingFirst,
                adjusted.pointsRacingFirst);
            return adjusted;
        }

        /// <summary>
        /// Returns [win target, points for place 1, ..., points for place N] using automatic scores
        /// only, so host tail edits are ignored. Example with the rules above and six players: [30,
        /// 6, 5, 4, 3, 2, 1].
        /// </summary>
        internal static int[] GetAdjustedScoringPlan(
            CustomGameRules baseRules,
            int playerCount)
        {
            int safePlayerCount = Math.Max(0, Math.Min(playerCount, MaxPlayers));
            CustomGameRules adjusted = BuildAdjustedScoringRules(
                baseRules, safePlayerCount);
            int[] plan = new int[safePlayerCount + 1];
            plan[0] = adjusted.pointsToWin;
            for (int rank = 0; rank < safePlayerCount; rank++)
                plan[rank + 1] = GetAutomaticRacingScore(adjusted, rank);
            return plan;
        }

        /// <summary>
        /// Undoes an earlier adjustment field by field; only a field that still equals what the
        /// adjustment wrote is reverted.
        /// </summary>
        private static void RestorePreviouslyAdjustedScoringFields(
            ref CustomGameRules currentRules,
            CustomGameRules baseRules,
            CustomGameRules adjustedRules)
        {
            if (currentRules.pointsToWin == adjustedRules.pointsToWin)
                currentRules.pointsToWin = baseRules.pointsToWin;
            if (currentRules.pointsRacingFirst == adjustedRules.pointsRacingFirst)
                currentRules.pointsRacingFirst = baseRules.pointsRacingFirst;
            if (currentRules.pointsRacingSecond == adjustedRules.pointsRacingSecond)
                currentRules.pointsRacingSecond = baseRules.pointsRacingSecond;
            if (currentRules.pointsRacingThird == adjustedRules.pointsRacingThird)
                currentRules.pointsRacingThird = baseRules.pointsRacingThird;
            if (currentRules.pointsRacingFourth == adjustedRules.pointsRacingFourth)
                currentRules.pointsRacingFourth = baseRules.pointsRacingFourth;
        }

        /// <summary>
        /// Computes target * adjustedFirst / baseFirst, rounded up. The product is computed as a
        /// long so it cannot overflow, and the result is capped at int.MaxValue. The target is
        /// returned unchanged when it or the base first-place score is not positive, or when first
        /// place did not increase. Example: target 15 with first place going from 4 to 6 gives (90
        /// + 3) / 4 = 23.
        /// </summary>
        internal static int ScaleWinningTarget(
            int baseTarget,
            int baseFirstPlaceScore,
            int adjustedFirstPlaceScore)
        {
            if (baseTarget <= 0 || baseFirstPlaceScore <= 0 ||
                adjustedFirstPlaceScore <= baseFirstPlaceScore)
            {
                return baseTarget;
            }
            long scaled = (long)baseTarget * adjustedFirstPlaceScore;
            long ceilingDivision =
                (scaled + baseFirstPlaceScore - 1L) / baseFirstPlaceScore;
            return ceilingDivision > int.MaxValue
                ? int.MaxValue
                : (int)ceilingDivision;
        }

        /// <summary>
        /// Saturating addition: the result is clamped to int.MaxValue or int.MinValue instead of
        /// wrapping around.
        /// </summary>
        private static int AddWithoutOverflow(int value, int amount)
        {
            if (amount > 0 && value > int.MaxValue - amount)
                return int.MaxValue;
            if (amount < 0 && value < int.MinValue - amount)
                return int.MinValue;
            return value + amount;
        }

        /// <summary>
        /// Places five to eight use the tail array once it exists; it holds host edits and, on
        /// clients, the server's values. All other places use the automatic rule.
        /// </summary>
        internal static int GetDynamicRacingScore(
            CustomGameRules rules,
            int placeIndex)
        {
            if (placeIndex >= ExtendedRacePlaceCount &&
                placeIndex < MaxPlayers && HasDynamicTailScores)
            {
                return DynamicTailScores[placeIndex - ExtendedRacePlaceCount];
            }
            return GetAutomaticRacingScore(rules, placeIndex);
        }

        /// <summary>
        /// Places one to four read the rules directly. Places five to eight lose one point per
        /// place below fourth and never go under zero; any other place scores zero. Example: a
        /// fourth place worth 3 gives 2, 1, 0 and 0 for fifth to eighth.
        /// </summary>
        private static int GetAutomaticRacingScore(
            CustomGameRules rules,
            int placeIndex)
        {
            switch (placeIndex)
            {
                case 0: return rules.pointsRacingFirst;
                case 1: return rules.pointsRacingSecond;
                case 2: return rules.pointsRacingThird;
                case 3: return rules.pointsRacingFourth;
                default:
                    return placeIndex >= ExtendedRacePlaceCount &&
                           placeIndex < MaxPlayers
                        ? Mathf.Max(
                            0,
                            rules.pointsRacingFourth -
                            (placeIndex - 3))
                        : 0;
            }
        }

        /// <summary>
        /// Writes the automatic values into both the live tail and the defaults, which discards any
        /// host tail edits.
        /// </summary>
        private static void SetAutomaticDynamicTailScores(CustomGameRules rules)
        {
            for (int place = ExtendedRacePlaceCount; place < MaxPlayers; place++)
            {
                int score = GetAutomaticRacingScore(
                    rules, place);
                DynamicTailScores[
                    place - ExtendedRacePlaceCount] = score;
                DefaultDynamicTailScores[
                    place - ExtendedRacePlaceCount] = score;
            }
            HasDynamicTailScores = true;
        }

        /// <summary>
        /// Computes automatic tails only when none exist yet, so host edits and received values are
        /// kept.
        /// </summary>
        private static void EnsureDynamicTailScoresInitialized(
            CustomGameRules rules)
        {
            if (!HasDynamicTailScores)
                SetAutomaticDynamicTailScores(rules);
        }

        internal static int GetDynamicTailScore(
            CustomGameRules rules,
            int placeIndex)
        {
            if (placeIndex < ExtendedRacePlaceCount ||
                placeIndex >= MaxPlayers)
            {
                return 0;
            }
            EnsureDynamicTailScoresInitialized(rules);
            return DynamicTailScores[
                placeIndex - ExtendedRacePlaceCount];
        }

        /// <summary>
        /// Returns the sign of the difference between the current and the automatic tail score. It
        /// is positive when the score was raised above the automatic value and negative when
        /// lowered. It is zero when they are equal or the place is out of range.
        /// </summary>
        internal static int CompareDynamicTailScoreToDefault(
            CustomGameRules rules,
            int placeIndex)
        {
            if (placeIndex < ExtendedRacePlaceCount ||
                placeIndex >= MaxPlayers)
            {
                return 0;
            }
            EnsureDynamicTailScoresInitialized(rules);
            int tailIndex =
                placeIndex - ExtendedRacePlaceCount;
            return DynamicTailScores[tailIndex].CompareTo(
                DefaultDynamicTailScores[tailIndex]);
        }

        /// <summary>
        /// Host edit of one tail place, limited to the server, places five to eight and non-zero
        /// amounts. The change saturates, so a step that cannot move the value, for example at
        /// int.MaxValue, does nothing. A real change marks the rules as edited, which stops
        /// automatic rescaling, and is broadcast with a new revision.
        /// </summary>
        internal static void AdjustDynamicTailScore(
            CustomGameRules rules,
            int placeIndex,
            int amount)
        {
            if (placeIndex < ExtendedRacePlaceCount ||
                placeIndex >= MaxPlayers || amount == 0) return;
            GameManager manager = GameManager.instance;
            if (!IsOnlineModeActive() || manager == null ||
                manager.networkManager == null ||
                !manager.networkManager.IsServer) return;
            EnsureDynamicTailScoresInitialized(rules);
            int tailIndex = placeIndex -
                            ExtendedRacePlaceCount;
            int adjusted = AddWithoutOverflow(
                DynamicTailScores[tailIndex], amount);
            if (adjusted == DynamicTailScores[tailIndex]) return;
            DynamicTailScores[tailIndex] = adjusted;
            ScoringRulesManuallyEdited = true;
            BroadcastDynamicScoringRules(true);
            RefreshAllGameRuleOptionLabels();
            if (Instance != null)
            {
                Instance.Logger.LogInfo(
                    "Barème personnalisé : " +
                    (placeIndex + 1).ToString() + "e place = " +
                    adjusted.ToString() + ".");
            }
        }

        /// <summary>
        /// Runs after any rule option update. Only the five native scoring options, recognised by
        /// their runtime type name, count as a host scoring edit. Tail scores are ensured first so
        /// that the broadcast that follows has values to send.
        /// </summary>
        internal static void MarkNativeScoringRulesAsCustomized(
            GameRulesOption option)
        {
            if (!IsOnlineModeActive() || option == null) return;
            string optionType = option.GetType().Name;
            if (optionType != "GameRulesOptionPointsToWin" &&
                optionType != "GameRulesOptionPointsRacingFirst" &&
                optionType != "GameRulesOptionPointsRacingSecond" &&
                optionType != "GameRulesOptionPointsRacingThird" &&
                optionType != "GameRulesOptionPointsRacingFourth")
            {
                return;
            }
            GameManager manager = GameManager.instance;
            if (manager == null || manager.networkManager == null ||
                !manager.networkManager.IsServer ||
                manager.networkVariables == null ||
                manager.networkVariables.currentGameRules == null)
            {
                return;
            }
            EnsureDynamicTailScoresInitialized(
                manager.networkVariables.currentGameRules.Value);
            ScoringRulesManuallyEdited = true;
            BroadcastDynamicScoringRules(true);
            RefreshAllGameRuleOptionLabels();
        }

        /// <summary>
        /// Returns scoring to automatic mode but keeps the revision, so receivers, which drop lower
        /// revisions, still accept the next broadcast.
        /// </summary>
        private static void ResetDynamicScoringCustomization()
        {
            HasDynamicScoringSnapshot = false;
            HasDynamicTailScores = false;
            ScoringRulesManuallyEdited = false;
            LastDynamicScoringPlayerCount = -1;
            NextDynamicScoringBroadcastTime = 0f;
            Array.Clear(DynamicTailScores, 0, DynamicTailScores.Length);
            Array.Clear(DefaultDynamicTailScores, 0,
                        DefaultDynamicTailScores.Length);
        }

        /// <summary>
        /// Full reset for a new session, revision included. An automatic adjustment still in the
        /// rules is undone first, as ApplyDynamicScoringRules would, so it cannot stack.
        /// </summary>
        private static void ResetDynamicScoringSession()
        {
            GameManager manager = GameManager.instance;
            if (HasDynamicScoringSnapshot && manager != null && manager.networkVariables != null)
            {
                CustomGameRules rules = manager.networkVariables.currentGameRules.Value;
                RestorePreviouslyAdjustedScoringFields(
                    ref rules, BaseScoringRules, LastAdjustedScoringRules);
                manager.networkVariables.SetRules(rules);
            }
            ResetDynamicScoringCustomization();
            DynamicScoringRevision = 0;
        }

        /// <summary>
        /// Registers the named handler once per CustomMessagingManager. A different instance, as in
        /// a new session, replaces the old registration. Does nothing until the manager is
        /// listening.
        /// </summary>
        private static void EnsureDynamicScoringMessaging(
            NetworkManager networkManager)
        {
            if (networkManager == null || !networkManager.IsListening ||
                networkManager.CustomMessagingManager == null)
            {
                return;
            }
            CustomMessagingManager messagingManager = networkManager.CustomMessagingManager;
            if (messagingManager == DynamicScoringMessagingManager) return;
            UnregisterDynamicScoringMessaging();
            messagingManager.RegisterNamedMessageHandler(
                DynamicScoringMessageName, ReceiveDynamicScoringRules);
            DynamicScoringNetworkManager = networkManager;
            DynamicScoringMessagingManager = messagingManager;
        }

        /// <summary>
        /// Unregistering can throw, for example on a manager that is shutting down. The exception
        /// is ignored because the references are dropped anyway.
        /// </summary>
        private static void UnregisterDynamicScoringMessaging()
        {
            if (DynamicScoringMessagingManager != null)
            {
                try
                {
                    DynamicScoringMessagingManager.UnregisterNamedMessageHandler(
                        DynamicScoringMessageName);
                }
                catch { }
            }
            DynamicScoringMessagingManager = null;
            DynamicScoringNetworkManager = null;
        }

        /// <summary>
        /// Server-only send of the tail state to all clients: the revision, the edited flag, four
        /// live tails and four defaults. That is ten ints, or 40 bytes, the same size the receiver
        /// checks for. ReliableSequenced delivery keeps messages in order. Every send schedules the
        /// next periodic send two seconds later. incrementRevision is false only for the periodic
        /// resend of unchanged values.
        /// </summary>
        private static void BroadcastDynamicScoringRules(
            bool incrementRevision)
        {
            GameManager manager = GameManager.instance;
            NetworkManager networkManager = manager == null
                ? null : manager.networkManager;
            if (networkManager == null || !networkManager.IsServer ||
                !networkManager.IsListening) return;
            EnsureDynamicScoringMessaging(networkManager);
            if (DynamicScoringMessagingManager == null ||
                !HasDynamicTailScores) return;
            if (incrementRevision) DynamicScoringRevision++;
            using (FastBufferWriter writer = new FastBufferWriter(
                    sizeof(int) * 10, Allocator.Temp))
            {
                writer.WriteValueSafe(DynamicScoringRevision);
                int customized = ScoringRulesManuallyEdited ? 1 : 0;
                writer.WriteValueSafe(customized);
                for (int index = 0; index < 4; index++)
                    writer.WriteValueSafe(DynamicTailScores[index]);
                for (int index = 0; index < 4; index++)
                    writer.WriteValueSafe(DefaultDynamicTailScores[index]);
                DynamicScoringMessagingManager.SendNamedMessageToAll(
                    DynamicScoringMessageName,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
            NextDynamicScoringBroadcastTime =
                Time.unscaledTime + 2.0f;
        }

        /// <summary>
        /// Applies a tail-state message. It is accepted only from the server, only with at least 40
        /// unread bytes, and only when its revision is not lower than the one already seen. An
        /// equal revision, as in a periodic resend, is applied again. A read failure is logged once
        /// per session.
        /// </summary>
        private static void ReceiveDynamicScoringRules(
            ulong senderClientId,
            FastBufferReader reader)
        {
            try
            {
                // A null network manager means the handler was not registered through
                // EnsureDynamicScoringMessaging, so stray calls are ignored.
                if (DynamicScoringNetworkManager == null ||
                    senderClientId != NetworkManager.ServerClientId ||
                    reader.Length - reader.Position < sizeof(int) * 10) return;
                reader.ReadValueSafe(out int revision);
                reader.ReadValueSafe(out int customized);
                if (revision < DynamicScoringRevision) return;
                DynamicScoringRevision = revision;
                ScoringRulesManuallyEdited = customized != 0;
                for (int index = 0; index < 4; index++)
                    reader.ReadValueSafe(out DynamicTailScores[index]);
                for (int index = 0; index < 4; index++)
                    reader.ReadValueSafe(out DefaultDynamicTailScores[index]);
                HasDynamicTailScores = true;
                RefreshAllGameRuleOptionLabels();
            }
            catch (Exception exception)
            {
                LogRuntimeExceptionOnce(
                    "Réception du barème personnalisé", exception);
            }
        }

        /// <summary>
        /// Turns the player's rank value into a zero-based place by subtracting 2; for example,
        /// rank 6 gives place 4, which is fifth place.
        /// </summary>
        internal static int DecodeRacePlaceIndex(int nativeRank)
        {
            return nativeRank - 2;
        }

        /// <summary>
        /// Replaces a zero racing score for places five to eight with the dynamic score. A non-zero
        /// native score and every other chunk type pass through unchanged.
        /// </summary>
        internal static void ExtendRacingScore(
            PlayerData playerData,
            ScoreChunkType scoreType,
            ref int score)
        {
            if (!IsOnlineModeActive() ||
                ExtendRacingPoints == null || !ExtendRacingPoints.Value ||
                playerData == null || score != 0 ||
                scoreType != ScoreChunkType.Racing)
            {
                return;
            }
            int place = DecodeRacePlaceIndex(playerData.rank.Value);
            if (place < ExtendedRacePlaceCount || place >= MaxPlayers) return;
            GameManager manager = GameManager.instance;
            if (manager == null || manager.networkVariables == null) return;
            CustomGameRules rules = manager.networkVariables.currentGameRules.Value;
            score = GetDynamicRacingScore(rules, place);
        }

        /// <summary>
        /// Uses the same count as ApplyDynamicScoringRules, so the change check in the lobby
        /// refresh compares like with like.
        /// </summary>
        internal static int GetDynamicScoringPlayerCount()
        {
            List<PlayerData> players = GameManager.Players;
            return players == null ? 0 : Mathf.Clamp(players.Count, 0, MaxPlayers);
        }

        /// <summary>
        /// Adds four rows for places five to eight to the rules menu, right after the fourth-place
        /// option, both in the option array and in the transform order. The first list that has a
        /// fourth-place option and no added rows yet is extended, then the loop stops. Lists
        /// already extended are skipped, so repeated calls do not add rows twice. Existing rows are
        /// restyled at the end in every case.
        /// </summary>
        internal static void EnsureDynamicScoringRuleOptions(GameRulesMenu menu)
        {
            if (!IsOnlineModeActive() || menu == null) return;
            FieldInfo rulesValuesField = AccessTools.Field(
                typeof(GameRulesMenu), "rulesValues");
            object rulesValues = rulesValuesField == null
                ? null : rulesValuesField.GetValue(menu);
            if (rulesValues == null) return;
            FieldInfo optionsField = AccessTools.Field(
                rulesValues.GetType(), "options");
            Array rulesLists = optionsField == null
                ? null : optionsField.GetValue(rulesValues) as Array;
            if (rulesLists == null) return;

            for (int rulesListIndex = 0; rulesListIndex < rulesLists.Length;
                 rulesListIndex++)
            {
                object rulesList = rulesLists.GetValue(rulesListIndex);
                if (rulesList == null) continue;
                FieldInfo optionListField = AccessTools.Field(
                    rulesList.GetType(), "gameRulesOptionList");
                GameRulesOption[] currentOptions = optionListField == null
                    ? null
                    : optionListField.GetValue(rulesList) as GameRulesOption[];
                if (currentOptions == null ||
                    currentOptions.Any(option => option is
                                         DynamicRacePlaceRuleOption))
                {
                    continue;
                }
                int placeFourthIndex = Array.FindIndex(
                    currentOptions,
                    option => option != null &&
                              option.GetType().Name ==
                              "GameRulesOptionPointsRacingFourth");
                if (placeFourthIndex < 0) continue;

                GameRulesOption placeFourth = currentOptions[placeFourthIndex];
                List<GameRulesOption> extendedOptions =
                    new List<GameRulesOption>(currentOptions.Length +
                                              ExtendedRacePlaceCount);
                extendedOptions.AddRange(currentOptions.Take(
                    placeFourthIndex + 1));
                for (int place = ExtendedRacePlaceCount;
                     place < MaxPlayers; place++)
                {
                    // The sibling index is the fourth-place row's index plus 1 to 4, which places
                    // fifth to eighth directly under it.
                    DynamicRacePlaceRuleOption option =
                        CreateDynamicRacePlaceRuleOption(
                            placeFourth, place,
                            placeFourth.transform.GetSiblingIndex() +
                            place - ExtendedRacePlaceCount + 1);
                    extendedOptions.Add(option);
                }
                extendedOptions.AddRange(currentOptions.Skip(
                    placeFourthIndex + 1));
                optionListField.SetValue(
                    rulesList, extendedOptions.ToArray());
                Instance.Logger.LogInfo(
                    "Règles étendues : points des places 5 à 8 modifiables " +
                    "par l'hôte.");
                break;
            }
            RefreshDynamicScoringRuleOptions();
        }

        /// <summary>
        /// Builds one rule row by cloning the fourth-place row and swapping its option component.
        /// The clone is deactivated, the native option disabled, and a DynamicRacePlaceRuleOption
        /// added and given every writable GameRulesOption field, then labelled "Points Ne". The
        /// display-name field is nulled before the label is set. The row is then reactivated to
        /// match the template and the native component destroyed; Unity defers that destroy to the
        /// end of the frame.
        /// </summary>
        private static DynamicRacePlaceRuleOption CreateDynamicRacePlaceRuleOption(
            GameRulesOption template,
            int placeIndex,
            int siblingIndex)
        {
            GameObject row = UnityEngine.Object.Instantiate(
                template.gameObject,
                template.transform.parent,
                false);
            row.name = "EightPlayers_RacingPointsPlace" +
                       (placeIndex + 1).ToString();
            row.SetActive(false);

            // The first GameRulesOption on the clone is the copied fourth-place option. First
            // throws if there is none, and RunSafely in the calling patch catches the exception.
            GameRulesOption nativeComponent = row.GetComponents<GameRulesOption>()
                .First(component => component != null);
            nativeComponent.enabled = false;
            DynamicRacePlaceRuleOption option =
                row.AddComponent<DynamicRacePlaceRuleOption>();

            CopyGameRulesOptionFields(nativeComponent, option);
            option.PlaceIndex = placeIndex;

            FieldInfo nameField = AccessTools.Field(
                typeof(GameRulesOption), "optionDisplayName");
            if (nameField != null) nameField.SetValue(option, null);
            option.UpdateNameLabel(
                "Points " + (placeIndex + 1).ToString() + "e");

            row.transform.SetSiblingIndex(siblingIndex);
            row.SetActive(template.gameObject.activeSelf);
            UnityEngine.Object.Destroy(nativeComponent);
            DynamicRacePlaceRuleOptions.Add(option);
            return option;
        }

        /// <summary>
        /// Shallow copy of every instance field declared on GameRulesOption, readonly fields
        /// excepted, so referenced objects are shared rather than copied. Private fields of its
        /// base classes are not returned by GetFields and are not copied.
        /// </summary>
        private static void CopyGameRulesOptionFields(
            GameRulesOption source,
            GameRulesOption destination)
        {
            FieldInfo[] fields = typeof(GameRulesOption).GetFields(
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            foreach (FieldInfo field in fields)
            {
                if (field.IsInitOnly) continue;
                field.SetValue(destination, field.GetValue(source));
            }
        }

        /// <summary>
        /// Restyles each added row. Walking backwards lets RemoveAt drop destroyed rows without
        /// skipping the next entry.
        /// </summary>
        internal static void RefreshDynamicScoringRuleOptions()
        {
            for (int index = DynamicRacePlaceRuleOptions.Count - 1;
                 index >= 0; index--)
            {
                DynamicRacePlaceRuleOption option = DynamicRacePlaceRuleOptions[index];
                if (option == null)
                {
                    DynamicRacePlaceRuleOptions.RemoveAt(index);
                    continue;
                }
                option.UpdateStyle();
            }
        }

        /// <summary>
        /// UpdateOptionValues is invoked with no instance, as a static method, to refresh the
        /// native labels; the added rows are restyled afterwards.
        /// </summary>
        private static void RefreshAllGameRuleOptionLabels()
        {
            MethodInfo updateOptionValues = AccessTools.Method(
                typeof(GameRulesMenu), "UpdateOptionValues");
            if (updateOptionValues != null) updateOptionValues.Invoke(null, null);
            RefreshDynamicScoringRuleOptions();
        }

        /// <summary>
        /// With more than four players and fewer obstacle choices than players, raises the count to
        /// the player count rounded up to an even number, at most eight. Examples: five players
        /// with four choices gives 6, and seven players gives 8. A count already at or above the
        /// player count is kept.
        /// </summary>
        internal static void EnsureObstacleChoiceCount(ref int obstacleCount)
        {
            if (!IsOnlineModeActive()) return;
            List<PlayerData> players = GameManager.Players;
            int playerCount = players == null ? 0 : Math.Min(players.Count, MaxPlayers);
            if (playerCount <= ExtendedRacePlaceCount ||
                obstacleCount >= playerCount)
            {
                return;
            }
            int evenPlayerCount = playerCount + (playerCount % 2);
            obstacleCount = Math.Min(MaxPlayers, evenPlayerCount);
        }

        /// <summary>
        /// Returns a new array of the same element type and the desired length. It holds the
        /// originals followed by clones of original[index mod n], placed under the same parent; for
        /// example, three originals give clones of 0, 1, 2, 0 and 1 at indexes 3-7. The clone's
        /// component is looked up on its root only. Any failure destroys every clone made so far
        /// and returns null, so callers never receive a partly filled array.
        /// </summary>
        private static Array CloneComponentArray(Array original, int desiredLength, string clonePrefix)
        {
            Type type = original.GetType().GetElementType();
            if (type == null || !typeof(Component).IsAssignableFrom(type)) return null;
            Array expanded = Array.CreateInstance(type, desiredLength);
            Array.Copy(original, expanded, original.Length);
            List<GameObject> generated = new List<GameObject>();
            try
            {
                for (int index = original.Length; index < desiredLength; index++)
                {
                    // A null source entry aborts the whole expansion.
                    Component source = original.GetValue(index % original.Length) as Component;
                    if (source == null)
                    {
                        DestroyGameObjects(generated);
                        return null;
                    }
                    GameObject clone = UnityEngine.Object.Instantiate(
                        source.gameObject, source.transform.parent);
                    generated.Add(clone);
                    clone.name = clonePrefix + "_" + index.ToString("00");
                    Component component = clone.GetComponent(type);
                    if (component == null)
                    {
                        DestroyGameObjects(generated);
                        return null;
                    }
                    // Placeholders copied along with the hierarchy are removed before the
                    // component is stored.
                    RemoveDuplicatedFloatingPlaceholders(component);
                    expanded.SetValue(component, index);
                }
                return expanded;
            }
            catch (Exception exception)
            {
                DestroyGameObjects(generated);
                LogRuntimeExceptionOnce("Duplication de " + clonePrefix, exception);
                return null;
            }
        }

        /// <summary>
        /// Destroys the GameObjects behind the entries past originalLength, each only once even if
        /// several entries share it.
        /// </summary>
        private static void DestroyExpandedComponentTail(Array expanded, int originalLength)
        {
            if (expanded == null || expanded.Length <= originalLength) return;
            List<GameObject> generated = new List<GameObject>();
            for (int index = originalLength; index < expanded.Length; index++)
            {
                Component component = expanded.GetValue(index) as Component;
                if (component != null && !generated.Contains(component.gameObject))
                    generated.Add(component.gameObject);
            }
            DestroyGameObjects(generated);
        }

        private static void DestroyGameObjects(IEnumerable<GameObject> objects)
        {
            foreach (GameObject generated in objects)
            {
                if (generated != null) Destroy(generated);
            }
        }

        /// <summary>
        /// Inside each UI.FloatingLayoutElement of a clone, destroys the children whose name
        /// contains "_placeHolder", except the one its own _placeHolder field references. Destroy
        /// takes effect at the end of the frame, so each one is first excluded from layout and
        /// deactivated to keep it out of the layout in between.
        /// </summary>
        private static void RemoveDuplicatedFloatingPlaceholders(Component root)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (component.GetType().FullName !=
                    "UI.FloatingLayoutElement") continue;
                FieldInfo placeholderField = AccessTools.Field(
                    component.GetType(), "_placeHolder");
                RectTransform keepPlaceholder = placeholderField == null
                    ? null : placeholderField.GetValue(component) as RectTransform;
                RectTransform[] rects = component.GetComponentsInChildren<RectTransform>(true);
                foreach (RectTransform rect in rects)
                {
                    if (rect == keepPlaceholder ||
                        !rect.name.Contains("_placeHolder")) continue;
                    LayoutElement layout = rect.GetComponent<LayoutElement>();
                    if (layout != null) layout.ignoreLayout = true;
                    rect.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(rect.gameObject);
                }
            }
        }

        /// <summary>
        /// Replaces the seat row with a four-by-two grid. A stretched child named
        /// "EightPlayers_LobbyGrid" with a GridLayoutGroup sits under the seat parent, and each
        /// seat is nested as slot, then content, then seat. The content keeps a fixed design size
        /// of at least 480 by 1050 and is scaled to the cell, so seats shrink instead of reflowing.
        /// All created objects are looked up by name first, so calling this again reuses them.
        /// </summary>
        private static void ConfigureLobbyGrid(
            RectTransform parent,
            RectTransform seatTemplate,
            Array seats)
        {
            HorizontalLayoutGroup horizontal = parent.GetComponent<HorizontalLayoutGroup>();
            RectOffset padding = CopyPadding(horizontal == null ? null : horizontal.padding);
            // Grid spacing is half the native horizontal spacing with a minimum of 2, or 6 when
            // there is no native layout group.
            float spacing = horizontal == null
                ? 6f
                : Mathf.Max(2f, horizontal.spacing * 0.5f);
            TextAnchor alignment = horizontal == null
                ? TextAnchor.MiddleCenter
                : horizontal.childAlignment;
            Vector2 seatSize = seatTemplate == null
                ? Vector2.zero
                : seatTemplate.rect.size;
            if (seatSize.x <= 1f)
                seatSize.x = Mathf.Max(320f, parent.rect.width / 4f);
            if (seatSize.y <= 1f)
                seatSize.y = Mathf.Max(480f, parent.rect.height);
            seatSize.x = Mathf.Max(480f, seatSize.x);
            seatSize.y = Mathf.Max(1050f, seatSize.y);

            RectTransform gridRoot = parent.Find("EightPlayers_LobbyGrid")
                as RectTransform;
            if (gridRoot == null)
            {
                int insertIndex = seatTemplate == null
                    ? 0
                    : seatTemplate.GetSiblingIndex();
                GameObject rootObject = new GameObject(
                    "EightPlayers_LobbyGrid",
                    typeof(RectTransform),
                    typeof(GridLayoutGroup),
                    typeof(LayoutElement));
                gridRoot = rootObject.transform as RectTransform;
                gridRoot.SetParent(parent, false);
                gridRoot.SetSiblingIndex(insertIndex);
            }
            gridRoot.anchorMin = Vector2.zero;
            gridRoot.anchorMax = Vector2.one;
            gridRoot.pivot = new Vector2(0.5f, 0.5f);
            gridRoot.anchoredPosition = Vector2.zero;
            gridRoot.sizeDelta = Vector2.zero;
            LayoutElement gridElement = gridRoot.GetComponent<LayoutElement>();
            gridElement.minWidth = 0f;
            gridElement.minHeight = 0f;
            gridElement.preferredWidth = Mathf.Max(1f, parent.rect.width);
            gridElement.preferredHeight = Mathf.Max(1f, parent.rect.height);
            gridElement.flexibleWidth = 1f;
            gridElement.flexibleHeight = 1f;

            // The native horizontal group stays enabled with no padding or spacing and full child
            // control, so the grid root it now contains fills the parent.
            if (horizontal != null)
            {
                horizontal.padding = new RectOffset();
                horizontal.spacing = 0f;
                horizontal.childControlWidth = true;
                horizontal.childControlHeight = true;
                horizontal.childForceExpandWidth = true;
                horizontal.childForceExpandHeight = true;
                horizontal.enabled = true;
            }

            GridLayoutGroup grid = gridRoot.GetComponent<GridLayoutGroup>();
            if (grid == null)
                grid = gridRoot.gameObject.AddComponent<GridLayoutGroup>();
            if (grid == null)
                throw new InvalidOperationException(
                    "Impossible de créer la grille 4 x 2 du lobby.");
            // Cells split the padded area into four columns and two rows. Example: a 1920 x 1080
            // parent with no padding and spacing 6 gives cells of (1920 - 18) / 4 = 475.5 by (1080
            // - 6) / 2 = 537. When the parent has no measurable size yet, cells fall back to the
            // seat size.
            float rowSpacing = Mathf.Max(4f, spacing);
            float paddedWidth = Mathf.Max(
                1f, parent.rect.width - padding.horizontal - spacing * 3f);
            float paddedHeight = Mathf.Max(
                1f, parent.rect.height - padding.vertical - rowSpacing);
            float cellWidth = paddedWidth > 8f
                ? paddedWidth / 4f
                : Mathf.Max(80f, seatSize.x);
            float cellHeight = paddedHeight > 8f
                ? paddedHeight / 2f
                : Mathf.Max(80f, seatSize.y * 0.5f);
            grid.padding = padding;
            grid.spacing = new Vector2(spacing, rowSpacing);
            grid.cellSize = new Vector2(cellWidth, cellHeight);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.childAlignment = alignment;
            grid.enabled = true;

            if (seats != null)
            {
                // Continuing the example, seats designed at 480 x 1050 are scaled by about 0.97
                // horizontally and 0.50 vertically.
                Vector3 scale = CalculateLobbySeatScale(
                    new Vector2(cellWidth, cellHeight), seatSize);
                for (int index = 0; index < seats.Length; index++)
                {
                    Component seat = seats.GetValue(index) as Component;
                    if (seat == null) continue;

                    string slotName = "EightPlayers_LobbySeatSlot_" +
                                      index.ToString("00");
                    RectTransform slot = gridRoot.Find(slotName)
                        as RectTransform;
                    if (slot == null)
                    {
                        GameObject slotObject = new GameObject(
                            slotName, typeof(RectTransform));
                        slot = slotObject.transform as RectTransform;
                        slot.SetParent(gridRoot, false);
                    }
                    slot.SetSiblingIndex(index);
                    slot.localRotation = Quaternion.identity;
                    slot.localScale = Vector3.one;

                    string contentName = "EightPlayers_LobbySeatContent_" +
                                         index.ToString("00");
                    RectTransform content = slot.Find(contentName)
                        as RectTransform;
                    if (content == null)
                    {
                        GameObject contentObject = new GameObject(
                            contentName, typeof(RectTransform));
                        content = contentObject.transform as RectTransform;
                        content.SetParent(slot, false);
                    }
                    content.anchorMin = new Vector2(0.5f, 0.5f);
                    content.anchorMax = new Vector2(0.5f, 0.5f);
                    content.pivot = new Vector2(0.5f, 0.5f);
                    content.anchoredPosition = Vector2.zero;
                    content.sizeDelta = seatSize;
                    content.localRotation = Quaternion.identity;
                    content.localScale = scale;

                    RectTransform seatRect = seat.transform as RectTransform;
                    seatRect.SetParent(content, false);
                    seatRect.anchorMin = Vector2.zero;
                    seatRect.anchorMax = Vector2.one;
                    seatRect.pivot = new Vector2(0.5f, 0.5f);
                    seatRect.anchoredPosition = Vector2.zero;
                    seatRect.sizeDelta = Vector2.zero;
                    seatRect.localRotation = Quaternion.identity;
                }
            }

            // A LobbyGridGuard is attached once and given the same references that
            // MaintainLobbyGrid takes as arguments.
            LobbyGridGuard guard = parent.GetComponent<LobbyGridGuard>();
            if (guard == null)
                guard = parent.gameObject.AddComponent<LobbyGridGuard>();
            guard.horizontal = horizontal;
            guard.parent = parent;
            guard.gridRoot = gridRoot;
            guard.grid = grid;
            guard.nativeSeatSize = seatSize;
            guard.contents = Enumerable
                .Range(0, seats == null ? 0 : seats.Length)
                .Select(index => gridRoot.Find(
                    "EightPlayers_LobbySeatSlot_" + index.ToString("00") +
                    "/EightPlayers_LobbySeatContent_" + index.ToString("00"))
                    as RectTransform)
                .Where(content => content != null)
                .ToArray();
            MaintainLobbyGrid(
                parent, gridRoot, grid, guard.contents, seatSize);
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
        }

        /// <summary>
        /// Restores the grid layout: it re-stretches the grid root, recomputes the cells from the
        /// parent's current size and rescales every content. A layout rebuild is forced only when
        /// something moved beyond small tolerances (0.1 for preferred size, 0.01 squared for cell
        /// size, 0.0001 squared for scale), so repeated calls cost little while nothing changes.
        /// </summary>
        internal static void MaintainLobbyGrid(
            RectTransform parent,
            RectTransform gridRoot,
            GridLayoutGroup grid,
            RectTransform[] contents,
            Vector2 nativeSeatSize)
        {
            if (parent == null || gridRoot == null || grid == null) return;
            bool changed = gridRoot.anchorMin != Vector2.zero ||
                gridRoot.anchorMax != Vector2.one ||
                gridRoot.anchoredPosition != Vector2.zero ||
                gridRoot.sizeDelta != Vector2.zero ||
                gridRoot.localScale != Vector3.one;
            gridRoot.anchorMin = Vector2.zero;
            gridRoot.anchorMax = Vector2.one;
            gridRoot.pivot = new Vector2(0.5f, 0.5f);
            gridRoot.anchoredPosition = Vector2.zero;
            gridRoot.sizeDelta = Vector2.zero;
            gridRoot.localRotation = Quaternion.identity;
            gridRoot.localScale = Vector3.one;

            LayoutElement layout = gridRoot.GetComponent<LayoutElement>();
            if (layout != null)
            {
                float preferredWidth = Mathf.Max(1f, parent.rect.width);
                float preferredHeight = Mathf.Max(1f, parent.rect.height);
                changed |= Mathf.Abs(layout.preferredWidth - preferredWidth) > 0.1f ||
                           Mathf.Abs(layout.preferredHeight - preferredHeight) > 0.1f;
                layout.preferredWidth = preferredWidth;
                layout.preferredHeight = preferredHeight;
            }

            // Cells use the grid's own padding and spacing, which ConfigureLobbyGrid set.
            RectOffset padding = grid.padding ?? new RectOffset();
            float paddedWidth = Mathf.Max(
                1f, parent.rect.width - padding.horizontal -
                    grid.spacing.x * 3f);
            float paddedHeight = Mathf.Max(
                1f, parent.rect.height - padding.vertical -
                    grid.spacing.y);
            Vector2 cellSize = new Vector2(
                paddedWidth / 4f,
                paddedHeight / 2f);
            changed |= (grid.cellSize - cellSize).sqrMagnitude > 0.01f;
            grid.cellSize = cellSize;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            grid.enabled = true;
            Vector3 contentScale = CalculateLobbySeatScale(
                cellSize, nativeSeatSize);
            if (contents != null)
            {
                foreach (RectTransform content in contents)
                {
                    if (content == null) continue;
                    changed |= (content.localScale - contentScale)
                        .sqrMagnitude > 0.0001f;
                    content.anchorMin = new Vector2(0.5f, 0.5f);
                    content.anchorMax = new Vector2(0.5f, 0.5f);
                    content.pivot = new Vector2(0.5f, 0.5f);
                    content.anchoredPosition = Vector2.zero;
                    content.sizeDelta = nativeSeatSize;
                    content.localRotation = Quaternion.identity;
                    content.localScale = contentScale;
                }
            }
            if (changed)
                LayoutRebuilder.ForceRebuildLayoutImmediate(gridRoot);
        }

        /// <summary>
        /// Per-axis scale that fits the design size into the cell minus 8 units, clamped to 0.01-4.
        /// A non-positive design size returns a scale of one.
        /// </summary>
        internal static Vector3 CalculateLobbySeatScale(
            Vector2 cellSize,
            Vector2 nativeSeatSize)
        {
            if (nativeSeatSize.x <= 0f || nativeSeatSize.y <= 0f)
                return Vector3.one;
            float xScale = Mathf.Clamp(
                Mathf.Max(1f, cellSize.x - 8f) / nativeSeatSize.x,
                0.01f, 4f);
            float yScale = Mathf.Clamp(
                Mathf.Max(1f, cellSize.y - 8f) / nativeSeatSize.y,
                0.01f, 4f);
            return new Vector3(xScale, yScale, 1f);
        }

        /// <summary>
        /// Gives a seat a preview texture of its own. The first RawImage showing a RenderTexture
        /// that one of the seat's own cameras renders into gets a fresh texture of the same format,
        /// and those cameras are retargeted to it. Images without such a camera are skipped, and at
        /// most one image per seat is handled.
        /// </summary>
        private static void GiveLobbySeatItsOwnRenderTexture(Component seat, int index)
        {
            if (seat == null) return;
            RawImage[] images = seat.GetComponentsInChildren<RawImage>(true);
            Camera[] cameras = seat.GetComponentsInChildren<Camera>(true);
            foreach (RawImage image in images)
            {
                RenderTexture source = image.texture as RenderTexture;
                if (source == null) continue;
                Camera[] sourceCameras = cameras.Where(
                    camera => camera != null && camera.targetTexture == source)
                    .ToArray();
                if (sourceCameras.Length == 0) continue;
                RenderTexture clone = null;
                try
                {
                    clone = new RenderTexture(source);
                    clone.name = "EightPlayers_LobbyPreview_" + index.ToString("00");
                    clone.Create();
                    image.texture = clone;
                    foreach (Camera camera in sourceCameras) camera.targetTexture = clone;
                    GeneratedRenderTextures.Add(clone);
                }
                catch
                {
                    if (clone != null)
                    {
                        clone.Release();
                        Destroy(clone);
                    }
                    throw;
                }
                break;
            }
        }

        /// <summary>
        /// Moves the score rows into a four-by-two GridLayoutGroup driven by a second component of
        /// the native FloatingLayout type. The grid child is created inactive and activated once
        /// configured, while the native layout group and its animation component are disabled. The
        /// new layout must find every row when it rescans its elements, otherwise an exception
        /// stops the expansion. Each floating element is pointed at the new layout and its
        /// neighbours are refreshed.
        /// </summary>
        private static void RefreshFloatingScoreLayout(object scoreBoardMenu, Array scoreElements)
        {
            FieldInfo layoutField = AccessTools.Field(
                scoreBoardMenu.GetType(), "playerScoreElementsLayout");
            Component originalLayout = layoutField == null
                ? null : layoutField.GetValue(scoreBoardMenu) as Component;
            if (originalLayout == null) return;
            Type layoutType = originalLayout.GetType();
            FieldInfo innerLayoutField = AccessTools.Field(layoutType, "layout");
            LayoutGroup originalGroup = innerLayoutField == null
                ? null : innerLayoutField.GetValue(originalLayout) as LayoutGroup;
            RectTransform originalRect = originalGroup == null
                ? null : originalGroup.transform as RectTransform;
            if (originalRect == null) return;

            RectTransform gridRect = originalRect.Find("EightPlayers_ScoreGrid")
                as RectTransform;
            bool createdGrid = gridRect == null;
            if (gridRect == null)
            {
                GameObject gridObject = new GameObject(
                    "EightPlayers_ScoreGrid", typeof(RectTransform));
                gridObject.SetActive(false);
                gridRect = gridObject.transform as RectTransform;
                gridRect.SetParent(originalRect, false);
                gridRect.SetSiblingIndex(0);
            }
            gridRect.anchorMin = Vector2.zero;
            gridRect.anchorMax = Vector2.one;
            gridRect.pivot = new Vector2(0.5f, 0.5f);
            gridRect.anchoredPosition = Vector2.zero;
            gridRect.sizeDelta = Vector2.zero;

            GridLayoutGroup grid = gridRect.GetComponent<GridLayoutGroup>();
            // Components are only added to a grid created by this call; a grid that is found
            // without them is reported by throwing.
            if (grid == null && createdGrid)
                grid = gridRect.gameObject.AddComponent<GridLayoutGroup>();
            if (grid == null)
                throw new InvalidOperationException(
                    "Impossible de créer la grille du classement.");

            Component gridLayoutComponent = gridRect.GetComponent(layoutType);
            if (gridLayoutComponent == null && createdGrid)
                gridLayoutComponent = gridRect.gameObject.AddComponent(layoutType);
            if (gridLayoutComponent == null)
                throw new InvalidOperationException(
                    "Impossible de créer l'animation propre à la grille du classement.");

            RectOffset padding = CopyPadding(originalGroup.padding);
            // Widths leave 18 units for three 6-unit column gaps and heights leave 6 for one row
            // gap, so four by two cells fill the area exactly.
            float paddedWidth = Mathf.Max(
                1f, originalRect.rect.width - padding.horizontal - 18f);
            float paddedHeight = Mathf.Max(
                1f, originalRect.rect.height - padding.vertical - 6f);
            Component sampleRoot = scoreElements.GetValue(0) as Component;
            RectTransform sampleRect = sampleRoot == null
                ? null : sampleRoot.transform as RectTransform;
            float cellWidth = paddedWidth > 8f
                ? paddedWidth / 4f
                : Mathf.Max(120f, sampleRect == null
                    ? 0f : sampleRect.rect.width);
            float cellHeight = paddedHeight > 8f
                ? paddedHeight / 2f
                : Mathf.Max(250f, sampleRect == null
                    ? 0f : sampleRect.rect.height);

            grid.padding = padding;
            grid.spacing = new Vector2(6f, 6f);
            grid.cellSize = new Vector2(cellWidth, cellHeight);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.childAlignment = originalGroup.childAlignment;
            originalGroup.enabled = false;
            grid.enabled = true;
            // The new layout component drives the grid instead of the disabled native group.
            innerLayoutField.SetValue(gridLayoutComponent, grid);

            if (createdGrid) gridRect.gameObject.SetActive(true);
            for (int index = 0; index < scoreElements.Length; index++)
            {
                Component root = scoreElements.GetValue(index) as Component;
                if (root == null)
                    throw new InvalidOperationException(
                        "Ligne de classement " + index.ToString() + " absente après duplication.");
                root.transform.SetParent(gridRect, false);
                root.transform.SetSiblingIndex(index);
                // Each floating element in the row is bound to the new layout and has its
                // placeholder reset.
                foreach (Component floating in root.GetComponentsInChildren<Component>(true))
                {
                    if (floating.GetType().FullName !=
                        "UI.FloatingLayoutElement") continue;
                    FieldInfo floatingLayout = AccessTools.Field(
                        floating.GetType(), "layout");
                    if (floatingLayout != null)
                        floatingLayout.SetValue(floating, gridLayoutComponent);
                    MethodInfo resetPlaceholder = AccessTools.Method(
                        floating.GetType(), "ResetPlaceHolder");
                    if (resetPlaceholder != null) resetPlaceholder.Invoke(floating, null);
                }
            }

            Behaviour previousAnimation = originalLayout as Behaviour;
            if (previousAnimation != null && originalLayout != gridLayoutComponent)
                previousAnimation.enabled = false;
            // The menu's field now points to the grid layout, so the native code drives the new
            // component.
            layoutField.SetValue(scoreBoardMenu, gridLayoutComponent);
            MethodInfo getElements = AccessTools.Method(layoutType, "GetElements");
            if (getElements != null) getElements.Invoke(gridLayoutComponent, null);
            FieldInfo elementsField = AccessTools.Field(
                layoutType, "elements");
            Array layoutElements = elementsField == null
                ? null
                : elementsField.GetValue(gridLayoutComponent) as Array;
            // The scan must find every row; otherwise IsFloatingOrderSafe would reject reorders
            // for eight players.
            if (layoutElements == null ||
                layoutElements.Length < scoreElements.Length)
            {
                throw new InvalidOperationException(
                    "FloatingLayout ne voit que " +
                    (layoutElements == null ? 0 : layoutElements.Length) +
                    " ligne(s) sur " + scoreElements.Length + ".");
            }
            foreach (Component floating in gridRect.GetComponentsInChildren<Component>(true))
            {
                if (floating.GetType().FullName !=
                    "UI.FloatingLayoutElement") continue;
                MethodInfo neighbours = AccessTools.Method(
                    floating.GetType(), "GetNeighbours");
                if (neighbours != null) neighbours.Invoke(floating, null);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(gridRect);
            LayoutRebuilder.ForceRebuildLayoutImmediate(originalRect);

            ScoreGridGuard guard = gridRect.GetComponent<ScoreGridGuard>();
            if (guard == null)
                guard = gridRect.gameObject.AddComponent<ScoreGridGuard>();
            guard.grid = grid;
        }

        /// <summary>
        /// Returns a new RectOffset with the same four values, or all zeros for null, so the grid
        /// and the native group never share one instance.
        /// </summary>
        private static RectOffset CopyPadding(RectOffset source)
        {
            RectOffset result = new RectOffset();
            if (source == null) return result;
            result.left = source.left;
            result.right = source.right;
            result.top = source.top;
            result.bottom = source.bottom;
            return result;
        }

        /// <summary>
        /// On the main menu only, rewrites text that reads "2-4p" to "2-8p". TextMeshPro text is
        /// reached through the loaded type by reflection. Spaces and no-break spaces are removed
        /// before comparing, and both a hyphen and an en dash are accepted. Example: "2 – 4p"
        /// normalises to "2–4p" and is replaced.
        /// </summary>
        private static void UpdateClassicPlayerCountBadge(Scene scene)
        {
            if (!scene.IsValid() || scene.name != "MainMenu") return;
            Type tmpType = FindLoadedType("TMPro.TMP_Text");
            PropertyInfo textProperty = tmpType == null
                ? null : AccessTools.Property(tmpType, "text");
            if (tmpType == null || textProperty == null ||
                !textProperty.CanRead || !textProperty.CanWrite) return;
            int updated = 0;
            foreach (UnityEngine.Object rawText in Resources.FindObjectsOfTypeAll(tmpType))
            {
                Component text = rawText as Component;
                if (text == null || !text.gameObject.scene.IsValid() ||
                    text.gameObject.scene.handle != scene.handle) continue;
                string value = textProperty.GetValue(rawText, null) as string;
                if (string.IsNullOrEmpty(value)) continue;
                string normalized = value.Replace(" ", string.Empty)
                    .Replace("\u00A0", string.Empty);
                if (normalized != "2-4p" &&
                    normalized != "2\u20134p") continue;
                textProperty.SetValue(rawText, "2-8p", null);
                updated++;
            }
            if (updated > 0 && !ClassicPlayerCountBadgeReported)
            {
                ClassicPlayerCountBadgeReported = true;
                Instance.Logger.LogInfo(
                    "Libellé du mode classique mis à jour : 2-8p en ligne.");
            }
        }

        /// <summary>
        /// Searches every loaded assembly for the type and caches hits under a lock. Assemblies
        /// that throw while being searched are skipped, and misses are not cached, so a later call
        /// can still succeed.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            lock (LoadedTypeCache)
            {
                Type cachedType;
                if (LoadedTypeCache.TryGetValue(fullName, out cachedType))
                    return cachedType;
            }
            Type result = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { result = assembly.GetType(fullName, false); }
                catch { }
                if (result != null) break;
            }
            if (result != null)
            {
                lock (LoadedTypeCache) LoadedTypeCache[fullName] = result;
            }
            return result;
        }

        /// <summary>
        /// Warns once per scene, type and field when a known per-player array is still shorter than
        /// eight after the initialization retries, and names its length.
        /// </summary>
        private static void AuditLoadedUiArrays(Scene scene)
        {
            if (!IsOnlineModeActive()) return;
            AuditArray(scene, "Menus.LobbyMenu", "playerSeats");
            AuditArray(scene, "Menus.LevelSelect", "playerBestTimes");
            AuditArray(scene, "Menus.InGameMenu", "playerCursors");
            AuditArray(scene, "UI.ScoreBoard.ScoreBoardMenu", "playersScoreElements");
            AuditArray(scene, "UI.ScoreBoard.ScoreBoardMenu", "playersScoreIndicators");
            AuditArray(scene, "UI.ScoreBar", "finishModeTargets");
            AuditArray(scene, "Game.GameManager", "playerRaceRecapDisplays");
            AuditArray(scene, "Game.GameManager", "inGameRenderTexture");
            AuditArray(scene, "Game.EndGamePlatform", "playerSpawnsInFinishOrder");
            AuditArray(scene, "Game.FinishLine", "playerLightsMaterials");
        }

        /// <summary>
        /// An invalid scene means instances from every loaded scene are checked; instances outside
        /// a valid scene are skipped. A field value that is not an array counts as length 0.
        /// </summary>
        private static void AuditArray(Scene scene, string typeName, string fieldName)
        {
            Type type = FindLoadedType(typeName);
            FieldInfo field = type == null ? null : AccessTools.Field(type, fieldName);
            if (type == null || field == null) return;
            UnityEngine.Object[] instances = Resources.FindObjectsOfTypeAll(type);
            foreach (UnityEngine.Object instance in instances)
            {
                Component component = instance as Component;
                if (component == null || !component.gameObject.scene.IsValid()) continue;
                if (scene.IsValid() && component.gameObject.scene.handle != scene.handle)
                    continue;
                Array values = field.GetValue(instance) as Array;
                int length = values == null ? 0 : values.Length;
                if (length >= MaxPlayers) continue;
                string reportKey = scene.handle + ":" + typeName + "." + fieldName;
                if (!ReportedUiArrays.Add(reportKey)) continue;
                Instance.Logger.LogWarning(
                    typeName + "." + fieldName + " contient " + length +
                    " élément(s) après l'initialisation du mod ; un test en jeu est requis.");
            }
        }

        /// <summary>
        /// Logs the number of replacements. Any mismatch marks patching as failed, which makes
        /// Awake remove every patch. Transpilers run during PatchAll, so this only affects the
        /// check in Awake.
        /// </summary>
        private static void LogTranspilerResult(
            string patchName,
            int replacements,
            int expected)
        {
            string message = patchName + " : " + replacements.ToString() +
                             " remplacement(s), " + expected.ToString() +
                             " attendu(s).";
            if (replacements == expected)
            {
                Instance.Logger.LogInfo(message);
                return;
            }
            PatchValidationFailed = true;
            Instance.Logger.LogError(
                message + " La version du jeu n'est peut-être pas compatible.");
        }

        /// <summary>
        /// Turns every ldc.i4.4 in the method into ldc.i4.8, then checks that exactly one was
        /// found. A method containing none or several fours fails validation, and the whole plugin
        /// is rolled back. The operand is cleared because the short opcodes take none.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceAllPlayerLimitFours(
            IEnumerable<CodeInstruction> instructions,
            string patchName)
        {
            List<CodeInstruction> patched = instructions.ToList();
            int replacements = 0;
            foreach (CodeInstruction instruction in patched)
            {
                if (instruction.opcode != OpCodes.Ldc_I4_4) continue;
                instruction.opcode = OpCodes.Ldc_I4_8;
                instruction.operand = null;
                replacements++;
            }
            LogTranspilerResult(patchName + " (limite 4 -> 8)", replacements, 1);
            return patched;
        }

        /// <summary>
        /// Rewrites each call to RandomPositionPlayerSpawner.GetSpawnPoint(int) into a call to the
        /// static GetMappedRaceSpawnPoint. The spawner and index already on the stack become its
        /// two arguments. The opcode is forced to call because a static method cannot be invoked
        /// with callvirt. Exactly one such call must be found.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceRaceSpawnLookup(
            IEnumerable<CodeInstruction> instructions,
            string patchName)
        {
            List<CodeInstruction> patched = instructions.ToList();
            MethodInfo nativeLookup = AccessTools.Method(
                typeof(RandomPositionPlayerSpawner),
                "GetSpawnPoint",
                new[] { typeof(int) });
            MethodInfo mappedLookup = AccessTools.Method(
                typeof(EightPlayerModePlugin), "GetMappedRaceSpawnPoint");
            int replacements = 0;
            foreach (CodeInstruction instruction in patched)
            {
                MethodInfo methodOperand = instruction.operand as MethodInfo;
                if (methodOperand != nativeLookup) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = mappedLookup;
                replacements++;
            }
            LogTranspilerResult(patchName + " (rotation de grille)", replacements, 1);
            return patched;
        }

        /// <summary>
        /// Changes the single 4 in ConnectionApprovalCheck.CheckIfGameIsFull to 8.
        /// </summary>
        [HarmonyPatch]
        private static class ConnectionApprovalLimitPatch
        {
            /// <summary>
            /// Returns null when the type is not loaded.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType(
                    "Utils.Networking.ConnectionApprovalCheck");
                return type == null
                    ? null
                    : AccessTools.Method(
                        type, "CheckIfGameIsFull");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceAllPlayerLimitFours(
                    instructions, "Admission réseau");
            }
        }

        /// <summary>
        /// Same 4-to-8 change in GameManager.SpawnPlayerServerRpc.
        /// </summary>
        [HarmonyPatch]
        private static class SpawnPlayerLimitPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManager), "SpawnPlayerServerRpc");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceAllPlayerLimitFours(
                    instructions, "Création des joueurs");
            }
        }

        /// <summary>
        /// Same 4-to-8 change in LobbyMenu.UpdateSteamLobbyStatus.
        /// </summary>
        [HarmonyPatch]
        private static class LobbyJoinableFallbackPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.LobbyMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "UpdateSteamLobbyStatus");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceAllPlayerLimitFours(
                    instructions, "État complet du lobby");
            }
        }

        /// <summary>
        /// Prefix on LobbyMenu.Awake, so the seat array is already eight long when the native Awake
        /// uses it.
        /// </summary>
        [HarmonyPatch]
        private static class LobbySeatsPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.LobbyMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "Awake");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension des sièges du lobby",
                    () => EnsureLobbySeats(__instance));
            }
        }

        /// <summary>
        /// Prefix on ScoreBoardMenu.Show that widens rows and indicators just before the board is
        /// displayed.
        /// </summary>
        [HarmonyPatch]
        private static class ScoreBoardArraysPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("UI.ScoreBoard.ScoreBoardMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "Show");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension du classement",
                    () => EnsureScoreBoard(__instance));
            }
        }

        /// <summary>
        /// Prefix on FloatingLayout.Reorder that skips the native method when the order array does
        /// not fit the layout's elements, after one rescan attempt. Outside online mode the native
        /// method always runs.
        /// </summary>
        [HarmonyPatch]
        private static class FloatingLayoutReorderSafetyPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("UI.FloatingLayout");
                return type == null
                    ? null
                    : AccessTools.Method(type, "Reorder");
            }

            /// <summary>
            /// __0 is Reorder's first argument, bound by position. Returning false skips the native
            /// Reorder for this call.
            /// </summary>
            private static bool Prefix(object __instance, int[] __0)
            {
                if (!IsOnlineModeActive()) return true;
                if (__instance == null || __0 == null)
                {
                    Instance.Logger.LogError(
                        "Tri du classement ignoré : disposition ou ordre absent.");
                    return false;
                }

                try
                {
                    FieldInfo elementsField = AccessTools.Field(
                        __instance.GetType(), "elements");
                    Array elements = elementsField == null
                        ? null
                        : elementsField.GetValue(__instance) as Array;
                    // A mismatch may come from outdated elements, so GetElements is invoked once
                    // to rescan before the check is repeated.
                    if (!IsFloatingOrderSafe(elements, __0))
                    {
                        MethodInfo getElements = AccessTools.Method(
                            __instance.GetType(), "GetElements");
                        if (getElements != null)
                            getElements.Invoke(__instance, null);
                        elements = elementsField == null
                            ? null
                            : elementsField.GetValue(__instance) as Array;
                    }

                    if (IsFloatingOrderSafe(elements, __0)) return true;
                    Instance.Logger.LogError(
                        "Tri du classement ignoré sans bloquer la manche : " +
                        (elements == null ? 0 : elements.Length) +
                        " ligne(s) disponible(s) pour " + __0.Length +
                        " joueur(s).");
                    return false;
                }
                catch (Exception exception)
                {
                    LogRuntimeExceptionOnce(
                        "Sécurisation du tri du classement", exception);
                    return false;
                }
            }

            /// <summary>
            /// True only when there are at least as many elements as order entries, every order
            /// value indexes a non-null element, and each position the order covers holds a
            /// non-null element. Example: four elements with an eight-entry order return false.
            /// </summary>
            private static bool IsFloatingOrderSafe(Array elements, int[] order)
            {
                if (elements == null || order == null ||
                    elements.Length < order.Length) return false;
                for (int orderIndex = 0; orderIndex < order.Length;
                     orderIndex++)
                {
                    int objectIndex = order[orderIndex];
                    if (objectIndex < 0 || objectIndex >= elements.Length ||
                        elements.GetValue(orderIndex) == null ||
                        elements.GetValue(objectIndex) == null)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Prefix on ScoreBar.GetPositionFromScore, so there are eight finish targets before any
        /// position is computed.
        /// </summary>
        [HarmonyPatch]
        private static class ScoreBarFinishTargetsPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("UI.ScoreBar");
                return type == null
                    ? null
                    : AccessTools.Method(type, "GetPositionFromScore");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension des cibles de fin du classement",
                    () => EnsureScoreBarFinishTargets(__instance));
            }
        }

        /// <summary>
        /// Prefix on EndGamePlatform.PlacePlayers, so podium spots are added before players are
        /// placed.
        /// </summary>
        [HarmonyPatch]
        private static class EndGamePlatformSpawnsPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Game.EndGamePlatform");
                return type == null
                    ? null
                    : AccessTools.Method(type, "PlacePlayers");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension du podium",
                    () => EnsureEndGameSpawns(__instance));
            }
        }

        /// <summary>
        /// Prefix on LevelSelect.Awake for the best-time list.
        /// </summary>
        [HarmonyPatch]
        private static class LevelBestTimesPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.LevelSelect");
                return type == null
                    ? null : AccessTools.Method(type, "Awake");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension des meilleurs temps",
                    () => EnsureLevelBestTimes(__instance));
            }
        }

        /// <summary>
        /// Prefix on InGameMenu.Awake for the cursors, the cursor spawns and the labels.
        /// </summary>
        [HarmonyPatch]
        private static class InGamePlayerCursorsPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.InGameMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "Awake");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension des curseurs joueurs",
                    () => EnsurePlayerCursors(__instance));
            }
        }

        /// <summary>
        /// Prefix on InGameMenu.GetCursorSpawnPosition. It makes sure eight spots exist, then
        /// rewrites the index argument by reference so the native method returns the rotated spot.
        /// On failure the index may be left unrotated.
        /// </summary>
        [HarmonyPatch]
        private static class CursorSpawnRotationPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.InGameMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "GetCursorSpawnPosition");
            }

            private static void Prefix(
                object __instance,
                ref int positionIndex)
            {
                try
                {
                    EnsureCursorSpawns(__instance);
                    RotateCursorSpawnIndex(
                        __instance, ref positionIndex);
                }
                catch (Exception exception)
                {
                    LogRuntimeExceptionOnce(
                        "Rotation des positions de curseurs", exception);
                }
            }
        }

        /// <summary>
        /// Prefix on GameManager.GetPlayerCursor that widens the cursor array first, so lookups for
        /// players five to eight find a cursor.
        /// </summary>
        [HarmonyPatch]
        private static class GetPlayerCursorSafetyPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManager),
                    "GetPlayerCursor");
            }

            private static void Prefix()
            {
                RunSafely(
                    "Sécurisation des curseurs joueurs",
                    () =>
                    {
                        GameManager manager = GameManager.instance;
                        if (manager != null && manager.inGameMenu != null)
                            EnsurePlayerCursors(manager.inGameMenu);
                    });
            }
        }

        /// <summary>
        /// Prefix on GameManager.DisplayPlayerRacingPositions for the recap display array.
        /// </summary>
        [HarmonyPatch]
        private static class RaceRecapDisplaysPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManager), "DisplayPlayerRacingPositions");
            }

            private static void Prefix(GameManager __instance)
            {
                RunSafely(
                    "Extension du récapitulatif de course",
                    () => EnsureRaceRecapDisplays(__instance));
            }
        }

        /// <summary>
        /// Transpiles GameManager.PlacePlayerAtSpawn so cars start at the mapped spawn.
        /// </summary>
        [HarmonyPatch]
        private static class RaceSpawnRotationPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManager), "PlacePlayerAtSpawn");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceRaceSpawnLookup(
                    instructions, "Placement des voitures");
            }
        }

        /// <summary>
        /// Same mapping in PlayerRaceRecapDisplay.PlaceGhostAtSpawn, so recap ghosts start where
        /// the cars did.
        /// </summary>
        [HarmonyPatch]
        private static class RaceRecapSpawnRotationPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(PlayerRaceRecapDisplay), "PlaceGhostAtSpawn");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                return ReplaceRaceSpawnLookup(
                    instructions, "Placement des fantômes du récapitulatif");
            }
        }

        /// <summary>
        /// Prefix on GameManager.GetInGameRenderTexture, so indexes up to seven resolve.
        /// </summary>
        [HarmonyPatch]
        private static class InGameRenderTexturesPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManager), "GetInGameRenderTexture");
            }

            private static void Prefix()
            {
                RunSafely(
                    "Sécurisation des textures de rendu joueurs",
                    () =>
                    {
                        EnsureInGameRenderTextures(GameManager.instance);
                    });
            }
        }

        /// <summary>
        /// Prefix on FinishLine.Awake for the light materials.
        /// </summary>
        [HarmonyPatch]
        private static class FinishLineMaterialsPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Game.FinishLine");
                return type == null
                    ? null
                    : AccessTools.Method(type, "Awake");
            }

            private static void Prefix(object __instance)
            {
                RunSafely(
                    "Extension des matériaux de ligne d'arrivée",
                    () => EnsureFinishLineMaterials(__instance));
            }
        }

        /// <summary>
        /// Prefix on GameManager.StartGame that freezes the spawn count and applies scoring one
        /// last time for the final player count before the race begins.
        /// </summary>
        [HarmonyPatch]
        private static class DynamicScoringRulesPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(GameManager), "StartGame");
            }

            private static void Prefix()
            {
                try
                {
                    LockStartGridPlayerCount();
                    ApplyDynamicScoringRules(GameManager.instance);
                }
                catch (Exception exception)
                {
                    LogRuntimeExceptionOnce(
                        "Adaptation du barème et de l'objectif", exception);
                }
            }
        }

        /// <summary>
        /// Postfix on StartGameClientRpc that freezes the spawn count on clients as well.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), "StartGameClientRpc")]
        private static class ClientStartGridSnapshotPatch
        {
            private static void Postfix()
            {
                LockStartGridPlayerCount();
            }
        }

        /// <summary>
        /// Prefix on GameRulesMenu.BuildUI, so the added rows are already in the option list when
        /// the native code builds the menu from it.
        /// </summary>
        [HarmonyPatch]
        private static class DynamicScoringRulesUiPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(GameRulesMenu), "BuildUI");
            }

            private static void Prefix(GameRulesMenu __instance)
            {
                RunSafely(
                    "Préparation du barème étendu avant la construction des règles",
                    () => EnsureDynamicScoringRuleOptions(__instance));
            }
        }

        /// <summary>
        /// Postfix on GameRulesOption.UpdateRules that detects host edits of the native scoring
        /// options.
        /// </summary>
        [HarmonyPatch]
        private static class ManualScoringRuleEditPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameRulesOption),
                    "UpdateRules");
            }

            private static void Postfix(GameRulesOption __instance)
            {
                RunSafely(
                    "Conservation du barème personnalisé",
                    () => MarkNativeScoringRulesAsCustomized(__instance));
            }
        }

        /// <summary>
        /// Postfix on GameManagerNetworkVariables.ResetRules that drops host customisation and
        /// reapplies automatic scoring for the current player count.
        /// </summary>
        [HarmonyPatch]
        private static class ResetDynamicScoringRulesPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManagerNetworkVariables), "ResetRules");
            }

            private static void Postfix()
            {
                RunSafely(
                    "Réinitialisation du barème automatique",
                    () =>
                    {
                        ResetDynamicScoringCustomization();
                        ApplyDynamicScoringRules(GameManager.instance);
                    });
            }
        }

        /// <summary>
        /// Postfix on ScoreChunk.GetScore that fills in racing points for places five to eight.
        /// </summary>
        [HarmonyPatch]
        private static class RacingScorePatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(ScoreChunk), "GetScore");
            }

            private static void Postfix(
                PlayerData playerData,
                ScoreChunkType scoreChunkType,
                ref int __result)
            {
                try
                {
                    ExtendRacingScore(playerData, scoreChunkType, ref __result);
                }
                catch (Exception exception)
                {
                    LogRuntimeExceptionOnce(
                        "Extension du barème de course", exception);
                }
            }
        }

        /// <summary>
        /// Prefix on TextProcessor.GetChunkText for racing chunks with rank 4 to 7. It asks the
        /// native code for rank 3's text; that nested call passes this check and runs natively. The
        /// number is then rewritten: after a four-space separator each "4" becomes the shown place,
        /// or "#N" is appended when there is no "4", and without a separator "  #N" is appended.
        /// Example: rank 5 shows place 6. Returning false keeps the native method from running.
        /// </summary>
        [HarmonyPatch(typeof(TextProcessor), "GetChunkText")]
        private static class ExtendedPlaceTextPatch
        {
            private static bool Prefix(ScoreChunk scoreChunk, ref string __result)
            {
                if (!IsOnlineModeActive() ||
                    scoreChunk.type != ScoreChunkType.Racing ||
                    scoreChunk.rank < ExtendedRacePlaceCount ||
                    scoreChunk.rank >= MaxPlayers) return true;
                int displayedPlace = scoreChunk.rank + 1;
                // The chunk passed in asks for rank 3's text, then gets its own rank back.
                scoreChunk.rank = 3;
                string localizedText = TextProcessor.GetChunkText(scoreChunk);
                scoreChunk.rank = displayedPlace - 1;
                int separatorIndex = localizedText.IndexOf(
                    "    ", StringComparison.Ordinal);
                if (separatorIndex >= 0)
                {
                    string suffix = localizedText.Substring(separatorIndex + 4);
                    __result = localizedText.Substring(
                                   0, separatorIndex + 4) +
                               (suffix.Contains("4") ? suffix.Replace(
                                   "4", displayedPlace.ToString())
                                : "#" + displayedPlace.ToString());
                }
                else __result = localizedText + "  #" + displayedPlace.ToString();
                return false;
            }
        }

        /// <summary>
        /// Postfix on PlayerScoreElement.Reset. It copies the indicator's score text into the card,
        /// and tells the card's ScoreRecapLayoutGuard whether this round shows more than six score
        /// chunks, counting chunks that are displayed or forced.
        /// </summary>
        [HarmonyPatch(typeof(PlayerScoreElement), "Reset")]
        private static class PreviousScoreLabelPatch
        {
            private static void Postfix(
                PlayerScoreElement __instance,
                PlayerScore playerScore)
            {
                if (!IsOnlineModeActive() ||
                    __instance.playerScoreIndicator == null) return;
                __instance.scoreLabel.text =
                    __instance.playerScoreIndicator.scoreLabel.text;

                ScoreRecapLayoutGuard guard = __instance.labelsHolder
                    .GetComponent<ScoreRecapLayoutGuard>();
                GameManager manager = GameManager.instance;
                if (guard != null && manager != null &&
                    manager.networkVariables != null)
                {
                    guard.longSequence = playerScore.GetChunks(
                        manager.networkVariables.roundIndex.Value)
                        .Count(chunk => chunk.scoreDisplay !=
                            ScoreChunk.ScoreDisplayType.None ||
                                        chunk.scoreForceDisplay) > 6;
                }
            }
        }

        /// <summary>
        /// Postfix on PlayerScoreIndicator.MoveToScore. It scales the indicator to 0.7 when
        /// MoveToScore returned true and rushModeRoundCount is above zero, and sets the scale back
        /// to 1 on every other call.
        /// </summary>
        [HarmonyPatch(typeof(PlayerScoreIndicator), "MoveToScore")]
        private static class FinishScoreIndicatorScalePatch
        {
            private static void Postfix(
                PlayerScoreIndicator __instance,
                bool __result)
            {
                if (!IsOnlineModeActive()) return;
                GameManager manager = GameManager.instance;
                bool finishScreenResult = __result && manager != null &&
                    manager.networkVariables != null &&
                    manager.networkVariables.currentGameRules.Value
                        .rushModeRoundCount > 0;
                __instance.currentTransform.localScale = Vector3.one *
                    (finishScreenResult ? 0.7f : 1f);
            }
        }

        /// <summary>
        /// Wraps FloatingTextLabel.Init for labels created under a card's labels holder. The prefix
        /// sets a 1.8 duration for long sequences. The postfix attaches a ScoreRecapLabelState to
        /// the label's container once, binds it and refreshes the guard. Labels under other parents
        /// are left untouched.
        /// </summary>
        [HarmonyPatch(typeof(FloatingTextLabel), "Init")]
        private static class ScoreRecapLabelSizingPatch
        {
            private static void Prefix(
                Transform parent,
                ref float duration)
            {
                if (!IsOnlineModeActive() || parent == null) return;
                ScoreRecapLayoutGuard guard = parent
                    .GetComponent<ScoreRecapLayoutGuard>();
                if (guard != null && guard.longSequence) duration = 1.8f;
            }

            private static void Postfix(
                FloatingTextLabel __instance,
                Transform parent)
            {
                if (!IsOnlineModeActive() || parent == null) return;
                ScoreRecapLayoutGuard guard = parent
                    .GetComponent<ScoreRecapLayoutGuard>();
                if (guard == null) return;
                ScoreRecapLabelState state = __instance.mainContainer
                    .GetComponent<ScoreRecapLabelState>();
                if (state == null)
                    state = __instance.mainContainer.gameObject
                        .AddComponent<ScoreRecapLabelState>();
                state.Bind(__instance);
                guard.Refresh();
            }
        }

        /// <summary>
        /// Prefix on FloatingTextLabelGenerator.CleanUp that calls Restore on the label's
        /// ScoreRecapLabelState, if it has one, before the generator cleans the label up. It runs
        /// whether or not online mode is active.
        /// </summary>
        [HarmonyPatch(typeof(FloatingTextLabelGenerator), "CleanUp")]
        private static class RestorePooledScoreLabelPatch
        {
            private static void Prefix(FloatingTextLabel floatingTextLabel)
            {
                if (floatingTextLabel == null) return;
                floatingTextLabel.mainContainer
                    .GetComponent<ScoreRecapLabelState>()
                    ?.Restore();
            }
        }

        /// <summary>
        /// Postfix on GetObstacleToGenerateCount that raises the number of obstacle choices for
        /// larger lobbies.
        /// </summary>
        [HarmonyPatch]
        private static class ObstacleChoiceCountPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(
                    typeof(GameManagerNetworkVariables),
                    "GetObstacleToGenerateCount");
            }

            private static void Postfix(ref int __result)
            {
                try
                {
                    EnsureObstacleChoiceCount(ref __result);
                }
                catch (Exception exception)
                {
                    LogRuntimeExceptionOnce(
                        "Extension du nombre de cartes", exception);
                }
            }
        }

        /// <summary>
        /// Transpiles the MoveNext method of the nested type behind ScoreBoardMenu's
        /// UpdateScoresRoutine. Only a 4 immediately followed by ldarg.0 and by ldflda of a field
        /// whose name contains "&lt;score&gt;" is changed to 8, so every other 4 in the routine
        /// stays as it is. Exactly one match is expected.
        /// </summary>
        [HarmonyPatch]
        private static class ScoreBoardDnfRankPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("UI.ScoreBoard.ScoreBoardMenu");
                if (type == null) return null;
                Type stateType = type.GetNestedTypes(
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(
                        candidate => candidate.Name.Contains("<UpdateScoresRoutine>") &&
                                     AccessTools.Method(
                                         candidate, "MoveNext") != null);
                return stateType == null
                    ? null
                    : AccessTools.Method(stateType, "MoveNext");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> patched = instructions.ToList();
                int replacements = 0;
                for (int index = 0; index + 2 < patched.Count; index++)
                {
                    FieldInfo fieldOperand =
                        patched[index + 2].operand as FieldInfo;
                    if (patched[index].opcode != OpCodes.Ldc_I4_4 ||
                        patched[index + 1].opcode != OpCodes.Ldarg_0 ||
                        patched[index + 2].opcode != OpCodes.Ldflda ||
                        fieldOperand == null ||
                        !fieldOperand.Name.Contains("<score>")) continue;
                    patched[index].opcode = OpCodes.Ldc_I4_8;
                    patched[index].operand = null;
                    replacements++;
                }
                LogTranspilerResult(
                    "Rang DNF du classement (sentinelle 4 -> 8)",
                    replacements, 1);
                return patched;
            }
        }

        /// <summary>
        /// Transpiles the MoveNext method behind MainMenu.HostNetworkGame. The 4 loaded right
        /// before the call to CreateLobbyAsync, which is that call's last argument, becomes 8.
        /// Exactly one match is expected.
        /// </summary>
        [HarmonyPatch]
        private static class SteamLobbyCapacityPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.MainMenu");
                if (type == null) return null;
                Type stateType = type.GetNestedTypes(
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(
                        candidate => candidate.Name.Contains("<HostNetworkGame>") &&
                                     AccessTools.Method(
                                         candidate, "MoveNext") != null);
                return stateType == null
                    ? null
                    : AccessTools.Method(stateType, "MoveNext");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> patched = instructions.ToList();
                int replacements = 0;
                for (int index = 0; index + 1 < patched.Count; index++)
                {
                    MethodInfo methodOperand =
                        patched[index + 1].operand as MethodInfo;
                    if (patched[index].opcode != OpCodes.Ldc_I4_4 ||
                        methodOperand == null ||
                        methodOperand.Name != "CreateLobbyAsync") continue;
                    patched[index].opcode = OpCodes.Ldc_I4_8;
                    patched[index].operand = null;
                    replacements++;
                }
                LogTranspilerResult(
                    "Capacité du lobby Steam (CreateLobbyAsync 8)",
                    replacements, 1);
                return patched;
            }
        }

        /// <summary>
        /// Prefix on MainMenu.HostNetworkGame that arms online mode, clears session state, and
        /// raises the mode limits and render textures before hosting starts.
        /// </summary>
        [HarmonyPatch]
        private static class PrepareNetworkHostPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.MainMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "HostNetworkGame");
            }

            private static void Prefix()
            {
                OnlineModeArmed = true;
                ResetStartGridPlayerCount();
                RunSafely("Préparation de l'hôte réseau", () =>
                {
                    ApplyMultiplayerModeLimits();
                    EnsureInGameRenderTextures(GameManager.instance);
                });
            }
        }

        /// <summary>
        /// Prefix on the local host and join methods. It disarms online mode, clears session state
        /// and restores each mode's native maxPlayerCount, so local games keep their original cap.
        /// Only methods that exist are patched.
        /// </summary>
        [HarmonyPatch]
        private static class PreserveLocalFourPlayerModePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type type = FindLoadedType("Menus.MainMenu");
                if (type == null) yield break;
                MethodBase host = AccessTools.Method(type, "HostLocalGame");
                MethodBase join = AccessTools.Method(type, "JoinLocalGame");
                if (host != null) yield return host;
                if (join != null) yield return join;
            }

            private static void Prefix()
            {
                OnlineModeArmed = false;
                ResetStartGridPlayerCount();
                RunSafely(
                    "Restauration du mode local à 4 joueurs",
                    RestoreMultiplayerModeLimits);
            }
        }

        /// <summary>
        /// Prefix on MainMenu.JoinNetworkGame that arms online mode, clears session state and
        /// prepares render textures before joining.
        /// </summary>
        [HarmonyPatch]
        private static class PrepareNetworkClientPatch
        {
            private static MethodBase TargetMethod()
            {
                Type type = FindLoadedType("Menus.MainMenu");
                return type == null
                    ? null
                    : AccessTools.Method(type, "JoinNetworkGame");
            }

            private static void Prefix()
            {
                OnlineModeArmed = true;
                ResetStartGridPlayerCount();
                RunSafely(
                    "Préparation du client réseau",
                    () => EnsureInGameRenderTextures(
                        GameManager.instance));
            }
        }

        /// <summary>
        /// Prefix on the SpawnCount getter that widens the grid before native code reads the count,
        /// so the count it reads already reflects eight spawns.
        /// </summary>
        [HarmonyPatch]
        private static class SpawnCountSafetyPatch
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.PropertyGetter(
                    typeof(RandomPositionPlayerSpawner), "SpawnCount");
            }

            private static void Prefix(RandomPositionPlayerSpawner __instance)
            {
                RunSafely(
                    "Extension de la grille de départ",
                    () => EnsureEightSpawns(__instance));
            }
        }
    }
}
