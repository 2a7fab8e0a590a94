// The start: loads the plug-in as the loader does and plays the game's part through the
// stand-ins in stubs/, printing the world as the plug-in leaves it after each step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlriFen;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Builds a small world, adds Plugin to a loader object, then switches each setting on and off in
/// the scene it acts on. After each change it runs one frame and prints the environment, the
/// particle systems and the fog.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Every object that Frame sends Update to. The loader is added after the plug-in so that the
    /// plug-in gets Update too, and it is removed again on unload.
    /// </summary>
    private static readonly List<GameObject> World = new List<GameObject>();
    /// <summary>
    /// The systems Print reports, in creation order: the mist first, then Crypt_Haze, Cave_Fog and
    /// Torch.
    /// </summary>
    private static readonly List<ParticleSystem> Particles = new List<ParticleSystem>();
    /// <summary>
    /// Frame passes Outside or Inside to UpdateEnvironment according to m_inInterior. Both have the
    /// same biome, so only the environment, Rain or Crypt, shows where the player is.
    /// </summary>
    private static readonly BiomeSector Outside = new BiomeSector { Biome = "Swamp", Environment = "Rain" };
    private static readonly BiomeSector Inside = new BiomeSector { Biome = "Swamp", Environment = "Crypt" };
    private static EnvMan _envMan;
    private static Player _player;
    private static ParticleMist _mist;
    private static Character _boss;
    /// <summary>
    /// Game-time seconds, raised by one before each UpdateEnvironment call, so the first frame
    /// passes 1.
    /// </summary>
    private static long _sec;

    private static void Main(string[] args)
    {
        // The game sets the language from its own setting.
        PlayerPrefs.SetString("language", args.Length > 0 ? args[0] : "English");
        // The world is built before the loader, so the player, mist, particle systems and boss
        // already exist when Plugin is added.
        BuildWorld();

        GameObject loader = new GameObject("BepInEx_Manager");
        Plugin plugin = loader.AddComponent<Plugin>();
        World.Add(loader);

        // Every entry is taken to be a ConfigEntry<bool>; any other type would throw
        // InvalidCastException here. The scenes array below assumes they come in binding order.
        ConfigEntry<bool>[] entries = plugin.Config.Cast<ConfigEntry<bool>>().ToArray();
        // The initial values printed here are the defaults the entries were bound with.
        foreach (ConfigEntry<bool> entry in entries) Console.WriteLine("Setting: " + Shown(entry) + " = " + entry.Value);

        // Where each setting shows, in the order they are bound.
        Action[] scenes = { GoOutside, GoOutside, GoInside, GoInside, GoInside, GoInside, StartEvent };
        // Indexing scenes by i means there must be no more settings than the seven scenes; an
        // eighth would throw IndexOutOfRangeException.
        for (int i = 0; i < entries.Length; i++)
        {
            Console.WriteLine();
            Console.WriteLine("=== " + Shown(entries[i]));
            // The scene is set before the first frame, so "before" already shows that setting's
            // place with the setting still off.
            scenes[i]();
            Frame();
            Print("before");
            // The stub's setter raises SettingChanged only when the value really changes. The
            // frame after it is there so the printed state also includes one Update with the new
            // value.
            entries[i].Value = true;
            Frame();
            Print("on");
            entries[i].Value = false;
            Frame();
            Print("off");
        }

        Console.WriteLine();
        // entries[6] is the setting paired with StartEvent above; it is tried again here indoors,
        // first with the boss at 1000 units and then at 10.
        Console.WriteLine("=== " + Shown(entries[6]) + ", boss indoors");
        GoInside();
        entries[6].Value = true;
        Frame();
        Print("on, boss far");
        _boss.transform.position = new Vector3(10f, 0f, 0f);
        Thread.Sleep(600); // The plug-in looks for bosses at most every half second of real time.
        Frame();
        Print("on, boss near");
        entries[6].Value = false;
        Frame();
        Print("off, boss near");

        Console.WriteLine();
        Console.WriteLine("=== Unload, with every setting on");
        GoInside();
        foreach (ConfigEntry<bool> entry in entries) entry.Value = true;
        Frame();
        Print("all on, indoors");
        // Destroying the loader unloads the plug-in. It is also removed from World so that later
        // frames no longer send Update to it.
        UnityEngine.Object.Destroy(loader);
        World.Remove(loader);
        Frame();
        Print("after unload");
    }

    /// <summary>The category and name that a configuration manager shows: those of the entry's tags.</summary>
    private static string Shown(ConfigEntry<bool> entry)
    {
        object tags = entry.Description.Tags[0];
        // Reads the public Category and DispName fields of the first tag by reflection. An entry
        // without tags would throw IndexOutOfRangeException, and a tag without these fields would
        // throw NullReferenceException.
        return "[" + tags.GetType().GetField("Category").GetValue(tags) + "] " + tags.GetType().GetField("DispName").GetValue(tags);
    }

    private static void BuildWorld()
    {
        _envMan = new EnvMan();
        _envMan.m_environments.Add(Env("Clear", 0.001f));
        _envMan.m_environments.Add(Env("Rain", 0.05f));
        _envMan.m_environments.Add(Env("Crypt", 0.1f));
        _envMan.m_environments.Add(Env("Bonemass", 0.08f));
        new RandEventSystem();
        new PersistentEventSystem();

        _player = NewObject("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;

        GameObject mistObject = NewObject("ParticleMist");
        _mist = mistObject.AddComponent<ParticleMist>();
        _mist.m_ps = NewParticles(mistObject);
        foreach (string name in new[] { "Crypt_Haze", "Cave_Fog", "Torch" }) NewParticles(NewObject(name));

        _boss = NewObject("Bonemass").AddComponent<Character>();
        _boss.m_boss = true;
        _boss.transform.position = new Vector3(1000f, 0f, 0f);
    }

    private static EnvSetup Env(string name, float fog)
    {
        // Day is half the given density and night is double, so "Rain" with 0.05 gives
        // 0.05/0.025/0.05/0.1, and the four values can be told apart in the printout.
        return new EnvSetup { m_name = name, m_fogDensityMorning = fog, m_fogDensityDay = fog / 2, m_fogDensityEvening = fog, m_fogDensityNight = fog * 2 };
    }

    private static GameObject NewObject(string name)
    {
        GameObject gameObject = new GameObject(name);
        World.Add(gameObject);
        return gameObject;
    }

    private static ParticleSystem NewParticles(GameObject gameObject)
    {
        ParticleSystem particles = gameObject.AddComponent<ParticleSystem>();
        // Played and filled with 100 particles, so the "before" lines show each system as playing
        // with 100 particles.
        particles.Play(true);
        particles.Emit(100);
        Particles.Add(particles);
        return particles;
    }

    private static void GoInside()
    {
        // Clears any event environment left by StartEvent, so moving indoors also ends the event.
        RandEventSystem.instance.m_eventEnvironment = "";
        _player.m_inInterior = true;
    }

    private static void GoOutside()
    {
        RandEventSystem.instance.m_eventEnvironment = "";
        _player.m_inInterior = false;
    }

    private static void StartEvent()
    {
        GoOutside();
        // GoOutside runs first because it clears the event environment; the event is set only
        // after that.
        RandEventSystem.instance.m_eventEnvironment = "Bonemass";
    }

    /// <summary>One frame of the game: every component's Update, then the environment's.</summary>
    private static void Frame()
    {
        // Iterates over a copy, so an Update that adds or removes objects in World cannot break
        // the loop.
        foreach (GameObject gameObject in World.ToArray()) gameObject.SendMessage("Update");
        _envMan.UpdateEnvironment(++_sec, _player.m_inInterior ? Inside : Outside);
    }

    private static void Print(string step)
    {
        // Before any environment has been chosen, m_currentEnv is null and "none" is printed.
        Console.WriteLine("  " + step + ": environment " + (_envMan.m_currentEnv?.m_name ?? "none")
            + ", forced \"" + _envMan.m_forceEnv + "\", " + (_player.m_inInterior ? "indoors" : "outdoors")
            + ", event \"" + RandEventSystem.instance.m_eventEnvironment + "\"");
        foreach (ParticleSystem particles in Particles)
        {
            Console.WriteLine("    " + particles.name + ": " + (particles.gameObject.activeSelf ? "active" : "inactive") + ", "
                + (particles.isPlaying ? "playing" : "stopped") + ", " + particles.particleCount + " particles");
        }
        Console.WriteLine("    fog densities (morning/day/evening/night): " + string.Join(", ", _envMan.m_environments.Select(e =>
            e.m_name + " " + e.m_fogDensityMorning + "/" + e.m_fogDensityDay + "/" + e.m_fogDensityEvening + "/" + e.m_fogDensityNight)));
    }
}
