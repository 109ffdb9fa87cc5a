/*
 * Attaches a stripped-down animal model under a player and hides the player's own renderers and
 * lights while the networked record names a non-bird animal. LateUpdate checks that record every
 * frame, builds the model through Begin, hides the player again, and feeds each copied animator
 * from the player's movement. End restores the saved renderer and light states and destroys the
 * model. It runs when the animal is cleared, changed, a bird or the player is suspended, and when
 * the component is destroyed. A failed start is retried no sooner than two seconds later.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using AdminAnimals.Core;

namespace AdminAnimals
{
    // Visual owner only.  Movement and attacks always remain on the player.
    internal sealed class AnimalForm : MonoBehaviour
    {
        private Player player;
        private GameObject root;
        private string animal;
        private float nextScan, nextFailure;
        /// <summary>
        /// Each player renderer maps to its forceRenderingOff value from before hiding, so End can
        /// put it back; lights store their enabled flag the same way.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new();
        private readonly Dictionary<Light, bool> lights = new();
        private readonly List<AnimatorBinding> animators = new();

        /// <summary>
        /// Reuses an existing component when present, so repeated calls share one instance per
        /// player.
        /// </summary>
        internal static AnimalForm For(Player p) => p.GetComponent<AnimalForm>() ?? p.gameObject.AddComponent<AnimalForm>();
        private void Awake() => player = GetComponent<Player>();
        private bool Suspended => player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.InIntro();

        private void LateUpdate()
        {
            var record = Plugin.Instance?.Network?.Get(player);
            var spec = record == null ? null : Animals.Find(record.Animal);
            if (spec == null || spec.Bird || Suspended)
            {
                // The puff plays only when the animal ends while the player is active; death,
                // teleport, cutscene or intro remove the form silently.
                End(!Suspended);
                return;
            }
            // Switching animals tears down the old model first, so the block below builds the new
            // one in the same frame.
            if (root && animal != spec.Name) End(true);
            if (!root)
            {
                // Unscaled time keeps the two-second backoff running while the game is paused or
                // slowed.
                if (Time.unscaledTime < nextFailure) return;
                // A false result means the spec is not available yet; nothing was created, so only
                // the backoff is set.
                try { if (!Begin(spec)) { nextFailure = Time.unscaledTime + 2f; return; } }
                catch (System.Exception e) { End(false); nextFailure = Time.unscaledTime + 2f; Plugin.Instance.Error("Animal visual could not start; lock retained", e); return; }
            }
            HidePlayer();
            foreach (var b in animators) b.Update(player);
        }

        private bool Begin(AnimalSpec spec)
        {
            if (!spec.Available()) return false;
            root = new GameObject("AdminAnimals " + spec.Name);
            root.SetActive(false);
            root.transform.SetParent(player.transform, false);
            var visual = Instantiate(spec.GetGroundVisual(), root.transform, false);
            foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                DestroyImmediate(behaviour);
            foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            foreach (var body in visual.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            foreach (var source in visual.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(source);
            // Throwing after root exists lets the catch in LateUpdate call End(false) and destroy
            // the partial model.
            if (visual.GetComponentsInChildren<MonoBehaviour>(true).Length > 0)
                throw new System.InvalidOperationException("Animal visual still contains gameplay scripts; refusing activation.");
            // Rebuild LOD bounds and keep the complete renderer tree active
            // before the player is hidden.
            foreach (var group in visual.GetComponentsInChildren<LODGroup>(true))
            {
                group.RecalculateBounds();
                // Pins the highest-detail level so the model stays drawn at any distance.
                group.ForceLOD(0);
            }
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                r.forceRenderingOff = false;
            }
            foreach (var anim in visual.GetComponentsInChildren<Animator>(true))
            {
                anim.enabled = true;
                anim.fireEvents = false;
            }
            visual.SetActive(true);
            root.SetActive(true);
            // A form whose renderer is not active is worse than a bird: it
            // hides the player and leaves the admin apparently unchanged.
            if (!visual.GetComponentsInChildren<Renderer>().Any(r => r.enabled && r.gameObject.activeInHierarchy))
                throw new System.InvalidOperationException("Animal visual has no active renderer; keeping the player visible.");
            // Movement parameters are copied onto these animators on every
            // player update.
            foreach (var anim in visual.GetComponentsInChildren<Animator>(true))
                animators.Add(new AnimatorBinding(anim));
            // The name is stored only after a successful build; resetting nextScan makes
            // HidePlayer scan the player at once.
            animal = spec.Name;
            nextScan = 0f;
            HidePlayer();
            ForcedBird.Puff(player.transform.position + Vector3.up * 0.5f);
            return true;
        }

        private void HidePlayer()
        {
            // Scans run at most every half second. A renderer or light is added only on first
            // sight, so its later forced state is never saved as its original.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                foreach (var r in player.GetComponentsInChildren<Renderer>(true))
                    if (!r.transform.IsChildOf(root.transform) && !hidden.ContainsKey(r)) hidden.Add(r, r.forceRenderingOff);
                foreach (var l in player.GetComponentsInChildren<Light>(true))
                    if (!l.transform.IsChildOf(root.transform) && !lights.ContainsKey(l)) lights.Add(l, l.enabled);
                // Destroyed entries compare equal to null under Unity's object check and are
                // dropped here.
                foreach (var renderer in hidden.Keys.Where(r => !r).ToArray()) hidden.Remove(renderer);
                foreach (var light in lights.Keys.Where(l => !l).ToArray()) lights.Remove(light);
            }
            // Reapplied on every call, so state changed between scans is overridden again.
            foreach (var r in hidden.Keys) if (r) r.forceRenderingOff = true;
            foreach (var l in lights.Keys) if (l) l.enabled = false;
        }

        internal void End(bool effect)
        {
            // Returns at once when no form is active, so LateUpdate's per-frame End calls cost
            // little.
            if (!root) return;
            foreach (var pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            foreach (var pair in lights) if (pair.Key) pair.Key.enabled = pair.Value;
            if (effect && !player.IsDead()) ForcedBird.Puff(player.transform.position + Vector3.up * 0.5f);
            // Deactivating hides the model immediately, because Destroy takes effect later in the
            // frame.
            root.SetActive(false); Object.Destroy(root); root = null; animal = null;
            hidden.Clear(); lights.Clear(); animators.Clear();
        }

        private void OnDestroy() => End(false);

        private sealed class AnimatorBinding
        {
            private readonly Animator animator;
            private readonly AnimatorControllerParameter[] parameters;
            /// <summary>
            /// The parameter list is read once here and reused on every update.
            /// </summary>
            internal AnimatorBinding(Animator a) { animator = a; parameters = a.parameters; }
            internal void Update(Player p)
            {
                // Velocity in the player's local frame, not the visual's root.
                var velocity = p.transform.InverseTransformDirection(p.GetVelocity());
                // Example: a local velocity of x = 1, z = 2 sets forward_speed to 2, sideway_speed
                // to 1 and speed to about 2.24. Vertical velocity is ignored.
                foreach (var parameter in parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Float)
                    {
                        if (parameter.name == "forward_speed") animator.SetFloat(parameter.nameHash, velocity.z);
                        else if (parameter.name == "sideway_speed") animator.SetFloat(parameter.nameHash, velocity.x);
                        else if (parameter.name == "speed") animator.SetFloat(parameter.nameHash, new Vector2(velocity.x, velocity.z).magnitude);
                    }
                    else if (parameter.type == AnimatorControllerParameterType.Bool)
                    {
                        if (parameter.name == "onGround") animator.SetBool(parameter.nameHash, p.IsOnGround());
                        else if (parameter.name == "inWater") animator.SetBool(parameter.nameHash, p.IsSwimming());
                        else if (parameter.name == "flying" || parameter.name == "dead" || parameter.name == "alert" || parameter.name == "sleeping") animator.SetBool(parameter.nameHash, false);
                    }
                }
            }
        }
    }
}
