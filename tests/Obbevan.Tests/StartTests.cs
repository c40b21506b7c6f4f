/*
 * Loads the plugin through the Chainloader with a temporary config folder instead of the running
 * host. It then checks the assets path, the config values, the sound mixer, the content provider
 * and the exact set of Harmony patches it owns. Destroying the plugin's GameObject must remove
 * every patch and the provider.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BravaRio;
using HarmonyLib;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void LoaderStartsThePluginAndDestroyingItUndoesEverything()
        {
            Host.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "obbevan-start-" + System.Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // The config is seeded with a kill threshold of 3 and an OriginalWeaponVolume of 1.7.
            File.WriteAllText(Path.Combine(folder, Plugin.GUID + ".cfg"), "[Skins]\nJudgeStageOneKills = 3\n[Audio]\nOriginalWeaponVolume = 1.7\n");

            var plugin = Chainloader.Load(Host.PluginPath, folder);

            Assert.IsType<Plugin>(plugin);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Host.PluginPath), "assets"), Plugin.Assets);
            Assert.Equal(3, Plugin.JudgeStageOneKills.Value);
            // The written 1.7 does not come through as is: the mix gain reads 1.8, the sound
            // volume 1, and the file afterwards holds OriginalWeaponVolume = 1.
            Assert.Equal(1.8f, Plugin.OriginalMixGain.Value);
            Assert.Equal(1f, Plugin.OriginalSoundVolume.Value);
            Assert.Contains("OriginalWeaponVolume = 1", File.ReadAllText(Path.Combine(folder, Plugin.GUID + ".cfg")));
            Assert.NotNull(plugin.GetComponent<OriginalSoundMixer>());
            Assert.Single(ContentManager.CollectProviders().OfType<ObbevanContent>());
            // Lists each patched method whose owners include the plugin GUID as "Type.Method",
            // sorted so it can be compared with the fixed eight names.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "EquipmentDef.AttemptGrant", "EquipmentSlot.ExecuteIfReady", "EquipmentSlot.PerformEquipmentAction",
                "GenericSkill.ExecuteIfReady", "HealthComponent.TakeDamage", "Inventory.SetEquipment", "Row.FromSkin",
                "SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance" }, patched);

            // DestroyImmediate runs the teardown before the assertions that follow.
            Object.DestroyImmediate(plugin.gameObject);

            Assert.False(Harmony.HasAnyPatches(Plugin.GUID));
            Assert.Empty(ContentManager.CollectProviders().OfType<ObbevanContent>());
        }
    }
}
