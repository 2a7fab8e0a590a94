/*
 * Pins the game's environment to its "Clear" setup outdoors, inside dungeons and during events,
 * and can also remove Mistlands mist and dungeon fog density; each part has its own config toggle,
 * and all of them default to off. Harmony postfixes on EnvMan.UpdateEnvironment, Player.Update and
 * the event systems' override getters all feed ForceEnvironmentController. That controller works
 * out one forced-environment name from interior state, active events and settings, and passes it
 * to EnvMan only when the name changes. Separately, a SetEnv prefix swaps whatever setup the game
 * picks for the Clear setup, and its postfix reapplies the mist and fog changes after every
 * switch. Static state in each helper (the last request, event flags, interior and boss state, and
 * captured mist and fog originals) lets setting changes and OnDestroy undo what was changed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AlriFen
{
    /// <summary>
    /// Entry point: binds the seven toggles, wires each toggle's change to the controller that owns
    /// that feature, installs every Harmony patch in the assembly, and undoes all forced state when
    /// destroyed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// created under this id.
        /// </summary>
        public const string PluginGuid = "com.brinolix.weathercontrol";
        public const string PluginName = "Brinolix's Weather Control";
        public const string PluginVersion = "0.0.1";

        internal static Plugin Instance;
        /// <summary>
        /// Helper classes null-check LogSource before they log.
        /// </summary>
        internal static ManualLogSource LogSource;

        /// <summary>
        /// These entries are null until Awake binds them. Some readers null-check them; others,
        /// such as the SetEnv prefix, read .Value directly inside a try block.
        /// </summary>
        internal static ConfigEntry<bool> ForceClearWeather;
        internal static ConfigEntry<bool> RemoveMistlandsMist;
        internal static ConfigEntry<bool> RemoveDungeonHaze;
        internal static ConfigEntry<bool> RemoveDungeonFog;
        internal static ConfigEntry<bool> ReduceDungeonEnvironmentFog;
        internal static ConfigEntry<bool> ForceClearDungeonEnvironment;
        internal static ConfigEntry<bool> ForceClearEventEnvironment;

        private Harmony _harmony;

        /// <summary>
        /// Order matters here: the entries must be bound before handlers are attached and before
        /// PatchAll, because patched methods read these entries as soon as the game calls them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            LogSource = Logger;

            // Each BindLocalized call passes 15 strings, as five language groups of category,
            // display name and description, in the order Japanese, English, German, French,
            // Korean.
            ForceClearWeather = BindLocalized(
                "天候", "全バイオームを晴天に固定",
                "有効にすると、屋外の全バイオームの天候を晴天（Clear）に固定します。ボス戦・襲撃の晴天設定も有効な間は、イベント中だけバイオーム側の強制を一時解除し、イベント環境と元のバイオーム環境を分けて適用します。",
                "Weather", "Force clear weather in all biomes", "Forces Clear outdoors. During events, biome forcing is suspended so event settings take priority.",
                "Wetter", "Klares Wetter in allen Biomen", "Erzwingt Clear im Freien. Während Ereignissen hat die Ereigniseinstellung Vorrang.",
                "Météo", "Imposer un temps clair dans tous les biomes", "Impose le temps clair en extérieur. Pendant les événements, le réglage des événements est prioritaire.",
                "날씨", "모든 생물군계 맑은 날씨 고정", "야외에서 맑은 날씨를 강제합니다. 이벤트 중에는 이벤트 설정이 우선합니다.");
            RemoveMistlandsMist = BindLocalized(
                "霧の地", "霧の地の霧を除去",
                "有効にすると霧の地専用の霧を除去します。全域晴天設定とは独立して動作します。",
                "Mistlands", "Remove Mistlands mist", "Removes Mistlands mist independently of clear weather.",
                "Nebelgebiete", "Nebel entfernen", "Entfernt den Nebel unabhängig vom klaren Wetter.",
                "Terres brumeuses", "Supprimer la brume des Terres brumeuses", "Supprime la brume indépendamment du réglage de temps clair.",
                "안개 지대", "안개 지대 안개 제거", "맑은 날씨 설정과 별도로 안개를 제거합니다.");
            RemoveDungeonHaze = BindLocalized(
                "ダンジョン", "ダンジョン内のもやを除去",
                "ダンジョン内の名前にHazeまたはSmokeを含むParticleSystemを無効化します。",
                "Dungeons", "Remove dungeon haze", "Disables dungeon particles named Haze or Smoke.",
                "Verliese", "Dunst entfernen", "Deaktiviert Partikel mit Haze oder Smoke im Namen.",
                "Donjons", "Supprimer la brume légère des donjons", "Désactive les particules dont le nom contient Haze ou Smoke.",
                "던전", "던전 연무 제거", "Haze 또는 Smoke 이름의 파티클을 비활성화합니다.");
            RemoveDungeonFog = BindLocalized(
                "ダンジョン", "ダンジョン内の霧を除去",
                "ダンジョン内の名前にFogまたはMistを含むParticleSystemを無効化します。",
                "Dungeons", "Remove dungeon mist", "Disables dungeon particles named Fog or Mist.",
                "Verliese", "Nebel entfernen", "Deaktiviert Partikel mit Fog oder Mist im Namen.",
                "Donjons", "Supprimer le brouillard des donjons", "Désactive les particules dont le nom contient Fog ou Mist.",
                "던전", "던전 안개 제거", "Fog 또는 Mist 이름의 파티클을 비활성화합니다.");
            ReduceDungeonEnvironmentFog = BindLocalized(
                "ダンジョン", "ダンジョン環境の視界Fogを除去",
                "有効時は全EnvSetupの時間帯別Fog密度を一括で0にします。環境名やパーティクルは変更しません。OFFにすると保存した元の密度へ戻します。",
                "Dungeons", "Remove environment fog density", "Sets time-of-day fog densities of all EnvSetups to zero. Restores original values when disabled.",
                "Verliese", "Umgebungsnebeldichte entfernen", "Setzt alle zeitabhängigen Nebeldichten auf null. Stellt beim Ausschalten die Originalwerte wieder her.",
                "Donjons", "Supprimer la densité du brouillard ambiant", "Met à zéro les densités de brouillard de tous les EnvSetup selon le moment de la journée. Restaure les valeurs initiales à la désactivation.",
                "던전", "환경 안개 밀도 제거", "모든 EnvSetup의 시간대별 안개 밀도를 0으로 설정하고 해제 시 복원합니다.");
            ForceClearDungeonEnvironment = BindLocalized(
                "ダンジョン", "ダンジョン内も晴天環境を強制",
                "有効時はダンジョン内でClear環境を固定します。Clearと元のダンジョン環境が交互に適用される競合をSetEnv側でも抑止します。",
                "Dungeons", "Force clear dungeon environment", "Forces Clear inside dungeons and suppresses competing environment changes.",
                "Verliese", "Klares Verlieswetter erzwingen", "Erzwingt Clear in Verliesen und unterbindet konkurrierende Umgebungswechsel.",
                "Donjons", "Imposer un environnement clair dans les donjons", "Impose un environnement Clear dans les donjons et empêche les changements concurrents.",
                "던전", "던전 맑은 환경 강제", "던전에서 맑은 환경을 강제하고 환경 전환 충돌을 억제합니다.");
            ForceClearEventEnvironment = BindLocalized(
                "イベント", "ボス戦・襲撃時も晴天環境を強制",
                "イベント環境がある間は、全バイオーム晴天固定をこの設定のON/OFFに関係なく一時停止します。ONならイベント専用環境をClearに置き換え、OFFならEikthyr・Bonemass等の元のイベント環境を維持します。ボス名・襲撃名ごとの登録は不要です。イベント自体やスポーンには干渉しません。ダンジョン内でもボス戦・襲撃設定を優先します。",
                "Events", "Force clear weather during bosses and raids", "During events, biome forcing is suspended. On: Clear. Off: original event environment. Event settings also take priority inside dungeons. Does not change spawning or events.",
                "Ereignisse", "Klares Wetter bei Bossen und Überfällen", "Pausiert Biomwetter während Ereignissen. An: Clear. Aus: Originalumgebung. Ereignisse haben auch in Verliesen Vorrang. Gegner und Ereignisse bleiben unverändert.",
                "Événements", "Imposer un temps clair pendant les combats de boss et les raids", "Suspend la météo forcée des biomes pendant les événements. Activé : Clear. Désactivé : environnement original. Les événements sont prioritaires même dans les donjons. Ne modifie ni les événements ni les apparitions.",
                "이벤트", "보스전 및 습격 맑은 날씨 강제", "이벤트 중 생물군계 날씨 강제를 중단합니다. 켜면 맑음, 끄면 원래 이벤트 환경을 유지합니다. 던전에서도 이벤트 설정이 우선하며 이벤트와 생성은 변경하지 않습니다.");

            ForceClearWeather.SettingChanged += OnClearWeatherSettingChanged;
            RemoveMistlandsMist.SettingChanged += OnMistSettingChanged;
            RemoveDungeonHaze.SettingChanged += OnDungeonEffectsSettingChanged;
            RemoveDungeonFog.SettingChanged += OnDungeonEffectsSettingChanged;
            ReduceDungeonEnvironmentFog.SettingChanged += OnDungeonEnvironmentFogChanged;
            // The dungeon toggle shares the outdoor handler, because both only change what
            // ForceEnvironmentController and the SetEnv prefix decide, and a forced reapply covers
            // both.
            ForceClearDungeonEnvironment.SettingChanged += OnClearWeatherSettingChanged;
            ForceClearEventEnvironment.SettingChanged += OnEventEnvironmentSettingChanged;

            _harmony = new Harmony(PluginGuid);
            // Patches whose Prepare returns false are skipped, so a missing game type or method
            // turns that one feature off instead of stopping the load.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Both components live on the plugin's GameObject; DungeonEnvironmentFogController has
            // no per-frame code here and only offers static entry points.
            gameObject.AddComponent<DungeonAtmosphereController>();
            gameObject.AddComponent<DungeonEnvironmentFogController>();

            Logger.LogInfo("Brinolix's Weather Control 0.1.20 loaded. Weather and atmosphere options default to OFF.");
        }

        /// <summary>
        /// Picks the description language from the game's stored language preference, but always
        /// uses the Japanese category and key (translations[0] and [1]) as the config section and
        /// key. Config file keys therefore stay the same whichever language is active. Every toggle
        /// is bound with a default of false.
        /// </summary>
        private ConfigEntry<bool> BindLocalized(params string[] translations)
        {
            string language = "";
            // If PlayerPrefs throws, language stays "" and falls through to the English default
            // below.
            try { language = PlayerPrefs.GetString("language", "English"); } catch {}
            int index;
            // The index points at a group's category string, so the display name is at index+1 and
            // the description at index+2. For example, "Deutsch" lowercases to "deutsch", giving
            // index 6: category [6], name [7], description [8]. Any unrecognised language gives
            // index 3, which is English.
            switch (language.ToLowerInvariant())
            {
                case "japanese":
                case "日本語":
                    index = 0;
                    break;
                case "german":
                case "deutsch":
                    index = 6;
                    break;
                case "french":
                case "français":
                    index = 9;
                    break;
                case "korean":
                case "한국어":
                    index = 12;
                    break;
                default:
                    index = 3;
                    break;
            }

            // The language-specific category and display name travel only as the tag object inside
            // ConfigDescription; they do not affect where the value is stored.
            return Config.Bind(
                translations[0],
                translations[1],
                false,
                new ConfigDescription(
                    translations[index + 2],
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Category = translations[index],
                        DispName = translations[index + 1]
                    }));
        }

        private void OnClearWeatherSettingChanged(object sender, System.EventArgs e)
        {
            ApplyClearWeather();
        }

        private void OnMistSettingChanged(object sender, System.EventArgs e)
        {
            MistlandsMistController.ApplyCurrentSetting();
        }

        private void OnDungeonEffectsSettingChanged(object sender, System.EventArgs e)
        {
            DungeonAtmosphereController.ApplyNow();
        }

        private void OnDungeonEnvironmentFogChanged(object sender, System.EventArgs e)
        {
            DungeonEnvironmentFogController.ApplyNow();
        }

        /// <summary>
        /// Besides recomputing the forced request, this forces an instant switch even when the
        /// cached request does not change. Toggling this setting also changes what the
        /// event-override postfixes return and what the SetEnv prefix picks, and that needs a fresh
        /// SetEnv call to show.
        /// </summary>
        private void OnEventEnvironmentSettingChanged(object sender, System.EventArgs e)
        {
            ForceEnvironmentController.ApplyCurrentSetting();
            try
            {
                EnvMan envMan = EnvMan.instance;
                if (envMan != null)
                {
                    envMan.ForceInstantEnvironmentSwitch();
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Event environment refresh failed: " + ex.Message);
            }
        }

        internal void ApplyClearWeather()
        {
            // Drops the request cache first, so SetForceEnvironment is called again even if the
            // computed name matches the last one.
            ForceEnvironmentController.ForceReapply();
        }

        /// <summary>
        /// Undoes everything in reverse dependency order: patches are removed first so no postfix
        /// re-forces anything, then the forced environment is cleared with "", and then each static
        /// cache and captured original is reset or restored. A single exception stops the remaining
        /// steps and is logged as a warning.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_harmony != null)
                {
                    _harmony.UnpatchSelf();
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.SetForceEnvironment("");
                }
                ForceEnvironmentController.ResetCache();
                EventEnvironmentOverride.Reset();
                PlayerEnvironmentTransitionTracker.Reset();
                MistlandsMistController.RestoreVanillaMist();
                DungeonAtmosphereController.RestoreAll();
                DungeonEnvironmentFogController.Restore();
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Cleanup warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Tag object carrying only the localized category and display name; it is never read in
        /// this document.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public string Category;
            public string DispName;
        }
    }

    /// <summary>
    /// Runs after every UpdateEnvironment. Calling ApplyCurrentSetting here is cheap because it
    /// returns early when the computed request matches the cached one.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "UpdateEnvironment", new System.Type[] { typeof(long), typeof(BiomeSector) })]
    internal static class EnvManUpdateEnvironmentPatch
    {
        private static void Postfix(long sec, BiomeSector biome)
        {
            // Called before ApplyCurrentSetting, so a biome change can first force a full reapply;
            // the plain apply that follows then hits the cache and returns.
            PlayerEnvironmentTransitionTracker.ObserveSelectedBiome(biome.Biome.ToString());
            ForceEnvironmentController.ApplyCurrentSetting();
        }
    }

    [HarmonyPatch]
    internal static class PlayerEnvironmentTransitionPatch
    {
        /// <summary>
        /// Resolves Player.Update with no parameters at patch time; if it is not found, Prepare
        /// returns false and this postfix is never installed.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "Update", System.Type.EmptyTypes);
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Runs after every Player.Update for every Player instance; Check filters down to the
        /// local player and throttles itself.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            PlayerEnvironmentTransitionTracker.Check(__instance);
        }
    }

    /// <summary>
    /// Watches two inputs that EnvMan does not report directly: whether the local player is inside,
    /// and whether a living boss is near them while inside. When either changes, it forces the
    /// environment controller to recompute. IndoorBoss makes an indoor boss fight count as an
    /// event.
    /// </summary>
    internal static class PlayerEnvironmentTransitionTracker
    {
        /// <summary>
        /// Looked up once by reflection, public or private, with no parameters. If it is not found,
        /// the boss scan is skipped and IndoorBoss stays false.
        /// </summary>
        private static readonly MethodInfo BossMethod = typeof(Character).GetMethod(
            "IsBoss",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null,
            System.Type.EmptyTypes,
            null);
        private static Player _trackedPlayer;
        private static string _lastBiome;
        private static bool _lastInside;
        private static bool _lastBoss;
        /// <summary>
        /// Based on unscaled time, so the 0.5 s throttle keeps running when the game's time scale
        /// is changed or paused.
        /// </summary>
        private static float _nextCheckTime;

        internal static bool IndoorBoss { get { return _lastBoss; } }

        /// <summary>
        /// The first call after Reset always counts as a change, because _trackedPlayer is null; a
        /// respawned local player object does too.
        /// </summary>
        internal static void Check(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Time.unscaledTime < _nextCheckTime)
            {
                return;
            }
            _nextCheckTime = Time.unscaledTime + 0.5f;

            bool inside = InteriorDetector.IsPlayerInside();
            bool insideBossFight = false;
            // Only scans while inside. Outdoors, insideBossFight stays false, which clears
            // IndoorBoss as soon as the player leaves.
            if (inside && BossMethod != null)
            {
                foreach (Character ch in Character.GetAllCharacters())
                {
                    // 10000 is 100 squared, so only characters within 100 units of the player are
                    // checked. For example, a boss 120 units away has sqrMagnitude 14400 and is
                    // skipped.
                    if (ch == null || ch.IsDead() || (ch.transform.position - player.transform.position).sqrMagnitude > 10000f)
                    {
                        continue;
                    }
                    object result = BossMethod.Invoke(ch, null);
                    // Any non-bool or false result from IsBoss is treated as not a boss; the first
                    // match ends the scan.
                    if (result is bool && (bool)result)
                    {
                        insideBossFight = true;
                        break;
                    }
                }
            }

            // All three fields are updated whether or not anything changed, so the next comparison
            // is against this sample.
            bool changed = _trackedPlayer != player || _lastInside != inside || _lastBoss != insideBossFight;
            _trackedPlayer = player;
            _lastInside = inside;
            _lastBoss = insideBossFight;
            if (changed)
            {
                ForceEnvironmentController.ForceReapply();
            }
        }

        /// <summary>
        /// Remembers only the last biome name, so repeated UpdateEnvironment calls for the same
        /// biome do nothing. A new biome forces a reapply only when the player is outdoors and the
        /// all-biome clear setting is on.
        /// </summary>
        internal static void ObserveSelectedBiome(string biomeName)
        {
            if (_lastBiome == biomeName)
            {
                return;
            }
            _lastBiome = biomeName;
            if (!InteriorDetector.IsPlayerInside() && Plugin.ForceClearWeather.Value)
            {
                ForceEnvironmentController.ForceReapply();
            }
        }

        internal static void Reset()
        {
            // Clearing _nextCheckTime lets the very next Player.Update run a full check.
            _trackedPlayer = null;
            _lastBiome = null;
            _lastInside = false;
            _lastBoss = false;
            _nextCheckTime = 0f;
        }
    }

    /// <summary>
    /// Holds the single forced-environment name last sent to EnvMan. Callers use
    /// ApplyCurrentSetting when only a changed result matters and ForceReapply when the same name
    /// must be sent again.
    /// </summary>
    internal static class ForceEnvironmentController
    {
        private static string _lastRequested;
        private static bool _hasRequest;
        /// <summary>
        /// Re-entry guard. While SetForceEnvironment or ForceInstantEnvironmentSwitch run, any
        /// nested call from a patched method (such as a SetEnv postfix chain) returns immediately
        /// instead of recursing.
        /// </summary>
        private static bool _isApplying;

        /// <summary>
        /// Works out "Clear" or "" and sends it only when it differs from the cached request. Every
        /// early return inside the try still passes through finally, which releases the re-entry
        /// guard.
        /// </summary>
        internal static void ApplyCurrentSetting()
        {
            if (_isApplying) return;
            _isApplying = true;
            try
            {
                EnvMan envMan = EnvMan.instance;
                // With no EnvMan, nothing is cached, so the next call tries again.
                if (envMan == null) return;

                string requested = "";
                bool inside = InteriorDetector.IsPlayerInside();
                // An indoor boss fight counts as an event, even though the indoor case never
                // requests "Clear" here; the SetEnv prefix handles that case.
                bool eventActive = EventEnvironmentOverride.IsActive || (inside && PlayerEnvironmentTransitionTracker.IndoorBoss);
                bool outdoorClear = Plugin.ForceClearWeather != null && Plugin.ForceClearWeather.Value && !inside && !eventActive;
                // For example, outdoors with the clear-weather toggle on and no event gives
                // "Clear". Outdoors during an event with the event toggle off gives "", so the
                // event's own environment applies. Indoors always gives "".
                if (!inside && (outdoorClear || (eventActive && Plugin.ForceClearEventEnvironment.Value)))
                {
                    requested = "Clear";
                }

                // _hasRequest separates "nothing sent yet" from "sent an empty request", because
                // _lastRequested can legitimately be "".
                if (_hasRequest && string.Equals(_lastRequested, requested, System.StringComparison.Ordinal))
                {
                    return;
                }

                string previousRequest = _lastRequested;
                // Indoors, the forced environment is only cleared when this controller had
                // previously forced "Clear"; otherwise the game's existing forced value is left
                // alone.
                if (!inside || string.Equals(previousRequest, "Clear", System.StringComparison.Ordinal))
                {
                    envMan.SetForceEnvironment(requested);
                }
                _lastRequested = requested;
                _hasRequest = true;

                // An instant switch is needed whenever Clear is being applied or removed, and on
                // every indoor change, so the new state shows at once instead of blending over
                // time.
                if (inside || requested == "Clear" || string.Equals(previousRequest, "Clear", System.StringComparison.Ordinal))
                {
                    envMan.ForceInstantEnvironmentSwitch();
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Force-environment update failed: " + ex.Message);
                }
                // Drops the cache on failure, so the next call sends the request again instead of
                // trusting a half-applied one.
                _hasRequest = false;
            }
            finally
            {
                _isApplying = false;
            }
        }

        internal static void ForceReapply()
        {
            // Returns without touching the cache while an apply is running, so a nested reapply
            // cannot clear the cache mid-apply.
            if (_isApplying) return;
            _hasRequest = false;
            ApplyCurrentSetting();
        }

        internal static void ResetCache()
        {
            _hasRequest = false;
            _lastRequested = null;
            _isApplying = false;
        }
    }

    /// <summary>
    /// Asks the local player's InInterior method by reflection. Every unknown answer counts as
    /// inside: no player, method not found, a non-bool result, or an exception. Indoors,
    /// ApplyCurrentSetting never requests "Clear".
    /// </summary>
    internal static class InteriorDetector
    {
        private static MethodInfo _inInteriorMethod;
        private static System.Type _cachedPlayerType;

        internal static bool IsPlayerInside()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return true;

                System.Type type = player.GetType();
                // Looks the method up again only when the runtime player type changes or the last
                // lookup failed, so repeated calls reuse the cached MethodInfo.
                if (_cachedPlayerType != type || _inInteriorMethod == null)
                {
                    _cachedPlayerType = type;
                    _inInteriorMethod = AccessTools.Method(type, "InInterior", System.Type.EmptyTypes);
                }

                if (_inInteriorMethod == null) return true;
                object result = _inInteriorMethod.Invoke(player, null);
                return result is bool ? (bool)result : true;
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Interior detection failed; weather override skipped safely: " + ex.Message);
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Detects Mistlands by reflection instead of a typed biome field. It looks at any field or
    /// property whose name contains "biome" (in any case) and checks whether the value's ToString
    /// contains "Mistlands", ignoring case. Any exception is swallowed and reported as false.
    /// </summary>
    internal static class WeatherBiomeHelper
    {
        internal static bool IsMistlands(BiomeSector sector)
        {
            if (sector == null) return false;
            try
            {
                foreach (FieldInfo field in sector.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!field.Name.ToLowerInvariant().Contains("biome")) continue;
                    object value = field.GetValue(sector);
                    if (value != null && value.ToString().IndexOf("Mistlands", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                // Only readable properties are queried; the field scan above runs first and can
                // already return true.
                foreach (PropertyInfo property in sector.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!property.Name.ToLowerInvariant().Contains("biome") || !property.CanRead) continue;
                    object value = property.GetValue(sector, null);
                    if (value != null && value.ToString().IndexOf("Mistlands", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries the player's GetCurrentBiome method first, then falls back to the same
        /// "biome"-named field scan on the player. The method is looked up again on every call.
        /// </summary>
        internal static bool IsMistlands()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return false;
                MethodInfo method = AccessTools.Method(player.GetType(), "GetCurrentBiome");
                if (method != null)
                {
                    object value = method.Invoke(player, null);
                    if (value != null && value.ToString().IndexOf("Mistlands", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                foreach (FieldInfo field in player.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!field.Name.ToLowerInvariant().Contains("biome")) continue;
                    object value = field.GetValue(player);
                    if (value != null && value.ToString().IndexOf("Mistlands", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Applies only if a type named RandEventSystem exposes a parameterless GetEnvOverride. When
    /// Prepare returns false, random-event environments are never tracked, so
    /// EventEnvironmentOverride.IsActive depends only on the persistent-event source.
    /// </summary>
    [HarmonyPatch]
    internal static class RandEventEnvironmentOverridePatch
    {
        private static MethodBase TargetMethod()
        {
            System.Type type = AccessTools.TypeByName("RandEventSystem");
            if (type == null)
            {
                return null;
            }
            return AccessTools.Method(type, "GetEnvOverride", System.Type.EmptyTypes);
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Receives the event environment name the game is about to use and may replace it with
        /// "Clear" in place.
        /// </summary>
        private static void Postfix(ref string __result)
        {
            EventEnvironmentOverride.Apply(ref __result, "RandEventSystem");
        }
    }

    [HarmonyPatch]
    internal static class PersistentEventEnvironmentOverridePatch
    {
        private static MethodBase TargetMethod()
        {
            System.Type type = AccessTools.TypeByName("PersistentEventSystem");
            if (type == null)
            {
                return null;
            }
            // This system's getter is named GetEnvironmentOverride, unlike RandEventSystem's
            // GetEnvOverride; the source tag passed below keeps the two flags separate.
            return AccessTools.Method(type, "GetEnvironmentOverride", System.Type.EmptyTypes);
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(ref string __result)
        {
            EventEnvironmentOverride.Apply(ref __result, "PersistentEventSystem");
        }
    }

    /// <summary>
    /// Holds one flag per event source, true when that source's most recent override getter
    /// returned a non-empty name. IsActive is true if either flag is set. The flags only update
    /// when the game calls the patched getters.
    /// </summary>
    internal static class EventEnvironmentOverride
    {
        private static bool _randomEventHasEnvironment;
        private static bool _persistentEventHasEnvironment;

        internal static bool IsActive
        {
            get { return _randomEventHasEnvironment || _persistentEventHasEnvironment; }
        }

        /// <summary>
        /// Records whether this source currently has an event environment, optionally rewrites the
        /// name to "Clear", and triggers a recompute only when the combined active state flips. Any
        /// source string other than the two known tags leaves both flags unchanged, but can still
        /// be rewritten.
        /// </summary>
        internal static void Apply(ref string environmentName, string source)
        {
            bool wasActive = IsActive;
            // The flag is taken from the game's original return value before any rewrite, so a
            // rewritten "Clear" still counts as an active event.
            bool sourceHasEnvironment = !string.IsNullOrEmpty(environmentName);
            if (string.Equals(source, "RandEventSystem", System.StringComparison.Ordinal))
            {
                _randomEventHasEnvironment = sourceHasEnvironment;
            }
            else if (string.Equals(source, "PersistentEventSystem", System.StringComparison.Ordinal))
            {
                _persistentEventHasEnvironment = sourceHasEnvironment;
            }

            // An empty or null name is never rewritten, so a quiet period stays quiet even with
            // the event toggle on.
            if (sourceHasEnvironment && Plugin.ForceClearEventEnvironment != null && Plugin.ForceClearEventEnvironment.Value)
            {
                environmentName = "Clear";
            }
            if (wasActive != IsActive)
            {
                // Uses the cached apply: outdoors, IsActive turns off outdoorClear, so flipping it
                // changes the computed request, and the cache lets that change through.
                ForceEnvironmentController.ApplyCurrentSetting();
            }
        }

        internal static void Reset()
        {
            _randomEventHasEnvironment = false;
            _persistentEventHasEnvironment = false;
        }
    }

    /// <summary>
    /// Swaps the EnvSetup the game is about to switch to for the Clear setup whenever the toggle
    /// for the current situation is on.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class EnvManSetEnvPatch
    {
        private static void Prefix(ref EnvSetup env)
        {
            try
            {
                bool inside = InteriorDetector.IsPlayerInside();
                // Picks one toggle by priority. An event, or an indoor boss fight, uses the event
                // toggle even inside a dungeon; otherwise being inside uses the dungeon toggle;
                // outdoors uses the all-biome toggle.
                bool forceClear = EventEnvironmentOverride.IsActive || (inside && PlayerEnvironmentTransitionTracker.IndoorBoss)
                    ? Plugin.ForceClearEventEnvironment.Value
                    : inside ? Plugin.ForceClearDungeonEnvironment.Value : Plugin.ForceClearWeather.Value;
                if (!forceClear || env == null)
                {
                    return;
                }

                EnvMan envMan = EnvMan.instance;
                if (envMan == null || envMan.m_environments == null)
                {
                    return;
                }

                // Takes the first entry named "Clear", ignoring case. If none exists, env stays as
                // the game chose it.
                foreach (EnvSetup setup in envMan.m_environments)
                {
                    if (setup != null && string.Equals(setup.m_name, "Clear", System.StringComparison.OrdinalIgnoreCase))
                    {
                        env = setup;
                        return;
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Clear environment redirect failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs after every SetEnv, including redirected ones, because an environment switch can
        /// bring back the mist object or reload fog values. Both calls leave things untouched when
        /// their state has not changed.
        /// </summary>
        private static void Postfix()
        {
            MistlandsMistController.ApplyCurrentSetting();
            DungeonEnvironmentFogController.ApplyNow();
        }
    }

    /// <summary>
    /// Turns the ParticleMist instance's GameObject off while the mist toggle is on and restores
    /// its earlier active state when the toggle goes off. The earlier state is captured once per
    /// instance and per enable, so repeated applies cannot record the already-disabled state as the
    /// original.
    /// </summary>
    internal static class MistlandsMistController
    {
        private static bool _capturedActiveState;
        private static bool _mistObjectWasActive;
        private static ParticleMist _capturedMist;
        /// <summary>
        /// Reset on each new capture, so the live particles are cleared at most once per enable and
        /// per mist instance.
        /// </summary>
        private static bool _particlesClearedForCurrentEnable;

        /// <summary>
        /// Reads the private m_ps ParticleSystem by reflection and clears it together with its
        /// children, removing particles that would otherwise stay visible after the object is
        /// deactivated.
        /// </summary>
        internal static void ClearParticlesOnce(ParticleMist mist)
        {
            if (mist == null || _particlesClearedForCurrentEnable) return;
            try
            {
                FieldInfo particleField = AccessTools.Field(typeof(ParticleMist), "m_ps");
                ParticleSystem particles = particleField != null ? particleField.GetValue(mist) as ParticleSystem : null;
                if (particles != null)
                {
                    particles.Clear(true);
                }
                // Set even when m_ps was not found, so a missing field is not searched again this
                // enable; an exception leaves it unset, so the next apply retries.
                _particlesClearedForCurrentEnable = true;
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Mist particle clearing failed: " + ex.Message);
                }
            }
        }

        internal static void ApplyCurrentSetting()
        {
            ParticleMist mist = ParticleMist.instance;
            if (mist == null) return;
            try
            {
                GameObject mistObject = mist.gameObject;
                if (Plugin.RemoveMistlandsMist.Value)
                {
                    // A different ParticleMist instance, for example after the old one is
                    // replaced, gets a fresh capture of its own activeSelf.
                    if (!_capturedActiveState || _capturedMist != mist)
                    {
                        _mistObjectWasActive = mistObject.activeSelf;
                        _capturedActiveState = true;
                        _capturedMist = mist;
                        _particlesClearedForCurrentEnable = false;
                    }

                    ClearParticlesOnce(mist);
                    if (mistObject.activeSelf)
                    {
                        mistObject.SetActive(false);
                    }
                }
                else if (_capturedActiveState)
                {
                    // Restores the captured instance, not the current ParticleMist.instance. If
                    // the captured object is gone, only the state is reset.
                    if (_capturedMist != null)
                    {
                        _capturedMist.gameObject.SetActive(_mistObjectWasActive);
                    }
                    _capturedActiveState = false;
                    _capturedMist = null;
                    _particlesClearedForCurrentEnable = false;
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Mist object state change failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Called from OnDestroy. It restores only if something was captured, and always clears the
        /// capture state afterwards, even when SetActive throws.
        /// </summary>
        internal static void RestoreVanillaMist()
        {
            try
            {
                if (_capturedMist != null && _capturedActiveState)
                {
                    _capturedMist.gameObject.SetActive(_mistObjectWasActive);
                }
            }
            catch {}
            _capturedActiveState = false;
            _capturedMist = null;
            _particlesClearedForCurrentEnable = false;
        }
    }
    
    /// <summary>
    /// Component added by the plugin with no Unity callbacks; its static methods are the entry
    /// points used by the settings handler, the SetEnv postfix and OnDestroy.
    /// </summary>
    internal sealed class DungeonEnvironmentFogController : MonoBehaviour
    {
        internal static void ApplyNow()
        {
            DungeonEnvSetupFogAdjuster.ApplyCurrentSetting();
        }

        internal static void Restore()
        {
            DungeonEnvSetupFogAdjuster.RestoreAll();
        }
    }

    /// <summary>
    /// Zeroes the four time-of-day fog densities of each EnvSetup whose name looks like a dungeon,
    /// and keeps the originals so turning the toggle off writes them back. Work happens only when
    /// the enabled state differs from the last one applied, or after a restore or failure.
    /// </summary>
    internal static class DungeonEnvSetupFogAdjuster
    {
        private sealed class FogValues
        {
            internal float Morning;
            internal float Day;
            internal float Evening;
            internal float Night;
        }

        /// <summary>
        /// Keyed by EnvSetup reference. An entry is added only the first time a setup is zeroed, so
        /// a second enable never stores zeros as the originals.
        /// </summary>
        private static readonly Dictionary<EnvSetup, FogValues> Originals =
            new Dictionary<EnvSetup, FogValues>();

        /// <summary>
        /// _hasApplied false means "recheck next call"; it is cleared by RestoreAll and on any
        /// exception.
        /// </summary>
        private static bool _lastApplied;
        private static bool _hasApplied;

        internal static void ApplyCurrentSetting()
        {
            try
            {
                EnvMan envMan = EnvMan.instance;
                if (envMan == null || envMan.m_environments == null)
                {
                    return;
                }

                bool enabled = Plugin.ReduceDungeonEnvironmentFog != null && Plugin.ReduceDungeonEnvironmentFog.Value;
                // Because this returns early while the state is unchanged, EnvSetups added to
                // m_environments after enabling are not zeroed until the toggle changes or the
                // state is reset.
                if (_hasApplied && _lastApplied == enabled)
                {
                    return;
                }

                if (enabled)
                {
                    foreach (EnvSetup env in envMan.m_environments)
                    {
                        if (env == null || !IsDungeonEnvironmentName(env.m_name))
                        {
                            continue;
                        }

                        if (!Originals.ContainsKey(env))
                        {
                            Originals[env] = new FogValues
                            {
                                Morning = env.m_fogDensityMorning,
                                Day = env.m_fogDensityDay,
                                Evening = env.m_fogDensityEvening,
                                Night = env.m_fogDensityNight
                            };
                        }

                        env.m_fogDensityMorning = 0f;
                        env.m_fogDensityDay = 0f;
                        env.m_fogDensityEvening = 0f;
                        env.m_fogDensityNight = 0f;
                    }
                }
                else
                {
                    RestoreAll();
                }

                _lastApplied = enabled;
                _hasApplied = true;
            }
            catch (System.Exception ex)
            {
                if (Plugin.LogSource != null)
                {
                    Plugin.LogSource.LogWarning("Dungeon EnvSetup fog adjustment failed: " + ex.Message);
                }
                _hasApplied = false;
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the setup name. For example, "Crypt" becomes "crypt"
        /// and matches, while "Clear" matches none of the fragments. Null or empty names never
        /// match.
        /// </summary>
        private static bool IsDungeonEnvironmentName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("crypt") || lower.Contains("sunken") ||
                   lower.Contains("infectedmine") || lower.Contains("mine") ||
                   lower.Contains("cave") || lower.Contains("dungeon") ||
                   lower.Contains("cairn") || lower.Contains("tomb") || lower.Contains("catacomb");
        }

        /// <summary>
        /// Writes each saved density back and then empties the map. An exception on one entry skips
        /// only that entry, and clearing _hasApplied makes the next ApplyCurrentSetting re-evaluate
        /// from scratch.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (var pair in Originals)
            {
                try
                {
                    EnvSetup env = pair.Key;
                    FogValues values = pair.Value;
                    if (env == null || values == null) continue;
                    env.m_fogDensityMorning = values.Morning;
                    env.m_fogDensityDay = values.Day;
                    env.m_fogDensityEvening = values.Evening;
                    env.m_fogDensityNight = values.Night;
                }
                catch {}
            }
            // The map is emptied even if some entries failed to restore, so those originals are
            // not kept for a later restore.
            Originals.Clear();
            _hasApplied = false;
        }
    }
}
