// Stand-in for the optional bird add-on that the mod's BirdCompatibility looks up: a plugin under the
// add-on's GUID, its BirdNetwork (bird check, toggle, request) and its BirdForm. Plain behaviour written
// from the mod's callers only; the form is a blank placeholder model on the player. Its own toggle is the
// ZInput button "BirdToggle", read by the plugin's update.
using BepInEx;
using UnityEngine;

namespace HearthBird
{
    [BepInPlugin("lormelor.hearthbird", "Bird add-on", "1.0.0")]
    public class BirdPlugin : BaseUnityPlugin
    {
        private bool held;
        private void Update()
        {
            bool pressed = ZInput.GetButton("BirdToggle");
            if (pressed && !held) BirdNetwork.RequestToggle();
            held = pressed;
        }
    }

    public static class BirdNetwork
    {
        public static bool IsBird(Character player)
        {
            BirdForm form = player ? player.GetComponent<BirdForm>() : null;
            return form && form.active;
        }

        /// <summary>Asks for the local player's bird form to be turned on or off; false when there is no player.</summary>
        public static bool RequestToggle()
        {
            Player player = Player.m_localPlayer;
            if (!player) return false;
            Toggle(ZNet.GetUID(), !IsBird(player));
            return true;
        }

        /// <summary>Turns the sender's bird form on or off.</summary>
        public static void Toggle(long sender, bool enable)
        {
            GameObject body = ZNetScene.instance.FindInstance(sender == ZNet.GetUID() ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None);
            if (!body) return;
            BirdForm form = body.GetComponent<BirdForm>() ?? body.AddComponent<BirdForm>();
            if (enable) form.Begin(); else form.End(false);
        }
    }

    public class BirdForm : MonoBehaviour
    {
        public bool active;
        private GameObject model;

        internal void Begin()
        {
            if (active) return;
            active = true;
            model = new GameObject("Bird add-on model", typeof(Renderer));
            model.transform.SetParent(transform, false);
        }

        public void End(bool effect)
        {
            active = false;
            if (model) Destroy(model);
            model = null;
        }
    }
}
