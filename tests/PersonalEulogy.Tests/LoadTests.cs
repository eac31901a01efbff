/*
 * Checks loading and unloading. Loading is expected to log its start-up and integration lines with
 * no warning or failure, and to install Harmony patches owned by Plugin.PluginGuid. Destroying the
 * plugin component must remove every such patch and restore the Eulogy Zero name.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using Xunit;

namespace PersonalEulogy.Tests
{
    public class LoadTests : PluginTest
    {
        /// <summary>
        /// Counts patched methods whose owners include the plugin's GUID, so patches from other
        /// Harmony ids do not count.
        /// </summary>
        private static int OwnedPatches()
        {
            return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
        }

        [Fact]
        public void LoadingInstallsThePatchesAndOnDestroyRemovesThem()
        {
            Plugin plugin = Load();

            Assert.Contains("[Info:Personal Eulogy] Personal Eulogy loaded.", Log);
            Assert.Contains("Chance per stack: 5%.", Log);
            Assert.Contains("AutoItemPickup compatibility active", Log);
            Assert.Contains("LookingGlass compatibility active", Log);
            Assert.DoesNotContain("initialization failed", Log);
            Assert.DoesNotContain("[Warning:", Log);
            Assert.True(OwnedPatches() > 20);

            // After the component is destroyed, no method may still carry a patch from this id.
            UnityEngine.Object.Destroy(plugin);

            Assert.Equal(0, OwnedPatches());
        }

        [Fact]
        public void EulogyZeroIsNamedSchizophreniaWhileLoaded()
        {
            Plugin plugin = Load();

            Assert.Equal("Schizophrenia", Language.GetString("ITEM_RANDOMLYLUNAR_NAME"));
            Assert.Equal("Soldier's Syringe", Language.GetString("ITEM_SYRINGE_NAME"));

            UnityEngine.Object.Destroy(plugin);

            Assert.Equal("Eulogy Zero", Language.GetString("ITEM_RANDOMLYLUNAR_NAME"));
        }
    }
}
