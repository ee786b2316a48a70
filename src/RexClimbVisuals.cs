/*
 * Drives how a climbing character looks, separately from the climbing itself. Update passes
 * sprint-style parameters to the animator while climbing. LateUpdate turns the model so that it
 * stands out from the wall and moves it, blending in and out over a short time. Whenever the blend
 * is at zero it records the model's grounded pose relative to the body, and that pose becomes the
 * base of the wall pose. It also finds the sprint particle systems and the sprint loop sound by
 * name, keeps the particles playing during a climb, and runs its own copy of the sound with start
 * and stop delays so it does not overlap the game's copy.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RexClimb {
    // Runs late so the pose set here is applied after the game's own animation and model updates.
    [DefaultExecutionOrder(10000)]
    public class RexClimbVisuals : MonoBehaviour {
        // Time to blend into and out of the wall pose.
        private const float BlendInTime = 0.12f;
        /// <summary>
        /// At 0.12 s, blend moves 1/0.12 ≈ 8.33 per second, so at 60 fps each step is about 0.139
        /// and a full transition takes roughly 8 frames.
        /// </summary>
        private const float BlendOutTime = 0.12f;
        /// <summary>
        /// The copy starts only once both the wanted time and the time the game's own sound has
        /// been off pass this value.
        /// </summary>
        private const float SoundStartDelay = 0.2f;   // delay before starting our sprint sound copy
        private const float SoundStopDelay = 0.35f;   // how long climbing must be off before our copy stops

        // The rest pose is only captured while the model is tilted less than this against the body.
        // Poses with more tilt than this keep the captured orientation.
        private const float RestMaxTilt = 20f;
        /// <summary>
        /// Matched by exact name, first inside the model hierarchy and then inside the whole body
        /// hierarchy.
        /// </summary>
        private const string SoundObjectName = "SprintLoopSound";

        /// <summary>
        /// Each name keeps only the first particle system with exactly that name, and names are
        /// searched in this order.
        /// </summary>
        private static readonly string[] ParticleNames = { "Debris", "Dust", "Roots" };
        /// <summary>
        /// Filled once from the animator, so SetBool and SetFloat skip any parameter the controller
        /// lacks.
        /// </summary>
        private readonly HashSet<string> animParams = new HashSet<string>();

        private CharacterBody body;
        private CharacterMotor motor;
        private RexClimbBehavior climb;
        private Animator animator;

        /// <summary>
        /// 0 means the model keeps its normal pose and 1 means it is fully in the wall pose; it
        /// moves linearly between the two.
        /// </summary>
        private float blend;
        /// <summary>
        /// Kept after wall contact ends, so the blend-out still has a direction to rotate from.
        /// </summary>
        private Vector3 lastNormal = Vector3.up;
        private Vector3 restOffset;           // model position relative to body, while grounded
        private Quaternion restRot = Quaternion.identity;
        /// <summary>
        /// Lets the first grounded frame capture a rest pose even when the model is tilted.
        /// </summary>
        private bool haveRest;
        /// <summary>
        /// Starts true, so the first LateUpdate writes normalizeToFloor only if the debug setting
        /// differs from true.
        /// </summary>
        private bool lastFloorAlign = true;

        private GameObject sprintSound;       // the real one, under the model transform
        private GameObject soundClone;        // detached copy, ours to play
        /// <summary>
        /// Empty until caching finishes, so the loops over it do nothing before then.
        /// </summary>
        private ParticleSystem[] sprintParticles = new ParticleSystem[0];
        private bool effectsCached;
        /// <summary>
        /// Counts only frames where caching runs with a model present.
        /// </summary>
        private float cacheTimer;

        private Transform rootsTf;
        private Vector3 rootsRestLocalPos;
        private Quaternion rootsRestLocalRot = Quaternion.identity;
        /// <summary>
        /// Set when LateUpdate displaces the Roots transform, so its rest pose is restored only
        /// once after the blend reaches zero.
        /// </summary>
        private bool rootsMoved;

        /// <summary>
        /// Holds only the systems this class started, so stopping them leaves alone any the game
        /// was already playing.
        /// </summary>
        private readonly List<ParticleSystem> startedParticles = new List<ParticleSystem>();
        private bool wasEnforcing;
        /// <summary>
        /// Seconds the copy has been wanted, seconds it has not been wanted, and seconds the game's
        /// own sound object has been inactive.
        /// </summary>
        private float soundActiveTime, soundInactiveTime, gameOffTime;

        private bool Active => climb && climb.IsClimbing && ClimbDebug.VisualsEnabled;

        /// <summary>
        /// The motor is not fetched here; EnforceEffects looks it up when it first needs it.
        /// </summary>
        private void Awake() {
            body = GetComponent<CharacterBody>();
            climb = GetComponent<RexClimbBehavior>();
        }

        /// <summary>
        /// Runs again each time it is called until an animator is found, then returns at once.
        /// </summary>
        private void FindAnimator() {
            if (animator || !body || !body.modelLocator || !body.modelLocator.modelTransform) {
                return;
            }
            animator = body.modelLocator.modelTransform.GetComponentInChildren<Animator>();
            if (!animator) {
                return;
            }
            foreach (AnimatorControllerParameter p in animator.parameters) {
                animParams.Add(p.name);
            }
            Debug.Log("[RexClimb] Animator parameters: " + string.Join(", ", animParams));
        }

        private void SetBool(string name, bool value) {
            if (animParams.Contains(name)) animator.SetBool(name, value);
        }

        private void SetFloat(string name, float value) {
            if (animParams.Contains(name)) animator.SetFloat(name, value);
        }

        /// <summary>
        /// Runs every frame until it commits. After 3 s without finding all three particle systems
        /// and the sound, it caches whatever it found, which can mean fewer particles or no sound.
        /// Once effectsCached is set it never searches again.
        /// </summary>
        private void CacheEffects() {
            if (effectsCached) {
                return;
            }
            if (!body.modelLocator || !body.modelLocator.modelTransform) {
                return;
            }
            cacheTimer += Time.deltaTime;
            Transform model = body.modelLocator.modelTransform;

            var particles = new List<ParticleSystem>();
            ParticleSystem[] all = model.GetComponentsInChildren<ParticleSystem>(true);
            foreach (string name in ParticleNames) {
                foreach (ParticleSystem ps in all) {
                    if (ps.name == name) {
                        particles.Add(ps);
                        break;
                    }
                }
            }

            GameObject sound = null;
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) {
                if (t.name == SoundObjectName) {
                    sound = t.gameObject;
                    break;
                }
            }
            if (!sound) {
                // Fall back to searching the whole body hierarchy.
                foreach (Transform t in transform.GetComponentsInChildren<Transform>(true)) {
                    if (t.name == SoundObjectName) {
                        sound = t.gameObject;
                        break;
                    }
                }
            }

            // Counts as a full find only with all three particle names matched and a sound object
            // present.
            bool found = particles.Count == ParticleNames.Length && sound;
            if (!found && cacheTimer < 3f) {
                return;   // not found yet; keep trying for up to 3 s
            }
            sprintParticles = particles.ToArray();
            sprintSound = sound;
            if (sound) {
                // The copy goes under the same parent as the original and stays inactive until
                // UpdateSound turns it on.
                soundClone = Instantiate(sound, sound.transform.parent);
                soundClone.name = "RexClimbSprintSound";
                soundClone.SetActive(false);
            }
            foreach (ParticleSystem ps in sprintParticles) {
                // Records the Roots system's local pose from caching time as the rest pose that
                // LateUpdate resets it to.
                if (ps && ps.name == "Roots") {
                    rootsTf = ps.transform;
                    rootsRestLocalPos = rootsTf.localPosition;
                    rootsRestLocalRot = rootsTf.localRotation;
                }
            }
            effectsCached = true;
            Debug.Log($"[RexClimb] Cached effects: {particles.Count} of {ParticleNames.Length} particle systems, sound object {(sound ? "found" : "NOT found")}, sound copy {(soundClone ? "created" : "NOT created")}");
        }

        /// <summary>
        /// Called every LateUpdate. While on, it keeps the cached particles playing when
        /// ForceParticles is set. The off branch does its work only on the first frame after
        /// enforcing stops.
        /// </summary>
        private void EnforceEffects(bool on) {
            if (!effectsCached) {
                return;
            }
            if (on) {
                if (ClimbDebug.ForceParticles) {
                    foreach (ParticleSystem ps in sprintParticles) {
                        // Skips inactive systems and ones already playing, so only systems started
                        // here go into startedParticles.
                        if (ps && ps.gameObject.activeInHierarchy && !ps.isPlaying) {
                            ps.Play();
                            if (!startedParticles.Contains(ps)) {
                                startedParticles.Add(ps);
                            }
                        }
                    }
                }
                wasEnforcing = true;
                return;
            }
            // Checked every frame from climbing to not climbing, so this catches whichever
            // transition it is without the behavior having to report anything.
            if (!wasEnforcing) {
                return;
            }
            wasEnforcing = false;
            if (!motor) {
                motor = body.characterMotor;
            }
            // If the character is sprinting on the ground when the climb ends, the started
            // particles keep playing, since sprinting would show them anyway.
            bool sprintingOnGround = body.isSprinting && motor && motor.isGrounded;
            if (!sprintingOnGround) {
                foreach (ParticleSystem ps in startedParticles) {
                    if (ps) {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }
            startedParticles.Clear();
        }

        /// <summary>
        /// Hysteresis on a timer. For example, with ForceSound set and the game's sound off, the
        /// copy turns on once both timers pass 0.2 s. It then stays on until the game's sound turns
        /// on, or until it has been unwanted for 0.35 s.
        /// </summary>
        private void UpdateSound(bool active) {
            if (!effectsCached || !soundClone) {
                return;
            }
            float dt = Time.deltaTime;
            bool shouldOn = active && ClimbDebug.ForceSound;
            // The game's sound counts as on when its object is active itself, whatever its parents
            // are.
            bool gameSoundOn = sprintSound && sprintSound.activeSelf;
            if (shouldOn) {
                soundActiveTime += dt;
                soundInactiveTime = 0f;
            } else {
                soundInactiveTime += dt;
                soundActiveTime = 0f;
            }
            if (gameSoundOn) {
                gameOffTime = 0f;
            } else {
                gameOffTime += dt;
            }
            bool isOn = soundClone.activeSelf;
            bool want = isOn ? (!gameSoundOn && soundInactiveTime < SoundStopDelay)
                             : (soundActiveTime > SoundStartDelay && gameOffTime > SoundStartDelay);
            if (want != isOn) {
                soundClone.SetActive(want);
            }
        }

        /// <summary>
        /// Caching and the debug dump run even when not climbing; the animator is driven only while
        /// Active.
        /// </summary>
        private void Update() {
            if (!body || !climb) {
                return;
            }
            CacheEffects();
            if (ClimbDebug.DumpRequested) {
                ClimbDebug.DumpRequested = false;
                Dump();
            }
            if (!Active) {
                return;
            }
            FindAnimator();
            if (!animator) {
                return;
            }
            // Clear the airborne params and feed the cycle speed.
            SetBool("isGrounded", true);
            SetBool("isMoving", true);
            SetBool("isSprinting", true);
            SetFloat("forwardSpeed", body.moveSpeed);
            SetFloat("rightSpeed", 0f);
        }

        /// <summary>
        /// Runs after the game's model updates, so the pose set here is the one that renders.
        /// </summary>
        private void LateUpdate() {
            if (!body || !climb || !body.modelLocator || !body.modelLocator.modelTransform) {
                return;
            }
            if (ClimbDebug.FloorAlign != lastFloorAlign) {
                body.modelLocator.normalizeToFloor = ClimbDebug.FloorAlign;
                lastFloorAlign = ClimbDebug.FloorAlign;
            }
            Transform model = body.modelLocator.modelTransform;
            Quaternion bodyRot = transform.rotation;
            Vector3 bodyPos = transform.position;
            bool active = Active;
            // The wall pose needs both an active climb and current wall contact; without contact
            // it blends out.
            bool onWall = active && climb.WallContact;
            if (onWall) {
                lastNormal = climb.WallNormal;
            }
            EnforceEffects(active);
            UpdateSound(active);

            float target = onWall ? 1f : 0f;
            // Picks the in or out rate depending on direction, so the two times can be tuned
            // apart.
            float speed = target > blend ? 1f / BlendInTime : 1f / BlendOutTime;
            blend = Mathf.MoveTowards(blend, target, speed * Time.deltaTime);

            // At zero blend the model is left as the game placed it. Its offset and rotation
            // relative to the body are stored as the rest pose.
            if (blend <= 0f) {
                Quaternion invBody = Quaternion.Inverse(bodyRot);
                Quaternion rel = invBody * model.rotation;
                float tilt = Vector3.Angle(rel * Vector3.up, Vector3.up);
                // A model tilted, say, 30° from body up keeps the previous rest pose, so a
                // slope-aligned frame does not become the base.
                if (!haveRest || tilt < RestMaxTilt) {
                    restOffset = invBody * (model.position - bodyPos);
                    restRot = rel;
                    haveRest = true;
                }
                if (rootsMoved && rootsTf) {
                    rootsTf.localPosition = rootsRestLocalPos;
                    rootsTf.localRotation = rootsRestLocalRot;
                    rootsMoved = false;
                }
                return;
            }

            Vector3 n = lastNormal;
            // World up projected onto the wall plane gives the direction up the wall. For a
            // floor-like or ceiling-like normal this is near zero and the method returns, leaving
            // the model unposed that frame.
            Vector3 vertical = Vector3.ProjectOnPlane(Vector3.up, n);
            if (vertical.sqrMagnitude < 0.001f) {
                return;
            }
            vertical.Normalize();
            Vector3 finalNormal = ClimbDebug.Flip ? -n : n;
            Quaternion spin = Quaternion.AngleAxis(90f * ClimbDebug.SpinSteps, Vector3.up);
            // Forward points up the wall and up points out from the wall (or into it when Flip is
            // set). SpinSteps turns this in 90° steps about its up axis before the rest rotation
            // is applied.
            Quaternion wallRot = (Quaternion.LookRotation(vertical, finalNormal) * spin) * restRot;

            Quaternion desiredRot = Quaternion.Slerp(bodyRot * restRot, wallRot, blend);
            // Puts the rest offset in the model's own frame so it rotates with the model. At blend
            // 0 this gives back exactly the grounded position, because
            // bodyRot*restRot*inverse(restRot)*restOffset is bodyRot*restOffset.
            Vector3 restLocal = Quaternion.Inverse(restRot) * restOffset;
            // WallOffset scales with blend, so for example 0.5 at blend 0.5 pushes the model 0.25
            // along the normal.
            Vector3 desiredPos = bodyPos + desiredRot * restLocal + n * (ClimbDebug.WallOffset * blend);
            model.SetPositionAndRotation(desiredPos, desiredRot);

            if (rootsTf) {
                // Reset to the rest pose every frame before applying changes, so rotations and
                // lifts do not add up across frames.
                rootsTf.localPosition = rootsRestLocalPos;
                rootsTf.localRotation = rootsRestLocalRot;
                int angleMode = ClimbDebug.RootsAngle;
                // Only past half blend. Mode 1 turns +90° about the normal, mode 2 turns +90°
                // about the horizontal axis along the wall, and mode 3 turns −90° about the
                // normal; any other nonzero mode leaves the rotation unchanged.
                if (angleMode != 0 && blend > 0.5f) {
                    Vector3 across = Vector3.Cross(Vector3.up, n);
                    if (across.sqrMagnitude > 0.001f) {
                        across.Normalize();
                        Quaternion turn = Quaternion.identity;
                        if (angleMode == 1) turn = Quaternion.AngleAxis(90f, n);
                        else if (angleMode == 2) turn = Quaternion.AngleAxis(90f, across);
                        else if (angleMode == 3) turn = Quaternion.AngleAxis(-90f, n);
                        rootsTf.rotation = turn * rootsTf.rotation;
                    }
                }
                // The lift moves the Roots system out from the wall in proportion to the blend.
                rootsTf.position += n * (ClimbDebug.RootsLift * blend);
                rootsMoved = true;
            }
        }

        /// <summary>
        /// Logs the state of the animator, particles, sound and ModelLocator in one message. It
        /// calls FindAnimator so it works even before any climb.
        /// </summary>
        private void Dump() {
            FindAnimator();
            var sb = new StringBuilder();
            sb.AppendLine($"[RexClimb] DUMP (climbing = {climb.IsClimbing})");
            if (animator) {
                foreach (AnimatorControllerParameter p in animator.parameters) {
                    string v = "";
                    // Only bool, float and int parameters get a value; other types are listed with
                    // an empty value.
                    if (p.type == AnimatorControllerParameterType.Bool) v = animator.GetBool(p.name).ToString();
                    else if (p.type == AnimatorControllerParameterType.Float) v = animator.GetFloat(p.name).ToString("F2");
                    else if (p.type == AnimatorControllerParameterType.Int) v = animator.GetInteger(p.name).ToString();
                    sb.AppendLine($"  param {p.name} = {v}");
                }
                foreach (AnimatorClipInfo c in animator.GetCurrentAnimatorClipInfo(0)) {
                    sb.AppendLine($"  clip(layer 0) {c.clip.name} weight {c.weight.ToString("F2")}");
                }
            }
            if (body.modelLocator && body.modelLocator.modelTransform) {
                foreach (ParticleSystem ps in body.modelLocator.modelTransform.GetComponentsInChildren<ParticleSystem>(true)) {
                    sb.AppendLine($"  particles {ps.name} active={ps.gameObject.activeInHierarchy} playing={ps.isPlaying}");
                }
            }
            if (sprintSound) {
                sb.AppendLine($"  game SprintLoopSound active={sprintSound.activeSelf} parent={(sprintSound.transform.parent ? sprintSound.transform.parent.name : "none")}");
                foreach (Component c in sprintSound.GetComponents<Component>()) {
                    if (c != null) sb.AppendLine($"    component {c.GetType().FullName}");
                }
            }
            if (soundClone) {
                sb.AppendLine($"  our sound copy active={soundClone.activeSelf}");
            }
            sb.AppendLine($"  move speed = {body.moveSpeed.ToString("F1")}, wall offset = {ClimbDebug.WallOffset.ToString("F1")}, roots lift = {ClimbDebug.RootsLift.ToString("F1")}, roots angle = {ClimbDebug.RootsAngle}");
            if (body.modelLocator) {
                Transform model = body.modelLocator.modelTransform;
                if (model) {
                    sb.AppendLine($"  model {model.name} parent={(model.parent ? model.parent.name : "none (detached)")} localEuler={model.localEulerAngles.ToString("F0")} tiltVsBodyUp={Vector3.Angle(model.up, transform.up).ToString("F0")}");
                }
                // Uses reflection to list every public instance bool, float or int field of
                // ModelLocator. A failed read is swallowed and printed as an empty value.
                foreach (System.Reflection.FieldInfo f in typeof(ModelLocator).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                    if (f.FieldType == typeof(bool) || f.FieldType == typeof(float) || f.FieldType == typeof(int)) {
                        object v = null;
                        try { v = f.GetValue(body.modelLocator); } catch { }
                        sb.AppendLine($"  ModelLocator.{f.Name} = {v}");
                    }
                }
            }
            Debug.Log(sb.ToString());
        }
    }
}
