// Stand-in for the game: its environment manager, environments, biome sectors, characters, the
// Mistlands mist and the two event systems, with the members that the plug-in uses. The host (the
// start or a test) builds the world and sets what the game itself would compute.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name;
    public float m_fogDensityMorning;
    public float m_fogDensityDay;
    public float m_fogDensityEvening;
    public float m_fogDensityNight;
}

/// <summary>A biome and the name of the environment it has now.</summary>
public class BiomeSector
{
    public string Biome;
    public string Environment;
}

public class EnvMan
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    /// <summary>The forced environment's name; "" when none is forced.</summary>
    public string m_forceEnv = "";
    /// <summary>The environment in use now, which SetEnv sets.</summary>
    public EnvSetup m_currentEnv;

    private long _lastSec;
    private BiomeSector _lastBiome;

    public EnvMan()
    {
        instance = this;
    }

    public void SetForceEnvironment(string name)
    {
        m_forceEnv = name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvironment(long sec, BiomeSector biome)
    {
        _lastSec = sec;
        _lastBiome = biome;
        SelectEnvironment();
    }

    /// <summary>Makes the choice of UpdateEnvironment again at once, with its last time and biome.</summary>
    public void ForceInstantEnvironmentSwitch()
    {
        if (_lastBiome != null) SelectEnvironment();
    }

    /// <summary>The forced environment first, then the event's, then the biome's.</summary>
    private void SelectEnvironment()
    {
        string randomEvent = RandEventSystem.instance != null ? RandEventSystem.instance.GetEnvOverride() : "";
        string persistentEvent = PersistentEventSystem.instance != null ? PersistentEventSystem.instance.GetEnvironmentOverride() : "";
        string eventName = !string.IsNullOrEmpty(randomEvent) ? randomEvent : persistentEvent;
        string name = !string.IsNullOrEmpty(m_forceEnv) ? m_forceEnv
            : !string.IsNullOrEmpty(eventName) ? eventName
            : _lastBiome.Environment;
        EnvSetup env = m_environments.Find(e => e.m_name == name);
        if (env != null) SetEnv(env);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env)
    {
        m_currentEnv = env;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> Characters = new List<Character>();

    public float m_health = 100f;
    public bool m_boss;

    public static List<Character> GetAllCharacters()
    {
        return Characters;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    private void Awake()
    {
        Characters.Add(this);
    }

    private void OnDestroy()
    {
        Characters.Remove(this);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public bool m_inInterior;

    public bool InInterior()
    {
        return m_inInterior;
    }

    /// <summary>The player's frame update; the game's movement and input are not stood in for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    public ParticleSystem m_ps;

    private void Awake()
    {
        instance = this;
    }
}

public class RandEventSystem
{
    public static RandEventSystem instance;

    /// <summary>The environment of the event running now; "" for none.</summary>
    public string m_eventEnvironment = "";

    public RandEventSystem()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvOverride()
    {
        return m_eventEnvironment;
    }
}

public class PersistentEventSystem
{
    public static PersistentEventSystem instance;

    /// <summary>The environment of the event running now; "" for none.</summary>
    public string m_eventEnvironment = "";

    public PersistentEventSystem()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        return m_eventEnvironment;
    }
}
