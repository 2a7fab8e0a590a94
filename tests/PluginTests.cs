/*
 * xUnit tests that load Plugin into a small world and check what each of its seven settings does
 * to the chosen environment, the forced environment, the mist, the dungeon particles and the fog
 * densities, and that unloading gives all of it back. Each test gets a fresh instance: the
 * constructor builds the world, Load adds the plug-in to a loader object, Frame plays one game
 * frame, and Dispose destroys the loader and the world. Test parallelization is turned off for the
 * assembly because the tests share static state: Player.m_localPlayer, the static setting entries
 * on Plugin and Harmony's record of patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriFen.Tests
{
    /// <summary>
    /// A small world through the stand-ins: environments, a local player outdoors, the mist, indoor
    /// particle systems and a boss far away. The plug-in is loaded as its loader does, and each
    /// test's Dispose unloads it and takes the world out of the scene.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Every object a test creates, apart from the loader. Frame sends Update to each of them,
        /// and Dispose destroys them all.
        /// </summary>
        private readonly List<GameObject> _world = new List<GameObject>();
        private readonly BiomeSector _outside = new BiomeSector { Biome = "Swamp", Environment = "Rain" };
        private readonly BiomeSector _inside = new BiomeSector { Biome = "Swamp", Environment = "Crypt" };
        private readonly EnvMan _envMan = new EnvMan();
        /// <summary>
        /// Tests set the event environment and ask GetEnvOverride through this reference.
        /// </summary>
        private readonly RandEventSystem _randomEvent = new RandEventSystem();
        private readonly Player _player;
        private readonly ParticleMist _mist;
        private readonly ParticleSystem _haze;
        private readonly ParticleSystem _fog;
        private readonly ParticleSystem _torch;
        private readonly Character _boss;
        /// <summary>
        /// Held apart from _world so that Unload can destroy the plug-in alone while the world
        /// stays.
        /// </summary>
        private GameObject _loader;
        private long _sec;

        public PluginTests()
        {
            foreach (string name in new[] { "Clear", "Rain", "Crypt", "Bonemass" })
            {
                // Every environment gets the same fog of 0.1/0.2/0.3/0.4. One test can then check
                // that a dungeon environment is zeroed and an outdoor one is not, and compare both
                // against these exact numbers.
                _envMan.m_environments.Add(new EnvSetup { m_name = name, m_fogDensityMorning = 0.1f, m_fogDensityDay = 0.2f, m_fogDensityEvening = 0.3f, m_fogDensityNight = 0.4f });
            }
            new PersistentEventSystem();
            _player = NewObject("Player").AddComponent<Player>();
            // Set before any test loads the plug-in; NoLocalPlayer_CountsAsIndoors clears it again
            // before calling Load.
            Player.m_localPlayer = _player;
            _mist = NewObject("ParticleMist").AddComponent<ParticleMist>();
            _mist.m_ps = Particles(_mist.gameObject);
            _haze = Particles(NewObject("Crypt_Haze"));
            _fog = Particles(NewObject("Cave_Fog"));
            _torch = Particles(NewObject("Torch"));
            _boss = NewObject("Bonemass").AddComponent<Character>();
            _boss.m_boss = true;
            // At 1000 units on x the boss counts as far away. The indoor boss test moves it to 10
            // to bring it near.
            _boss.transform.position = new Vector3(1000f, 0f, 0f);
        }

        public void Dispose()
        {
            // _loader is null after Unload, so only a plug-in that is still loaded is destroyed a
            // second time.
            if (_loader != null) UnityEngine.Object.Destroy(_loader);
            foreach (GameObject gameObject in _world) UnityEngine.Object.Destroy(gameObject);
        }

        private GameObject NewObject(string name)
        {
            GameObject gameObject = new GameObject(name);
            _world.Add(gameObject);
            return gameObject;
        }

        private static ParticleSystem Particles(GameObject gameObject)
        {
            ParticleSystem particles = gameObject.AddComponent<ParticleSystem>();
            particles.Play(true);
            particles.Emit(100);
            return particles;
        }

        private Plugin Load()
        {
            _loader = new GameObject("BepInEx_Manager");
            // Adding the component is what loads the plug-in. The first test checks that this
            // binds the settings and patches the game.
            return _loader.AddComponent<Plugin>();
        }

        private void Unload()
        {
            UnityEngine.Object.Destroy(_loader);
            // Cleared so that Frame no longer sends Update to the loader and Dispose does not
            // destroy it twice.
            _loader = null;
        }

        /// <summary>One frame of the game: every component's Update, then the environment's.</summary>
        private void Frame()
        {
            // Order: the world's objects, then the plug-in, then the environment, for whichever
            // sector matches m_inInterior.
            foreach (GameObject gameObject in _world) gameObject.SendMessage("Update");
            _loader?.SendMessage("Update");
            _envMan.UpdateEnvironment(++_sec, _player.m_inInterior ? _inside : _outside);
        }

        private string Current
        {
            // Throws NullReferenceException if no environment has been chosen yet, so tests run a
            // frame first or rely on a setting change to pick one.
            get { return _envMan.m_currentEnv.m_name; }
        }

        private EnvSetup Env(string name)
        {
            // Single throws if there is no environment of that name, or more than one.
            return _envMan.m_environments.Single(e => e.m_name == name);
        }

        private static string Tag(ConfigEntryBase entry, string field)
        {
            object tags = entry.Description.Tags[0];
            // The tag's named field is read by reflection and cast to string; a field that is
            // missing throws NullReferenceException.
            return (string)tags.GetType().GetField(field).GetValue(tags);
        }

        private static void AssertShown(ParticleSystem particles, bool shown)
        {
            // Shown means both active and playing; hidden means neither.
            Assert.Equal(shown, particles.gameObject.activeSelf);
            Assert.Equal(shown, particles.isPlaying);
        }

        [Theory]
        [InlineData("German", "Wetter", "Klares Wetter in allen Biomen", "Erzwingt Clear im Freien. Während Ereignissen hat die Ereigniseinstellung Vorrang.")]
        [InlineData("Klingon", "Weather", "Force clear weather in all biomes", "Forces Clear outdoors. During events, biome forcing is suspended so event settings take priority.")]
        public void Load_BindsSevenSettingsOff_ShownInTheGamesLanguage_AndPatchesTheGame(string language, string category, string name, string description)
        {
            PlayerPrefs.SetString("language", language);
            Plugin plugin = Load();

            ConfigEntry<bool>[] entries = plugin.Config.Cast<ConfigEntry<bool>>().ToArray();
            Assert.Equal(7, entries.Length);
            Assert.All(entries, entry => Assert.False(entry.Value));
            // The section and key stay the same in every language; only the tags and the
            // description follow the game's language.
            Assert.Equal(new ConfigDefinition("天候", "全バイオームを晴天に固定"), entries[0].Definition);
            Assert.Equal(category, Tag(entries[0], "Category"));
            Assert.Equal(name, Tag(entries[0], "DispName"));
            Assert.Equal(description, entries[0].Description.Description);
            // Counts the game methods whose Harmony patches list the plug-in's GUID among their
            // owners; five are expected.
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)));
        }

        [Fact]
        public void ForceClearWeather_ForcesClearOutdoors_AndReleasesIt()
        {
            Load();
            // One frame first, so the outdoor sector gives Rain before the setting is switched on.
            Frame();
            Assert.Equal("Rain", Current);

            Plugin.ForceClearWeather.Value = true;
            // No frame runs between the change and this check, so the switch to Clear must happen
            // as soon as the value changes.
            Assert.Equal("Clear", Current);
            Assert.Equal("Clear", _envMan.m_forceEnv);

            Plugin.ForceClearWeather.Value = false;
            Assert.Equal("Rain", Current);
            // Switching off has to release the force as well, leaving an empty m_forceEnv and the
            // biome's Rain.
            Assert.Equal("", _envMan.m_forceEnv);
        }

        [Fact]
        public void RemoveMistlandsMist_HidesTheMistAndClearsIt_ThenGivesBackItsState()
        {
            Load();
            Plugin.RemoveMistlandsMist.Value = true;
            Assert.False(_mist.gameObject.activeSelf);
            Assert.Equal(0, _mist.m_ps.particleCount);

            Plugin.RemoveMistlandsMist.Value = false;
            Assert.True(_mist.gameObject.activeSelf);

            // A mist that was already hidden stays hidden.
            _mist.gameObject.SetActive(false);
            Plugin.RemoveMistlandsMist.Value = true;
            Plugin.RemoveMistlandsMist.Value = false;
            Assert.False(_mist.gameObject.activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RemoveDungeonHazeOrFog_TurnsOffMatchingParticlesIndoors_AndGivesThemBack(bool haze)
        {
            Load();
            ConfigEntry<bool> setting = haze ? Plugin.RemoveDungeonHaze : Plugin.RemoveDungeonFog;
            ParticleSystem target = haze ? _haze : _fog;
            ParticleSystem other = haze ? _fog : _haze;
            _player.m_inInterior = true;
            // A frame indoors comes before the setting is switched on, so the test covers
            // switching on while already inside.
            Frame();

            setting.Value = true;
            AssertShown(target, false);
            // The matching system is cleared as well as stopped, and both the other dungeon system
            // and the unrelated Torch stay as they were.
            Assert.Equal(0, target.particleCount);
            AssertShown(other, true);
            AssertShown(_torch, true);

            _player.m_inInterior = false;
            // Going outside gives the particles back on the next frame, and coming back in hides
            // them again.
            Frame();
            AssertShown(target, true);

            _player.m_inInterior = true;
            Frame();
            AssertShown(target, false);
            setting.Value = false;
            AssertShown(target, true);
        }

        [Fact]
        public void DungeonParticles_OnlyThoseNoLongerMatched_AreGivenBack_AsTheyWere()
        {
            Load();
            _player.m_inInterior = true;
            // Haze is stopped beforehand, so giving it back must restore the stopped state rather
            // than start it playing.
            _haze.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Plugin.RemoveDungeonHaze.Value = true;
            Plugin.RemoveDungeonFog.Value = true;
            Assert.False(_haze.gameObject.activeSelf);
            Assert.False(_fog.gameObject.activeSelf);

            // Only haze is switched off; fog still matches a setting that is on and must stay
            // hidden.
            Plugin.RemoveDungeonHaze.Value = false;
            Assert.True(_haze.gameObject.activeSelf);
            Assert.False(_haze.isPlaying);
            Assert.False(_fog.gameObject.activeSelf);
        }

        [Fact]
        public void ReduceDungeonEnvironmentFog_ZeroesDungeonFogOnly_AndGivesBackTheOriginals()
        {
            Load();
            Plugin.ReduceDungeonEnvironmentFog.Value = true;
            EnvSetup crypt = Env("Crypt");
            // All four Crypt densities drop to 0, while the outdoor Rain keeps its 0.1.
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { crypt.m_fogDensityMorning, crypt.m_fogDensityDay, crypt.m_fogDensityEvening, crypt.m_fogDensityNight });
            Assert.Equal(0.1f, Env("Rain").m_fogDensityMorning);

            Plugin.ReduceDungeonEnvironmentFog.Value = false;
            // The originals come back exactly: 0.1/0.2/0.3/0.4.
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f }, new[] { crypt.m_fogDensityMorning, crypt.m_fogDensityDay, crypt.m_fogDensityEvening, crypt.m_fogDensityNight });
        }

        [Fact]
        public void ForceClearDungeonEnvironment_GivesClearIndoors_AndTheDungeonsWhenOff()
        {
            Load();
            _player.m_inInterior = true;
            Frame();
            Assert.Equal("Crypt", Current);

            Plugin.ForceClearDungeonEnvironment.Value = true;
            Assert.Equal("Clear", Current);

            Plugin.ForceClearDungeonEnvironment.Value = false;
            Assert.Equal("Crypt", Current);
        }

        [Fact]
        public void ForceClearEventEnvironment_DecidesForAnIndoorBoss_AndDuringEvents()
        {
            Load();
            _player.m_inInterior = true;
            // The boss is moved from 1000 to 10 units away. Indoors, a near living boss is
            // expected to count as an event.
            _boss.transform.position = new Vector3(10f, 0f, 0f);
            Frame();
            Assert.Equal("Crypt", Current);
            Plugin.ForceClearEventEnvironment.Value = true;
            Assert.Equal("Clear", Current);
            Plugin.ForceClearEventEnvironment.Value = false;
            Assert.Equal("Crypt", Current);

            // Second part: outdoors, with biome forcing on, a Bonemass event is expected to win
            // over Clear until the event setting is switched on too.
            _player.m_inInterior = false;
            Plugin.ForceClearWeather.Value = true;
            _randomEvent.m_eventEnvironment = "Bonemass";
            Frame();
            Assert.Equal("Bonemass", Current);
            Plugin.ForceClearEventEnvironment.Value = true;
            Assert.Equal("Clear", Current);
            // The event override itself reports Clear, not just the current environment.
            Assert.Equal("Clear", _randomEvent.GetEnvOverride());
        }

        [Fact]
        public void Unload_RemovesThePatches_AndGivesBackAllItChanged()
        {
            Load();
            _player.m_inInterior = true;
            Frame();
            Plugin.RemoveDungeonHaze.Value = true;
            Plugin.ReduceDungeonEnvironmentFog.Value = true;
            Plugin.RemoveMistlandsMist.Value = true;
            // The player steps outside and the game quits before the next frame.
            _player.m_inInterior = false;
            // Switched on outdoors without a following frame, so Unload has to release a force it
            // set only a moment before.
            Plugin.ForceClearWeather.Value = true;
            Assert.Equal("Clear", _envMan.m_forceEnv);

            Unload();
            Assert.Equal("", _envMan.m_forceEnv);
            Assert.True(_mist.gameObject.activeSelf);
            AssertShown(_haze, true);
            Assert.Equal(0.1f, Env("Crypt").m_fogDensityMorning);

            // After unloading, the game must behave as if the plug-in had never been loaded: Rain
            // outdoors, a force of its own honoured, and no event override.
            Frame();
            Assert.Equal("Rain", Current);
            _envMan.SetForceEnvironment("Crypt");
            _envMan.ForceInstantEnvironmentSwitch();
            Assert.Equal("Crypt", Current);
            Assert.Equal("", _randomEvent.GetEnvOverride());
        }

        [Fact]
        public void NoLocalPlayer_CountsAsIndoors_SoNoClearIsForced()
        {
            // Cleared before loading, so the plug-in sees no local player from the start.
            Player.m_localPlayer = null;
            Load();
            Plugin.ForceClearWeather.Value = true;
            Frame();
            Assert.Equal("", _envMan.m_forceEnv);
            Assert.Equal("Rain", Current);
        }

        [Fact]
        public void EventOverride_LeavesNoEventAlone_AndBiomeForcingResumesWhenTheEventEnds()
        {
            Load();
            Plugin.ForceClearEventEnvironment.Value = true;
            Frame();
            // Without an event the override stays empty even with the event setting on, and the
            // biome's Rain stays.
            Assert.Equal("", _randomEvent.GetEnvOverride());
            Assert.Equal("Rain", Current);

            Plugin.ForceClearWeather.Value = true;
            Plugin.ForceClearEventEnvironment.Value = false;
            _randomEvent.m_eventEnvironment = "Bonemass";
            Frame();
            Assert.Equal("Bonemass", Current);
            // During the event biome forcing is suspended, so the Clear force is released.
            Assert.Equal("", _envMan.m_forceEnv);

            // The game asks the event system between frames; the event's end brings Clear back at once.
            _randomEvent.m_eventEnvironment = "";
            _randomEvent.GetEnvOverride();
            Assert.Equal("Clear", _envMan.m_forceEnv);
            Assert.Equal("Clear", Current);
        }

        [Fact]
        public void Indoors_OnlyTheClearItForcedIsReleased()
        {
            Load();
            // Switched on outdoors first, then the player goes indoors, where the Clear it forced
            // must be released.
            Plugin.ForceClearWeather.Value = true;
            _player.m_inInterior = true;
            Frame();
            Assert.Equal("", _envMan.m_forceEnv);
            Assert.Equal("Crypt", Current);

            // A force that the game sets for an interior is left alone.
            _envMan.SetForceEnvironment("Bonemass");
            Plugin.ForceClearWeather.Value = false;
            // Off then on again, so the plug-in reacts to the setting while indoors and a force
            // the game set itself.
            Plugin.ForceClearWeather.Value = true;
            Assert.Equal("Bonemass", _envMan.m_forceEnv);
        }

        [Fact]
        public void IndoorBoss_OnlyALivingBossNearby_CountsAsAnEvent()
        {
            // A second boss with no health, created before loading. The living boss stays at 1000
            // units, so no boss here may count as an event.
            Character deadBoss = NewObject("Dead boss").AddComponent<Character>();
            deadBoss.m_boss = true;
            deadBoss.m_health = 0f;
            Load();
            Plugin.ForceClearEventEnvironment.Value = true;
            _player.m_inInterior = true;
            Frame();
            Assert.Equal("Crypt", Current);
        }
    }
}
