/*
 * Hides haze and fog particle systems while the player is inside an interior, and puts them back
 * on leaving or when both options are off. Update restores everything when neither option is on or
 * the player is outside; otherwise it calls ApplyNow, scanning at once on entry and then no more
 * than every 5 seconds of unscaled time. ApplyNow first releases tracked systems whose names no
 * longer match an enabled option. It then hides each matching system in the scene after saving its
 * original state once. The static OriginalStates dictionary holds that saved state, and RestoreAll
 * replays and empties it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlriFen
{
    /// <summary>
    ///     Manages persistent atmosphere inside dungeons and buildings.
    /// </summary>
    internal sealed class DungeonAtmosphereController : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time before which Update skips scanning; zeroed on entry so the first frame
        /// inside scans immediately.
        /// </summary>
        private static float _nextScanTime;
        /// <summary>
        /// Whether the previous Update saw the player inside, used to detect entering and leaving.
        /// </summary>
        private static bool _wasInside;
        /// <summary>
        /// Each hidden system mapped to its state before it was first hidden.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, OriginalParticleState> OriginalStates = new Dictionary<ParticleSystem, OriginalParticleState>();

        private void Update()
        {
            // A null option counts as disabled here.
            if ((Plugin.RemoveDungeonHaze == null || !Plugin.RemoveDungeonHaze.Value) &&
                (Plugin.RemoveDungeonFog == null || !Plugin.RemoveDungeonFog.Value))
            {
                if (OriginalStates.Count > 0) RestoreAll();
                _wasInside = false;
                return;
            }

            if (!InteriorDetector.IsPlayerInside())
            {
                // Entries can exist while _wasInside is false, because ApplyNow is internal and
                // can run outside Update.
                if (_wasInside || OriginalStates.Count > 0) RestoreAll();
                _wasInside = false;
                return;
            }

            if (!_wasInside)
            {
                _nextScanTime = 0f;
            }
            _wasInside = true;

            // Example: a scan at t=12 sets the next to 17, so frames before 17 return here;
            // unscaled time keeps pauses or slow motion from stretching the interval.
            if (Time.unscaledTime < _nextScanTime) return;
            _nextScanTime = Time.unscaledTime + 5f;

            ApplyNow();
        }

        internal static void ApplyNow()
        {
            // Unlike Update, a null option here returns without restoring anything.
            if (Plugin.RemoveDungeonHaze == null || Plugin.RemoveDungeonFog == null) return;

            if (!InteriorDetector.IsPlayerInside())
            {
                RestoreAll();
                return;
            }

            try
            {
                // 1. Restore tracked particles that are no longer relevant
                List<ParticleSystem> toRemove = new List<ParticleSystem>();
                // Removals are collected in toRemove because changing a dictionary while
                // enumerating it throws.
                foreach (KeyValuePair<ParticleSystem, OriginalParticleState> pair in OriginalStates)
                {
                    ParticleSystem ps = pair.Key;
                    // Unity's == reports destroyed objects as null.
                    if (ps == null)
                    {
                        // destroyed, stop tracking
                        toRemove.Add(ps);
                        continue;
                    }

                    string psName = ps.gameObject.name;
                    bool isHazeNow = Plugin.RemoveDungeonHaze.Value && ContainsAny(psName, "haze", "smoke", "dustcloud", "dust cloud", "murk");
                    bool isFogNow = Plugin.RemoveDungeonFog.Value && ContainsAny(psName, "fog", "mist", "miasma", "vapour", "vapor");

                    if (!isHazeNow && !isFogNow)
                    {
                        // No longer targeted, restore and stop tracking
                        RestoreParticle(ps, pair.Value);
                        toRemove.Add(ps);
                    }
                }
                foreach (ParticleSystem ps in toRemove) OriginalStates.Remove(ps);

                // With both options off, step 1 has already released every entry, so there is
                // nothing to hide.
                if (!Plugin.RemoveDungeonHaze.Value && !Plugin.RemoveDungeonFog.Value) return;

                // 2. Find and neutralise new particle systems matching targeted names
                ParticleSystem[] systems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
                foreach (ParticleSystem ps in systems)
                {
                    if (ps == null) continue;
                    // Matching is a case-insensitive substring test, so "DungeonMistLarge" matches
                    // "mist".
                    string psName = ps.gameObject.name + " " + ps.name;

                    bool isHaze = ContainsAny(psName, "haze", "smoke", "dustcloud", "dust cloud", "murk");
                    bool isFog = ContainsAny(psName, "fog", "mist", "miasma", "vapour", "vapor");

                    if ((Plugin.RemoveDungeonHaze.Value && isHaze) || (Plugin.RemoveDungeonFog.Value && isFog))
                    {
                        // Saved only once, so later scans don't overwrite the original with the
                        // already hidden state.
                        if (!OriginalStates.ContainsKey(ps))
                        {
                            OriginalStates[ps] = new OriginalParticleState
                            {
                                WasActive = ps.gameObject.activeSelf,
                                WasPlaying = ps.isPlaying
                            };
                        }

                        if (ps.gameObject.activeSelf)
                        {
                            ps.gameObject.SetActive(false);
                        }
                        if (ps.isPlaying)
                        {
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }
                    }
                    else
                    {
                        // Revert if no longer targeted
                        if (OriginalStates.TryGetValue(ps, out OriginalParticleState state))
                        {
                            RestoreParticle(ps, state);
                            OriginalStates.Remove(ps);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends this scan early; saved states are kept for the next one.
                Plugin.LogSource?.LogWarning("Dungeon atmosphere scan failed: " + ex.Message);
            }
        }

        private static bool ContainsAny(string source, params string[] needles)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(source)) return false;
            foreach (string n in needles)
            {
                if (source.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void RestoreParticle(ParticleSystem ps, OriginalParticleState state)
        {
            if (ps == null || state == null) return;
            ps.gameObject.SetActive(state.WasActive);
            // Playback restarts, including child systems, only if the system was both active and
            // playing; otherwise only the active flag is set back.
            if (state.WasActive && state.WasPlaying)
            {
                ps.Play(true);
            }
        }

        internal static void RestoreAll()
        {
            foreach (KeyValuePair<ParticleSystem, OriginalParticleState> pair in OriginalStates)
            {
                // Each restore is guarded on its own so one failure doesn't skip the rest, and
                // Clear still runs.
                try
                {
                    if (pair.Key != null) RestoreParticle(pair.Key, pair.Value);
                }
                catch { }
            }
            OriginalStates.Clear();
        }

        /// <summary>
        /// Snapshot of a system's active and playing flags, taken the first time it is hidden.
        /// </summary>
        private sealed class OriginalParticleState
        {
            internal bool WasActive;
            internal bool WasPlaying;
        }
    }
}
