using System.Linq;
using AlriFen;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriFen.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsAndUnloads()
        {
            GameObject host = new GameObject("BepInEx_Manager");
            Plugin plugin = host.AddComponent<Plugin>();
            Assert.Equal(7, plugin.Config.Count());
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
            Object.Destroy(host);
            Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
        }
    }
}
