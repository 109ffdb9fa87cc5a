/*
 * Turns a player into a bird while the plugin's network state marks them as one, swapping the
 * human's look, collider and movement for a flying animal's. LateUpdate starts or ends the
 * transformation from that state, hides the human's renderers and lights, and animates stripped
 * copies of the animal prefab's models. For the local player it also publishes whether the bird is
 * landed, so other clients know whether to show the flying or the landed model. Controls turns
 * input into takeoff and landing requests, and Motion steers the rigidbody from them; either one
 * starts the transformation lazily. Begin saves the rigidbody, capsule and eye settings that End
 * restores, and End refuses to restore the human while no nearby spot fits its capsule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using AdminAnimals.Core;

namespace AdminAnimals;

internal sealed class ForcedBird : MonoBehaviour {
  /// <summary>
  /// Delegates and field refs into private game members, each resolved once for every instance.
  /// </summary>
  private static readonly Func<PlayerController,bool,bool> TakeInput = AccessTools.MethodDelegate<Func<PlayerController,bool,bool>>(AccessTools.Method(typeof(PlayerController),"TakeInput"));
  /// <summary>
  /// Key of a bool on the player's ZDO: the local player writes it and remote copies read it to
  /// pick a model.
  /// </summary>
  private static readonly int LandedKey = "AdminAnimals.bird.landed".GetStableHashCode();
  private static readonly AccessTools.FieldRef<Character,float> GroundTouch = AccessTools.FieldRefAccess<Character,float>("m_lastGroundTouch");
  private static readonly AccessTools.FieldRef<Character,float> JumpTimer = AccessTools.FieldRefAccess<Character,float>("m_jumpTimer");
  private static readonly AccessTools.FieldRef<Character,float> FallTimer = AccessTools.FieldRefAccess<Character,float>("m_fallTimer");
  private static readonly AccessTools.FieldRef<Character,float> AirAltitude = AccessTools.FieldRefAccess<Character,float>("m_maxAirAltitude");
  private static readonly AccessTools.FieldRef<Player,bool> Crouch = AccessTools.FieldRefAccess<Player,bool>("m_crouchToggled");
  /// <summary>
  /// Each hidden renderer or light maps to its state before hiding, so End can put back exactly
  /// what it found.
  /// </summary>
  private readonly Dictionary<Renderer,bool> renderers = new(); private readonly Dictionary<Light,bool> lights = new();
  /// <summary>
  /// The old capsule values are saved in Begin and restored by RestoreCapsule; HumanFits also
  /// rebuilds the human capsule from them.
  /// </summary>
  private Player player; private Rigidbody body; private CapsuleCollider capsule; private float oldRadius, oldHeight;
  private Vector3 oldCenter;
  private int oldCapsuleDirection;
  /// <summary>
  /// Positions used to put the human back. lastClearPosition is the latest sampled spot where the
  /// human capsule fit, and clearanceHits is the overlap buffer, made only for the local player.
  /// </summary>
  private Vector3 lastClearPosition;
  private Vector3 entryPosition;
  private Vector3 lastClearanceProbe;
  private float nextClearanceProbe;
  private Collider[] clearanceHits;
  private const float BirdRadius=.22f, BirdHeight=.55f, ClearanceInterval=.5f;
  private GameObject modelRoot, flyingModel, landedModel;
  private bool active, flying, takeoff, landing, sprinting, oldGravity; private CollisionDetectionMode oldCollision; private Vector3 oldEye;
  internal bool InFlight => active && flying;
  internal bool IsSprinting => sprinting;
  /// <summary>
  /// launchedAt drives the takeoff climb and landing guards, and settlingUntil is a short grace
  /// period after touchdown.
  /// </summary>
  private float launchedAt,nextRenderScan,settlingUntil;
  private Vector3 direction; private float airspeed;
  private BirdSprint sprintInput;
  private BirdJump jumpInput;
  /// <summary>
  /// animatorParameters runs parallel to animators. animal and tools hold the state Begin used, so
  /// LateUpdate can spot a change and rebuild.
  /// </summary>
  private Animator[] animators; private AnimatorControllerParameter[][] animatorParameters; private string animal; private bool tools;
  /// <summary>
  /// Unscaled time before which a failed Begin is not retried.
  /// </summary>
  private float nextFailure;
  private PlayerController controller;
  internal void PrepareTakeoffInput(bool confirmationHeld)=>jumpInput.Arm(confirmationHeld);
  internal static bool IsActive(Character c)=>Plugin.Instance?.Network?.IsBird(c)??false;
  /// <summary>
  /// Reuses an existing component, so repeated calls give each player only one.
  /// </summary>
  internal static ForcedBird For(Player p){var f=p.GetComponent<ForcedBird>();return f?f:p.gameObject.AddComponent<ForcedBird>();}
  /// <summary>
  /// Returns null unless the player's animal has a prefab with a RandomFlyingBird that has a flying
  /// model and either a single or a landed model.
  /// </summary>
  private RandomFlyingBird Prefab() { if (!ZNetScene.instance) return null; var prefab = Animals.Find(Plugin.Instance.Network.Get(player)?.Animal)?.GetPrefab(); return prefab && prefab.TryGetComponent(out RandomFlyingBird bird) && bird.m_flyingModel && (bird.m_singleModel || bird.m_landedModel) ? bird : null; }
  private void Awake() { player=GetComponent<Player>(); body=GetComponent<Rigidbody>(); capsule=player.GetCollider(); controller=GetComponent<PlayerController>(); }
  /// <summary>
  /// Copies keep their local transform under modelRoot. DestroyImmediate removes the stripped parts
  /// before the copy is activated, so they never run or collide.
  /// </summary>
  private GameObject CloneVisual(GameObject source) { var copy=Instantiate(source,modelRoot.transform,false); foreach(var behavior in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(behavior); foreach(var col in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col); foreach(var rigidbody in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rigidbody); foreach(var audio in copy.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(audio); copy.SetActive(true); return copy; }
  private bool Begin() {
    var prefab=Prefab(); if (!prefab || !body || !capsule) return false;
    // The root starts inactive, so the copies stay dormant until setup ends.
    modelRoot=new GameObject("AdminAnimals Bird Visual"); modelRoot.SetActive(false); modelRoot.transform.SetParent(transform,false);
    // Copy the prefab's flying and landed models locally, stripped of scripts, colliders,
    // rigidbodies and audio.
    flyingModel=CloneVisual(prefab.m_flyingModel); landedModel=prefab.m_singleModel ? flyingModel : CloneVisual(prefab.m_landedModel);
    animators=modelRoot.GetComponentsInChildren<Animator>(true);
    animal=Plugin.Instance.Network.Get(player)?.Animal; tools=Plugin.Instance.Network.Get(player)?.Tools==true;
    // Without any renderer the bird would be invisible, so the attempt is abandoned before any
    // player state is changed.
    if (modelRoot.GetComponentsInChildren<Renderer>(true).Length==0) { Destroy(modelRoot); modelRoot=null; return false; }
    oldGravity=body.useGravity; oldCollision=body.collisionDetectionMode; oldEye=player.m_eye.localPosition; oldRadius=capsule.radius; oldHeight=capsule.height; oldCenter=capsule.center;
    oldCapsuleDirection=capsule.direction;
    lastClearPosition=entryPosition=lastClearanceProbe=body.position;
    nextClearanceProbe=Time.time+ClearanceInterval;
    // Only the local player runs clearance checks, so other players never get a buffer.
    if (player==Player.m_localPlayer && clearanceHits==null) clearanceHits=new Collider[32];
    // Becoming a bird in mid-air starts in flight at takeoff speed; on the ground it starts
    // landed.
    active=true; flying=!player.IsOnGround(); direction=player.transform.forward;
    if (!tools) {
      // Shrink the capsule to bird size, keeping its bottom where it was.
      capsule.direction=1; capsule.radius=Mathf.Min(oldRadius,BirdRadius); capsule.height=Mathf.Min(oldHeight,BirdHeight);
      // Unity treats a capsule's height as at least twice its radius, hence the Max terms.
      // Example: oldHeight 2, oldRadius .5 and oldCenter.y 1 give bottom 0, height .55 and radius
      // .22, so the new center y is .275.
      float bottom=oldCenter.y-Mathf.Max(oldHeight,oldRadius*2)*.5f; capsule.center=new Vector3(oldCenter.x,bottom+Mathf.Max(capsule.height,capsule.radius*2)*.5f,oldCenter.z);
    }
    airspeed=flying?BirdFlight.TakeoffSpeed:0; sprinting=false; sprintInput=default;
    if (player==Player.m_localPlayer) {
      // Continuous collision keeps the fast-moving body from passing through thin geometry.
      body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
      if (Plugin.Instance.Network.Get(player)?.Tools!=true) player.m_eye.localPosition=new Vector3(oldEye.x,.65f,oldEye.z);
      // Clear the crouch toggle and auto-run so neither carries into bird mode.
      Crouch(player)=false; player.m_autoRun=false; PlayerController.SetTakeInputDelay(0f);
      PrepareTakeoffInput(ZInput.GetButton("JoyJump"));
    }
    // Reveal feathers before hiding the human.
    // Animators report their parameters only once active.
    modelRoot.SetActive(true); animatorParameters=animators.Select(a=>a.parameters).ToArray(); nextRenderScan = 0f; HidePlayer(); Puff(player.transform.position+Vector3.up*.5f);
    return true;
  }
  private void HidePlayer() {
    if (Time.unscaledTime>=nextRenderScan) {
      nextRenderScan=Time.unscaledTime+.5f;
      // A renderer's original flag is recorded only when it is first seen, so the later forced
      // values are never taken as originals. The periodic rescan picks up newly equipped items,
      // and destroyed entries are pruned.
      foreach (var item in player.GetComponentsInChildren<Renderer>(true)) if (!item.transform.IsChildOf(modelRoot.transform) && !renderers.ContainsKey(item)) renderers.Add(item,item.forceRenderingOff);
      foreach (var item in player.GetComponentsInChildren<Light>(true)) if (!item.transform.IsChildOf(modelRoot.transform) && !lights.ContainsKey(item)) lights.Add(item,item.enabled);
      foreach (var gone in renderers.Keys.Where(r=>!r).ToArray()) renderers.Remove(gone);
      foreach (var gone in lights.Keys.Where(l=>!l).ToArray()) lights.Remove(gone);
    }
    // This applies a render-only flag, so animation states are unchanged.
    foreach (var item in renderers.Keys) if (item) item.forceRenderingOff=true;
    foreach (var item in lights.Keys) if (item) item.enabled=false;
  }
  private void LateUpdate() {
    if (!player) return;
    bool bird=IsActive(player);
    // If the animal or tools setting changed, the old visual is torn down so it can be rebuilt.
    // When End refuses because the human would not fit, the frame is skipped and the bird stays as
    // it is.
    if (active && (animal!=Plugin.Instance.Network.Get(player)?.Animal || tools!=(Plugin.Instance.Network.Get(player)?.Tools==true))) { if (!End(false)) return; }
    if (bird&&!active) {
      if (Time.unscaledTime<nextFailure) return;
      // Failures back off for 2 s, whether Begin declines or throws.
      try { if (!Begin()) { nextFailure=Time.unscaledTime+2; return; } }
      catch(Exception e) { End(false); nextFailure=Time.unscaledTime+2; Plugin.Instance.Error("Bird visual failed; admin lock retained",e); return; }
    }
    // Once the player is no longer a bird, restore the human and drop the visual.
    if (!bird) { End(true); return; }
    HidePlayer();
    RememberClearPosition();
    // Remote players read the published flag, and a missing key counts as landed.
    bool showFlying=player==Player.m_localPlayer?flying:!player.GetComponent<ZNetView>().GetZDO().GetBool(LandedKey,true);
    if (flyingModel!=landedModel) { flyingModel.SetActive(showFlying); landedModel.SetActive(!showFlying); }
    Vector3 motion=player.GetVelocity();
    // The model faces the velocity only in flight and above about .45 m/s (sqrMagnitude .2);
    // otherwise it faces the player's forward.
    Quaternion target=Quaternion.LookRotation(showFlying&&motion.sqrMagnitude>.2f?motion.normalized:player.transform.forward,Vector3.up);
    modelRoot.transform.rotation=Quaternion.Slerp(modelRoot.transform.rotation,target,Time.deltaTime*10);
    // Drive the copied animators' flying and flapping flags from the flight state.
    for (int i=0;i<animators.Length;i++) foreach (var parameter in animatorParameters[i]) if (parameter.type==AnimatorControllerParameterType.Bool) {
      if (parameter.name=="flying") animators[i].SetBool(parameter.nameHash,showFlying);
      // Flapping runs 2.8 s out of every 4 s of game time. For example, Time.time 5 gives 1
      // (flapping) and 7 gives 3 (gliding).
      if (parameter.name=="flapping") animators[i].SetBool(parameter.nameHash,showFlying&&Mathf.Repeat(Time.time,4)<2.8f);
    }
    if (player==Player.m_localPlayer) player.GetComponent<ZNetView>().GetZDO().Set(LandedKey,!flying);
  }
  internal void Controls(ref Vector3 movedir,bool jump,bool crouch) {
    if (!active) {
      if (Time.unscaledTime<nextFailure || !Begin()) return;
    }
    // Input counts only when the controller accepts it and no inventory, store, map or radial menu
    // is open.
    bool input=controller&&TakeInput(controller,false)&&!InventoryGui.IsVisible()&&!StoreGui.IsVisible()&&!Minimap.IsOpen()&&!Hud.InRadial();
    sprinting=sprintInput.Update(ZInput.GetButton("Run")||ZInput.GetButton("JoyRun"),ZInput.ToggleRun,input);
    // A confirmed jump queues a takeoff while grounded and cancels landing while flying.
    bool confirmed=jumpInput.Update(ZInput.GetButton("Jump"),ZInput.GetButton("JoyJump"),jump,input);
    // The takeoff request is sticky and is cleared only when Motion acts on it.
    takeoff |= confirmed && !flying && Plugin.Instance.Energy.CanFly;
    if (crouch&&flying) landing=true;
    // A confirmed jump in the same call as crouch wins, because it clears the landing set just
    // before.
    if (confirmed&&Plugin.Instance.Energy.CanFly) landing=false;
    // In flight, walking input is zeroed so only Motion's velocity moves the body.
    movedir=flying?Vector3.zero:movedir;
  }
  /// <summary>
  /// Returns false only when it has set the body's velocity itself for this step; otherwise it
  /// returns true.
  /// </summary>
  internal bool Motion(float dt) {
    if (!active) {
      if (Time.unscaledTime < nextFailure || !Begin()) return true;
    }
    // Reset fall tracking so flight never causes fall damage.
    AirAltitude(player)=player.transform.position.y; FallTimer(player)=0;
    // The takeoff heading is forward plus .65 up, about 33° above level for a level forward.
    if (takeoff) { takeoff=false; flying=true; launchedAt=Time.time; airspeed=BirdFlight.TakeoffSpeed; direction=(player.transform.forward+Vector3.up*.65f).normalized; GroundTouch(player)=1; }
    if (!flying && Time.time>=settlingUntil && !player.IsOnGround()) {
      // Stepping off a ledge resumes flight.
      flying=true; launchedAt=Time.time-1; direction=player.transform.forward; airspeed=BirdFlight.TakeoffSpeed;
    }
    if (flying && BirdFlight.CanLand(Time.time-launchedAt,player.IsOnGround(),direction.y,landing)) {
      flying=false; airspeed=0; landing=false; body.useGravity=true;
      // Horizontal velocity is dropped, and only a downward vertical part is kept.
      body.linearVelocity=new Vector3(0,Mathf.Min(body.linearVelocity.y,0),0); }
    if (!flying) { airspeed=0; body.useGravity=true; return true; }
    if (!Plugin.Instance.Energy.CanFly) ForceLanding();
    Vector3 lookDir=player.GetLookDir(); Vector3 horizontal=new(lookDir.x,0,lookDir.z);
    // Looking straight up or down leaves no horizontal part, so the body's forward stands in.
    if (horizontal.sqrMagnitude<.001f) horizontal=player.transform.forward;
    float pitch=BirdFlight.Pitch(lookDir.y); Vector3 wanted=horizontal.normalized*Mathf.Cos(pitch)+Vector3.up*Mathf.Sin(pitch);
    // A landing aims about 24° below level.
    if (landing) wanted=(horizontal.normalized-Vector3.up*.45f).normalized;
    if (Time.time-launchedAt<.35f) wanted=(horizontal.normalized+Vector3.up*.65f).normalized;
    // Turning is capped at TurnDegrees per second.
    direction=Vector3.RotateTowards(direction,wanted,Mathf.Deg2Rad*BirdFlight.TurnDegrees*dt,1).normalized;
    airspeed=BirdFlight.StepSpeed(airspeed,direction.y,sprinting,dt);
    float stepDistance=airspeed*dt;
    // Sweep ahead; touching a shallow surface while descending ends the flight.
    bool obstacle=body.SweepTest(direction,out RaycastHit hit,stepDistance+BirdFlight.Skin,QueryTriggerInteraction.Ignore);
    // A normal.y above .55 is a slope of less than about 57°. The 0.45 s guard keeps the takeoff
    // climb from landing at once on the ground it left.
    if (obstacle&&hit.normal.y>.55f&&direction.y<0&&Time.time-launchedAt>.45f) {
      flying=false; airspeed=0; landing=false; settlingUntil=Time.time+.25f; body.useGravity=true;
      // Gravity resumes, and a small downward push settles the body onto the surface.
      body.linearVelocity=Vector3.down; return true;
      }
    body.useGravity=false;
    // Limit the speed so this step stops at the obstacle found by the sweep.
    airspeed=BirdFlight.SweptSpeed(airspeed,dt,obstacle?hit.distance:null);
    body.linearVelocity=direction*airspeed; body.angularVelocity=Vector3.zero;
    var horizontalDirection=new Vector3(direction.x,0,direction.z);
    // The body yaws to the flight heading unless that heading is nearly vertical.
    if (horizontalDirection.sqrMagnitude>.001f) body.MoveRotation(Quaternion.LookRotation(horizontalDirection));
    GroundTouch(player)+=dt; JumpTimer(player)+=dt;
    return false;
  }
  /// <summary>
  /// Rebuilds the original human capsule in world space at the position. Its direction index picks
  /// the X, Y or Z axis, and its radius is scaled by the larger of the other two axis scales. It is
  /// run only for the local player, who owns the buffer. Example: with height 2, radius .5 and
  /// scale 1, it tests endpoints .5 above and below the center with radius .48.
  /// </summary>
  private bool HumanFits(Vector3 position) {
    var scale=capsule.transform.lossyScale;
    var axis=oldCapsuleDirection==0?Vector3.right:oldCapsuleDirection==2?Vector3.forward:Vector3.up;
    float axisScale=Mathf.Abs(oldCapsuleDirection==0?scale.x:oldCapsuleDirection==2?scale.z:scale.y);
    float radiusScale=oldCapsuleDirection==0?Mathf.Max(Mathf.Abs(scale.y),Mathf.Abs(scale.z)):oldCapsuleDirection==2?Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y)):Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
    float radius=oldRadius*radiusScale; float halfHeight=Mathf.Max(oldHeight*axisScale*.5f,radius);
    var centre=position+capsule.transform.TransformVector(oldCenter); var halfSpan=capsule.transform.TransformDirection(axis)*(halfHeight-radius);
    int count=Physics.OverlapCapsuleNonAlloc(centre-halfSpan,centre+halfSpan,Mathf.Max(.01f,radius-.02f),clearanceHits,-1,QueryTriggerInteraction.Ignore);
    // A full buffer may have cut off hits, so it counts as blocked.
    if (count==clearanceHits.Length) return false;
    // The player's own body, its children, and colliders or layers that ignore the capsule do not
    // count as blocking.
    for (int i=0;i<count;i++) { var hit=clearanceHits[i]; if (hit&&!(hit.attachedRigidbody==body)&&!hit.transform.IsChildOf(player.transform)&&!Physics.GetIgnoreLayerCollision(capsule.gameObject.layer,hit.gameObject.layer)&&!Physics.GetIgnoreCollision(capsule,hit)) return false; }
    return true;
  }
  private void RememberClearPosition() {
    if (player!=Player.m_localPlayer || !body || Time.time<nextClearanceProbe) return;
    nextClearanceProbe=Time.time+ClearanceInterval; Vector3 position=body.position;
    // Sampled every 0.5 s, and only after moving at least 0.1 m since the last probe.
    if ((position-lastClearanceProbe).sqrMagnitude<.01f) return;
    lastClearanceProbe=position;
    // Remember the last place where the human capsule fits; this cache is local only.
    if (HumanFits(position)) lastClearPosition=position;
  }
  private bool TryRestorePosition(out Vector3 safe) {
    safe=lastClearPosition; if (HumanFits(safe)) return true;
    safe=entryPosition; if (HumanFits(safe)) return true;
    // The fallbacks, in order, are eight points at 45° steps on a .75 m ring raised .5 m, then
    // points straight up at .5, 1, 1.5 and 2 m. Unlike the first two candidates, each one also
    // needs a clear sweep from the body.
    for (int i=0;i<12;i++) {
      float angle=i*Mathf.PI*.25f;
      var offset=i<8?new Vector3(Mathf.Cos(angle)*.75f,.5f,Mathf.Sin(angle)*.75f):Vector3.up*((i-7)*.5f);
      safe=body.position+offset;
      if (HumanFits(safe) && !body.SweepTest(offset.normalized,out _,offset.magnitude,QueryTriggerInteraction.Ignore)) return true;
    }
    return false;
  }
  private void RestoreCapsule(bool relocate) {
    if (!capsule) return;
    // Relocation happens only for a local, living, free player whose human capsule does not fit
    // where it is.
    if (relocate && player && player==Player.m_localPlayer && body && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.InIntro() && !player.IsAttached() && !HumanFits(body.position) && TryRestorePosition(out var safe)) {
      // Move to a place where the human capsule fits.
      body.position=safe; player.transform.position=safe; body.linearVelocity=Vector3.zero; GroundTouch(player)=1;
    }
    // Restore the local capsule object even if its player/rigidbody was already destroyed.
    capsule.radius=oldRadius; capsule.height=oldHeight; capsule.center=oldCenter; capsule.direction=oldCapsuleDirection;
  }
  internal void ForceLanding() { takeoff=false; if (flying) landing=true; }
  internal bool End(bool effect, bool relocate = true) {
    if (active) {
      // Tools mode never shrank the capsule, so it needs no fit check.
      if (relocate && !tools && player==Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.InIntro() && !HumanFits(body.position)) {
        // Stay a bird on the ground while no nearby place fits the human capsule.
        if (!TryRestorePosition(out _)) { body.useGravity = true; flying = takeoff = landing = false; return false; }
      }
      // Drop any pending jump confirmation.
      jumpInput=default;
      RestoreCapsule(relocate);
      foreach (var pair in renderers) if (pair.Key) pair.Key.forceRenderingOff=pair.Value;
      foreach (var pair in lights) if (pair.Key) pair.Key.enabled=pair.Value;
      if (player && player==Player.m_localPlayer) {
        if (body) { body.useGravity=oldGravity; body.collisionDetectionMode=oldCollision; }
        // Fall tracking is reset, so the time spent flying does not count as a fall.
        player.m_eye.localPosition=oldEye; AirAltitude(player)=player.transform.position.y; FallTimer(player)=0;
      }
      if (effect&&player&&!player.IsDead()) Puff(player.transform.position+Vector3.up*.5f);
    }
    // These resets also run when the bird was never active, so a half-finished Begin is cleaned up
    // too.
    active=flying=takeoff=landing=sprinting=false; airspeed=0; sprintInput=default;
    renderers.Clear(); lights.Clear();
    if (modelRoot) { modelRoot.SetActive(false); Destroy(modelRoot); }
    modelRoot=null; return true;
  }
  /// <summary>
  /// With relocation off, End cannot refuse, so teardown always completes.
  /// </summary>
  private void OnDestroy() { End(false,false); }
  internal static void Puff(Vector3 position) {
    var ravenEffect=ZNetScene.instance?ZNetScene.instance.GetPrefab("vfx_raven_despawn"):null;
    var ravenRenderer=ravenEffect?ravenEffect.GetComponentInChildren<ParticleSystemRenderer>(true):null;
    // Without the raven effect's material, no puff is made.
    if (!ravenRenderer||!ravenRenderer.sharedMaterial) return;
    // Build one short feather burst with the raven effect's particle material.
    var burst=new GameObject("Bird feather puff");
    burst.transform.position=position;
    // A new particle system may already be playing, and its duration can be set only while it is
    // stopped.
    var particles=burst.AddComponent<ParticleSystem>(); particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    var renderer=particles.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=ravenRenderer.sharedMaterial;
    // Particles live 0.55 s.
    var main=particles.main; main.loop=false; main.duration=.3f; main.startLifetime=.55f; main.startSpeed=.35f;
    main.startSize=.06f; main.startColor=new Color(.65f,.68f,.72f,.3f); main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=12;
    // One burst of 9 particles at time zero and no continuous emission.
    var emission=particles.emission; emission.rateOverTime=0; emission.SetBursts(new[]{new ParticleSystem.Burst(0,9)});
    var shape=particles.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=.3f;
    var color=particles.colorOverLifetime; color.enabled=true;
    var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.gray,0),new GradientColorKey(Color.gray,1)},new[]{new GradientAlphaKey(.3f,0),new GradientAlphaKey(0,1)});
    color.color=gradient;
    particles.Play();
    // The object is destroyed after 1.2 s, which outlasts the 0.3 s duration plus the 0.55 s
    // lifetime.
    Destroy(burst,1.2f);
  }
}
