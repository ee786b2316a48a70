/*
 * Adds wall climbing to REX bodies through a BepInEx plugin. The plugin subscribes to the game's
 * global body-start event and attaches the climb behavior and a visuals component to each body
 * whose name starts with TreebotBody. Its Update loop edits the shared static values in ClimbDebug
 * from function keys. On the machine with authority, RexClimbBehavior sphere-casts for a steep
 * surface each physics tick while the player sprints with move input, then sets the motor velocity
 * along the wall until sprint is released, jump is pressed, the wall is lost or progress stalls.
 * Elsewhere it writes no velocity and only infers the climb state from observed motion.
 */
using BepInEx;
using UnityEngine;
using RoR2;

namespace RexClimb
{
    /// <summary>
    /// Mutable static tuning state shared by every REX in the process, changed at runtime by the
    /// plugin's key handler.
    /// </summary>
    public static class ClimbDebug
    {
        public static bool VisualsEnabled = true;
        public static bool ForceParticles = true;
        public static bool ForceSound = true;
        public static bool FloorAlign = true;
        /// <summary>
        /// Off by default, unlike the other toggles.
        /// </summary>
        public static bool Flip = false;
        public static int SpinSteps = 3;
        public static float WallOffset = 0.4f;
        public static float RootsLift = 0.9f;
        /// <summary>
        /// Cycled through 0 to 3 by F12.
        /// </summary>
        public static int RootsAngle = 2;
        /// <summary>
        /// Set to true by F10; nothing in the key handler ever clears it.
        /// </summary>
        public static bool DumpRequested = false;
    }

    [BepInPlugin("Dordenix.rexclimb", "RexClimb", "0.8.1")]
    public class RexClimbPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("RexClimb 0.8.1 loaded. Keys: F1/F2 vine lift, F12 vine angle, F3 floor tilt, F4 particles, F5 visuals, F6 flip, F7 spin, F8/F9 offset, F10 dump, F11 sound");
            // The event is static, so the handler is removed again in OnDestroy to keep the event
            // from holding on to a destroyed plugin.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        private void OnDestroy()
        {
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                // There is no clamp, so repeated presses drive the lift below zero. Float steps
                // accumulate small errors, which the one-decimal log format hides.
                ClimbDebug.RootsLift -= 0.1f;
                Debug.Log("[RexClimb] RootsLift: " + ClimbDebug.RootsLift.ToString("F1"));
            }
            if (Input.GetKeyDown(KeyCode.F2))
            {
                ClimbDebug.RootsLift += 0.1f;
                Debug.Log("[RexClimb] RootsLift: " + ClimbDebug.RootsLift.ToString("F1"));
            }
            if (Input.GetKeyDown(KeyCode.F12))
            {
                // Wraps modulo 4, so the angle index is always 0 to 3.
                ClimbDebug.RootsAngle = (ClimbDebug.RootsAngle + 1) % 4;
                Debug.Log("[RexClimb] RootsAngle: " + ClimbDebug.RootsAngle.ToString());
            }
            if (Input.GetKeyDown(KeyCode.F3))
            {
                ClimbDebug.FloorAlign = !ClimbDebug.FloorAlign;
                Debug.Log("[RexClimb] Tilt model to the floor (game default is True): " + ClimbDebug.FloorAlign.ToString());
            }
            if (Input.GetKeyDown(KeyCode.F4))
            {
                ClimbDebug.ForceParticles = !ClimbDebug.ForceParticles;
                Debug.Log("[RexClimb] Force particles: " + ClimbDebug.ForceParticles.ToString());
            }
            if (Input.GetKeyDown(KeyCode.F5))
            {
                ClimbDebug.VisualsEnabled = !ClimbDebug.VisualsEnabled;
                Debug.Log("[RexClimb] Visuals enabled: " + ClimbDebug.VisualsEnabled.ToString());
            }
            if (Input.GetKeyDown(KeyCode.F6))
            {
                ClimbDebug.Flip = !ClimbDebug.Flip;
                Debug.Log("[RexClimb] Flip: " + ClimbDebug.Flip.ToString());
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // Wraps modulo 4, giving quarter turns. For example, 3 becomes 0 on the next press
                // and is logged as 0 degrees.
                ClimbDebug.SpinSteps = (ClimbDebug.SpinSteps + 1) % 4;
                Debug.Log("[RexClimb] Spin: " + (ClimbDebug.SpinSteps * 90).ToString() + " degrees");
            }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                // Like RootsLift, this is unbounded in both directions.
                ClimbDebug.WallOffset -= 0.1f;
                Debug.Log("[RexClimb] WallOffset: " + ClimbDebug.WallOffset.ToString("F1"));
            }
            if (Input.GetKeyDown(KeyCode.F9))
            {
                ClimbDebug.WallOffset += 0.1f;
                Debug.Log("[RexClimb] WallOffset: " + ClimbDebug.WallOffset.ToString("F1"));
            }
            if (Input.GetKeyDown(KeyCode.F10))
            {
                ClimbDebug.DumpRequested = true;
            }
            if (Input.GetKeyDown(KeyCode.F11))
            {
                ClimbDebug.ForceSound = !ClimbDebug.ForceSound;
                Debug.Log("[RexClimb] Climb sound: " + ClimbDebug.ForceSound.ToString());
            }
        }

        private void OnBodyStart(CharacterBody body)
        {
            // A prefix match also accepts instantiated copies whose names carry a suffix. The
            // component check stops a second pair from being added if the event fires again for
            // the same body.
            if (body.name.StartsWith("TreebotBody") && body.GetComponent<RexClimbBehavior>() == null)
            {
                body.gameObject.AddComponent<RexClimbBehavior>();
                body.gameObject.AddComponent<RexClimbVisuals>();
                Debug.Log("[RexClimb] Attached to REX");
            }
        }
    }

    /// <summary>
    /// Drives the climb on the authoritative copy and infers it on remote copies. The state is
    /// exposed through IsClimbing, WallNormal and WallContact.
    /// </summary>
    public class RexClimbBehavior : MonoBehaviour
    {
        private const float CheckDistance = 2f;
        private const float CheckRadius = 0.35f;
        /// <summary>
        /// Surface angles are measured between the hit normal and world up. The 50 to 100 degree
        /// band accepts steep slopes, vertical walls and slight overhangs. Anything flatter is only
        /// reported as shallow, and anything steeper is ignored.
        /// </summary>
        private const float MinWallAngle = 50f;
        private const float MaxWallAngle = 100f;

        /// <summary>
        /// Vertical offsets from the body position for the three sphere casts, so one wall normal
        /// is averaged over the body's height.
        /// </summary>
        private static readonly float[] ProbeHeights = new float[] { -0.6f, 0.0f, 0.6f };

        private const float ClimbSpeedMultiplier = 1.0f;
        private const float LateralSpeedMultiplier = 0.8f;
        /// <summary>
        /// Upward speed added when the climb factor is near zero, so a body looking off the wall
        /// slides rather than drops.
        /// </summary>
        private const float HoldBias = 0.5f;
        /// <summary>
        /// Constant push into the wall that keeps the motor in contact with the surface.
        /// </summary>
        private const float StickSpeed = 2f;

        private const float GraceDistance = 0.8f;
        private const float MinGraceTime = 0.06f;
        private const float MaxGraceTime = 0.3f;
        private const float VisualGraceTime = 0.05f;

        private const float LedgeUpSpeed = 4f;
        private const float LedgeMaxForwardSpeed = 10f;
        private const float JumpOffSpeed = 12f;
        private const float JumpOffUpSpeed = 14f;
        private const float ReattachDelay = 0.4f;
        /// <summary>
        /// Rate of the exponential blend toward each newly sampled wall normal. It is frame-rate
        /// independent because the blend uses 1 - exp(-rate * dt).
        /// </summary>
        private const float NormalSmoothing = 12f;

        // No-progress release. If the body is sprinting but barely moves for a
        // sustained moment during a climb, the motor is constantly hitting an
        // obstruction (a rail, an overhang, uneven rock), and letting the body
        // keep hammering the same blocked direction is what causes the jitter.
        // Releasing the body lets it reset and get a clean sight of
        // the real surface instead of fighting a constraint the motor can't satisfy.
        private const float BlockedProgressFraction = 0.2f;
        private const float BlockedTime = 0.4f;
        private const float BlockedReattachDelay = 0.6f;

        private CharacterBody body;
        private CharacterMotor motor;

        private bool isClimbing;
        private Vector3 wallNormal;
        private float timeSinceWall;
        private float reattachTimer;
        private float slopeLogTimer;
        private float lastLoggedSlope = -100f;
        private Vector3 lastPos;
        private bool hasLastPos;
        private float blockedTimer;
        private float lastUpFactor;
        private float lastCommandSpeed;
        private Vector3 lastCommandDir;

        public bool IsClimbing => isClimbing;
        public Vector3 WallNormal => wallNormal;
        /// <summary>
        /// True only while climbing and within 0.05 s of the last successful probe. This is much
        /// tighter than the grace period that actually ends the climb.
        /// </summary>
        public bool WallContact => isClimbing && timeSinceWall < VisualGraceTime;

        private float GraceTime
        {
            get
            {
                // Hand off to fall/jump-off exactly when REX would detach naturally.
                // Grace only needs to cover the gap until the next sphere cast refreshes
                // the normal, so it scales down with speed (high = tiny) and has a
                // fixed lower bound to absorb OS timer jitter.
                float speed = Mathf.Max(body.moveSpeed * ClimbSpeedMultiplier, 1f);
                // With a speed floor of 1, the division can never reach zero or go negative.
                // Example: moveSpeed 7 gives 0.8 / 7 = 0.114 s. Speed 20 gives 0.04, raised to
                // 0.06. Speed 2 gives 0.4, cut to 0.3.
                return Mathf.Clamp(GraceDistance / speed, MinGraceTime, MaxGraceTime);
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnDisable()
        {
            // Prevents a re-enabled component from resuming a stale climb.
            isClimbing = false;
        }

        /// <summary>
        /// Casts three spheres of radius 0.35, one per probe height, starting 0.3 behind the body
        /// along dir and reaching 2.3 ahead. Only the world layer is hit and triggers are ignored.
        /// Normals inside the wall band are summed, and the normalized sum is the averaged wall
        /// normal. The steepest too-flat hit is reported in shallowAngle even when the method
        /// returns false.
        /// </summary>
        private bool ProbeWall(Vector3 dir, out Vector3 normal, out float shallowAngle)
        {
            normal = Vector3.zero;
            shallowAngle = 0f;
            Vector3 sum = Vector3.zero;
            int hits = 0;
            Vector3 pos = transform.position;
            for (int i = 0; i < ProbeHeights.Length; i++)
            {
                if (Physics.SphereCast(pos + Vector3.up * ProbeHeights[i] - dir * 0.3f, CheckRadius, dir, out RaycastHit hit, 2.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    float angle = Vector3.Angle(hit.normal, Vector3.up);
                    if (angle >= MinWallAngle && angle <= MaxWallAngle)
                    {
                        sum += hit.normal;
                        hits++;
                    }
                    else if (angle < MinWallAngle && angle > shallowAngle)
                    {
                        shallowAngle = angle;
                    }
                }
            }
            // Opposing normals can cancel to a near-zero sum, and normalizing that vector would
            // give no usable direction, so it counts as no wall.
            if (hits == 0 || sum.sqrMagnitude < 0.001f)
            {
                return false;
            }
            normal = sum.normalized;
            return true;
        }

        private void FixedUpdate()
        {
            if (!body)
            {
                return;
            }

            if (!motor)
            {
                // The motor is looked up again on every tick until it is found.
                motor = body.characterMotor;
            }

            if (!body.hasEffectiveAuthority)
            {
                // Non-authoritative copies never write motor velocity. They only estimate the
                // climb state for the public readings.
                InferRemote();
                return;
            }

            if (!motor || !body.inputBank)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            if (reattachTimer > 0f)
            {
                reattachTimer -= dt;
            }
            if (slopeLogTimer > 0f)
            {
                slopeLogTimer -= dt;
            }

            // Climbing requires both sprinting and non-trivial move input, and losing either ends
            // an active climb.
            bool wantsClimb = body.isSprinting && body.inputBank.moveVector.sqrMagnitude > 0.01f;

            bool detected = false;
            Vector3 detectedNormal = Vector3.zero;
            float detectedShallow = 0f;
            if (wantsClimb && (isClimbing || reattachTimer <= 0f))
            {
                if (isClimbing)
                {
                    // While climbing, the cast goes straight into the current wall. If a tilted
                    // normal makes that cast miss, a horizontal retry into the wall follows.
                    detected = ProbeWall(-wallNormal, out detectedNormal, out detectedShallow);
                    if (!detected)
                    {
                        Vector3 flat = -wallNormal;
                        flat.y = 0f;
                        if (flat.sqrMagnitude > 0.001f)
                        {
                            detected = ProbeWall(flat.normalized, out detectedNormal, out detectedShallow);
                        }
                    }
                }
                else
                {
                    // A new climb is looked for only in the flattened move direction, falling back
                    // to the flattened aim direction. It is also skipped while the reattach delay
                    // from a jump, ledge hop or release is still counting down.
                    Vector3 aim = body.inputBank.moveVector;
                    aim.y = 0f;
                    if (aim.sqrMagnitude < 0.001f)
                    {
                        aim = body.inputBank.aimDirection;
                        aim.y = 0f;
                    }
                    if (aim.sqrMagnitude > 0.001f)
                    {
                        detected = ProbeWall(aim.normalized, out detectedNormal, out detectedShallow);
                    }
                }
            }
            if (detected)
            {
                if (isClimbing)
                {
                    // Example with a 0.02 s step: k = 1 - exp(-0.24), which is about 0.21, so each
                    // tick moves the normal about a fifth of the way to the new sample. The first
                    // contact instead snaps to it directly.
                    float k = 1f - Mathf.Exp(-NormalSmoothing * dt);
                    wallNormal = Vector3.Slerp(wallNormal, detectedNormal, k).normalized;
                }
                else
                {
                    wallNormal = detectedNormal;
                }
            }

            if (!detected && !isClimbing && wantsClimb && detectedShallow > 30f)
            {
                // The log is throttled to once per 0.5 s and skipped unless the angle differs by
                // more than 5 degrees from the last logged value.
                if (slopeLogTimer <= 0f && Mathf.Abs(detectedShallow - lastLoggedSlope) > 5f)
                {
                    Debug.Log("[RexClimb] Sprinting into a surface that is too shallow to climb. Angle: " + detectedShallow.ToString("F0"));
                    lastLoggedSlope = detectedShallow;
                    slopeLogTimer = 0.5f;
                }
            }

            if (detected)
            {
                timeSinceWall = 0f;
            }
            else
            {
                timeSinceWall += dt;
            }

            // Priority order: start on detection, stop without a ledge hop when the climb input is
            // released, jump off, then stop with a ledge hop once the wall has been missing longer
            // than GraceTime. The start branch sets isClimbing, so the climb block below runs in
            // that same tick.
            if (!isClimbing)
            {
                if (detected)
                {
                    StartClimb();
                }
            }
            else if (!wantsClimb)
            {
                StopClimb(false);
            }
            else if (body.inputBank.jump.justPressed)
            {
                JumpOff();
            }
            else if (timeSinceWall > GraceTime)
            {
                StopClimb(true);
            }

            if (isClimbing)
            {
                // No-progress check: compare how far the body actually moved this tick against
                // how far the commanded climb velocity said it should have moved. A rail or
                // uneven rock that the body is jammed against produces a large gap, which after
                // a moment is released rather than letting the body keep hammering the same wall.
                if (hasLastPos && lastCommandSpeed > 1f)
                {
                    // Only movement along the last commanded direction counts. The push into the
                    // wall was left out of that direction, so being pressed against the surface is
                    // not mistaken for progress.
                    float traveled = Vector3.Dot(transform.position - lastPos, lastCommandDir);
                    float expected = lastCommandSpeed * dt;
                    // Example: a commanded speed of 7 with a 0.02 s step expects 0.14 of travel,
                    // so less than 0.028 counts as blocked. Good ticks drain the timer twice as
                    // fast as blocked ticks fill it.
                    if (traveled < expected * BlockedProgressFraction)
                    {
                        blockedTimer += dt;
                    }
                    else
                    {
                        blockedTimer = Mathf.Max(0f, blockedTimer - dt * 2f);
                    }
                }
                else
                {
                    blockedTimer = Mathf.Max(0f, blockedTimer - dt * 2f);
                }

                lastPos = transform.position;
                hasLastPos = true;

                // The return skips ApplyClimb so the release velocity is not overwritten in this
                // tick.
                if (blockedTimer > BlockedTime)
                {
                    ReleaseBlocked();
                    return;
                }

                ApplyClimb();
            }
            else
            {
                // Clearing these on every non-climbing tick means a new climb always starts its
                // progress check fresh.
                hasLastPos = false;
                blockedTimer = 0f;
            }
        }

        private const float RemoteStartUpSpeed = 2f;
        private const float RemoteStartTime = 0.15f;
        private const float RemoteLostWallTime = 0.2f;
        private const float RemoteFallSpeedFactor = 1.3f;
        private Vector3 remoteLastPos;
        private bool remoteHasPos;
        private Vector3 remoteVel;
        private float remoteCandidateTimer;
        private float remoteNotSprintTimer;
        private const float RemoteStopSprintTime = 0.25f;

        /// <summary>
        /// Decides the climb state for a copy this machine does not control, using its observed
        /// transform motion and synced sprint and input state. The resulting isClimbing and
        /// wallNormal only feed the public readings.
        /// </summary>
        private void InferRemote()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f)
            {
                return;
            }

            Vector3 pos = transform.position;
            if (remoteHasPos)
            {
                // Smoothed velocity of the visible transform, used to spot the rise of a climb
                // and the fall that ends it.
                remoteVel = Vector3.Lerp(remoteVel, (pos - remoteLastPos) / dt, 0.3f);
            }
            remoteLastPos = pos;
            remoteHasPos = true;

            bool grounded = motor && motor.isGrounded;

            if (!isClimbing)
            {
                // A climb is inferred once an airborne, sprinting, rising body has faced a wall
                // for a short moment.
                if (grounded || !body.isSprinting || remoteVel.y < RemoteStartUpSpeed)
                {
                    remoteCandidateTimer = 0f;
                    return;
                }
                // The input bank may be absent here, so each lookup is guarded. The body's own
                // forward is the final fallback.
                Vector3 aim = body.inputBank ? body.inputBank.moveVector : Vector3.zero;
                aim.y = 0f;
                if (aim.sqrMagnitude < 0.001f)
                {
                    aim = body.inputBank ? body.inputBank.aimDirection : Vector3.zero;
                    aim.y = 0f;
                }
                if (aim.sqrMagnitude < 0.001f)
                {
                    aim = transform.forward;
                    aim.y = 0f;
                }
                if (aim.sqrMagnitude < 0.001f || !ProbeWall(aim.normalized, out Vector3 detectedNormal, out _))
                {
                    remoteCandidateTimer = 0f;
                    return;
                }
                remoteCandidateTimer += dt;
                wallNormal = detectedNormal;
                if (remoteCandidateTimer >= RemoteStartTime)
                {
                    isClimbing = true;
                    timeSinceWall = 0f;
                    remoteCandidateTimer = 0f;
                    remoteNotSprintTimer = 0f;
                    Debug.Log("[RexClimb] Remote REX climb inferred (isSprinting=" + body.isSprinting + ")");
                }
                return;
            }

            // This uses the same into-wall probe and horizontal retry as the authoritative path,
            // but the loss timeout is fixed at 0.2 s instead of the speed-based GraceTime.
            bool wallFound = ProbeWall(-wallNormal, out Vector3 corrected, out _);
            if (!wallFound)
            {
                Vector3 flat = -wallNormal;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.001f)
                {
                    wallFound = ProbeWall(flat.normalized, out corrected, out _);
                }
            }
            if (wallFound)
            {
                float k = 1f - Mathf.Exp(-NormalSmoothing * dt);
                wallNormal = Vector3.Slerp(wallNormal, corrected, k).normalized;
                timeSinceWall = 0f;
            }
            else
            {
                timeSinceWall += dt;
            }

            // Example: moveSpeed 7 counts a fall below -9.1 m/s as falling fast.
            bool fallingFast = remoteVel.y < -body.moveSpeed * RemoteFallSpeedFactor;
            if (body.isSprinting)
            {
                remoteNotSprintTimer = 0f;
            }
            else
            {
                // Sprint has to be off for more than 0.25 s in a row, so brief flickers in the
                // synced flag do not end the inferred climb.
                remoteNotSprintTimer += dt;
            }
            if (grounded || fallingFast || remoteNotSprintTimer > RemoteStopSprintTime || timeSinceWall > RemoteLostWallTime)
            {
                isClimbing = false;
                remoteCandidateTimer = 0f;
                Debug.Log("[RexClimb] Remote REX climb ended");
            }
        }

        private void StartClimb()
        {
            isClimbing = true;
            // These resets keep the first progress check from measuring against a stale position.
            // Setting lastUpFactor to 1 makes a wall lost right away still count as topping out.
            hasLastPos = false;
            blockedTimer = 0f;
            lastUpFactor = 1f;
            lastCommandSpeed = 0f;
            Debug.Log("[RexClimb] Climb started");
        }

        private void StopClimb(bool lostWall)
        {
            isClimbing = false;
            Debug.Log("[RexClimb] Climb ended" + (lostWall ? " (reached top or lost wall)" : ""));
            if (lostWall)
            {
                if (lastUpFactor > 0.3f)
                {
                    Vector3 forward = -wallNormal;
                    forward.y = 0f;
                    forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.zero;
                    // This is the ledge hop, given only when the last climb factor was above 0.3.
                    // The existing velocity is replaced by 4 m/s up plus horizontal speed toward
                    // the old wall, capped at 10. Example: moveSpeed 7 gives 7 forward and 4 up.
                    motor.velocity = Vector3.up * LedgeUpSpeed + forward * Mathf.Min(body.moveSpeed, LedgeMaxForwardSpeed);
                }
                // The short delay keeps the probe from grabbing the lip again right after the hop.
                reattachTimer = MaxGraceTime;
            }
        }

        private void JumpOff()
        {
            isClimbing = false;
            Debug.Log("[RexClimb] Jumped off wall");
            // Replaces the existing velocity with 12 m/s away from the wall and 14 m/s up.
            // Regrabbing is blocked for 0.4 s.
            motor.velocity = wallNormal * JumpOffSpeed + Vector3.up * JumpOffUpSpeed;
            reattachTimer = ReattachDelay;
        }

        private void ReleaseBlocked()
        {
            isClimbing = false;
            blockedTimer = 0f;
            hasLastPos = false;
            Debug.Log("[RexClimb] Climb blocked (no progress), releasing");
            // A 3 m/s push away from the surface, with a 0.6 s delay before another start is
            // possible.
            motor.velocity = wallNormal * 3f;
            reattachTimer = BlockedReattachDelay;
        }

        private void ApplyClimb()
        {
            // World up projected onto the wall plane. For a vertical wall it is world up, and on a
            // slope it points up along the surface.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, wallNormal).normalized;
            float baseSpeed = body.moveSpeed * ClimbSpeedMultiplier;

            float upFactor = 1f;
            float lateralSign = 0f;
            Vector3 right = Vector3.zero;
            Vector3 flatNormal = wallNormal;
            flatNormal.y = 0f;
            Vector3 moveDir = body.inputBank.moveVector;
            moveDir.y = 0f;
            Vector3 aimDir = body.inputBank.aimDirection;
            aimDir.y = 0f;
            if (flatNormal.sqrMagnitude > 0.001f && moveDir.sqrMagnitude > 0.001f)
            {
                flatNormal.Normalize();
                // The horizontal direction along the wall. The move input's component along it
                // sets the sideways speed, at 0.8 times the climb speed.
                right = Vector3.Cross(Vector3.up, flatNormal);
                lateralSign = Mathf.Clamp(Vector3.Dot(moveDir, right), -1f, 1f);

                // The climb only continues while aimed at the wall, and it scales with how
                // directly at it. Looking up, away or sideways tapers it off — gently via the
                // hold-only carry below, so REX slides down rather than dropping — instead of
                // all-or-nothing. 1.5 makes roughly 40 degrees off the wall normal already
                // enough to stop it, so a slight camera drift down or to the side is felt.
                if (aimDir.sqrMagnitude > 0.001f)
                {
                    aimDir.Normalize();
                    // Compares the flattened move and aim directions. With a unit move vector, any
                    // angle up to about 48 degrees gives the full factor of 1. At 60 degrees the
                    // factor is 0.75, at 90 degrees it is 0, and opposite directions give -1,
                    // which climbs down.
                    upFactor = Mathf.Clamp(Vector3.Dot(moveDir, aimDir) * 1.5f, -1f, 1f);
                }
            }

            // The hold-only carry tapers with the same factor: a little while looking slightly
            // off, nothing once it's truly aimed away, so it reads as sliding down a bit rather
            // than flipping straight to releasing onto the floor.
            Vector3 climbVelocity = up * (baseSpeed * upFactor)
                                  + right * (baseSpeed * LateralSpeedMultiplier * lateralSign)
                                  + up * (HoldBias * (1f - Mathf.Abs(upFactor)));
            // Example: moveSpeed 7 with a factor of 0.75 gives 5.25 up plus 0.125 hold, which is
            // 5.375 along the surface, and the 2 m/s stick into the wall is added on top.
            motor.velocity = climbVelocity - wallNormal * StickSpeed;
            lastUpFactor = upFactor;
            // These are recorded without the stick component, and the next tick's progress check
            // reads them.
            lastCommandSpeed = climbVelocity.magnitude;
            lastCommandDir = lastCommandSpeed > 0.001f ? climbVelocity / lastCommandSpeed : Vector3.zero;
        }
    }
}
