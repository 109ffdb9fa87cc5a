/*
 * Tests how Admin Animals gets along with a separate bird add-on. A forced animal form ends the
 * add-on's bird and refuses its toggle until the form is released. An add-on whose bird API has
 * the wrong shape makes the mod disable itself at load and undo all of its patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HearthBird;
using Xunit;

namespace AdminAnimals.Tests
{
    public class AddonTests : HostTest
    {
        [Fact]
        public void TheBirdAddonYieldsToAnAdminFormAndIsRefusedWhileItIsHeld()
        {
            Player player = Start(birdAddon: true);
            Type("press BirdToggle");
            Type("release BirdToggle");
            // Pressing and releasing BirdToggle is enough to turn the player into the add-on's
            // bird.
            Assert.True(BirdNetwork.IsBird(player));
            Type("animalform Admin wolf");
            Assert.False(player.GetComponent<BirdForm>().active);
            Assert.Contains("visible: Admin/AdminAnimals wolf/Visual/Body\n", Type("scene"));
            Assert.Contains("[TopLeft] Your animal form is held by an admin.", Type("press BirdToggle"));
            Type("release BirdToggle");
            // Calling the add-on's own toggle directly does not bring the bird back while the
            // admin form is held.
            BirdNetwork.Toggle(ZNet.GetUID(), true);
            Assert.False(player.GetComponent<BirdForm>().active);
            // Even with the add-on's component forced on, IsBird reports false while an admin form
            // is held.
            player.GetComponent<BirdForm>().active = true;
            Assert.False(BirdNetwork.IsBird(player));
            Type("animalform Admin human");
            Assert.True(BirdNetwork.IsBird(player));
            // Once the form is released, the key is no longer refused: after Toggle with false, a
            // press leaves the player a bird.
            BirdNetwork.Toggle(ZNet.GetUID(), false);
            Type("press BirdToggle");
            Assert.True(BirdNetwork.IsBird(player));
        }

        [Fact]
        public void AnAddonMissingAHookMemberLeavesTheModDisabledWithEveryPatchRemoved()
        {
            World.Create(Folder, "Admin", "Steam_1");
            // The older add-on is loaded ahead of Plugin, and the 20 frames that follow are where
            // the mod is expected to reject it.
            Chainloader.Load(typeof(HearthSort.OldBirdPlugin));
            Chainloader.Load(typeof(Plugin));
            World.Frame(20);
            Assert.Contains("Admin Animals disabled before use: System.InvalidOperationException: Installed bird mod has an unsupported API.", Printed);
            // Every hook member must end up unpatched, and the failing member's name is given as
            // the assertion message.
            Assert.All(LoadTests.Hooks(), m => Assert.False(LoadTests.Patched(m), m.Name));
            Assert.Contains("Unknown command: animalform", Type("animalform Admin wolf"));
            Assert.False(Plugin.Instance.Network.Ready);
        }
    }
}

namespace HearthSort
{
    /// <summary>An installed bird add-on of an older API: its BirdNetwork has no RequestToggle.</summary>
    [BepInPlugin("lormelor.hearthsort", "Older bird add-on", "0.1.0")]
    public class OldBirdPlugin : BaseUnityPlugin { }

    /// <summary>
    /// Offers only IsBird and Toggle, and this is the shape the mod has to refuse.
    /// </summary>
    public static class BirdNetwork
    {
        public static bool IsBird(Character player) => player.GetComponent<BirdForm>()?.active == true;
        public static void Toggle(long sender, bool enable) { }
    }

    public class BirdForm : UnityEngine.MonoBehaviour
    {
        public bool active;
        public void End(bool effect) => active = false;
    }
}
