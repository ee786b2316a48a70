using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RexClimb;
using RoR2;
using UnityEngine;
using Xunit;

// The engine stand-in and ClimbDebug are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RexClimb.Tests {
    // Each test starts from an empty scene and the default settings, loads the plug-in as the loader
    // does and spawns REX with the example's set-up; frames are stepped through the engine stand-in.
    public class RexClimbTests : IDisposable {
        /// <summary>
        /// The wall's face lies in the plane z = 2 with REX on the near side, so +z runs into the
        /// wall and -z is the face's normal.
        /// </summary>
        private static readonly Vector3 TowardWall = new Vector3(0f, 0f, 1f);
        private static readonly Vector3 WallNormal = new Vector3(0f, 0f, -1f);
        /// <summary>
        /// GetFields with no flags returns only public fields, and GetValue(null) needs them to be
        /// static. Defaults are read once, before any test in this class has pressed a debug key.
        /// </summary>
        private static readonly FieldInfo[] Settings = typeof(ClimbDebug).GetFields();
        private static readonly object[] Defaults = Settings.Select(f => f.GetValue(null)).ToArray();
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly GameObject manager;

        public RexClimbTests() {
            // This destroys everything the previous test left behind, so old bodies and plug-in
            // components are out of the loop before new ones are made.
            Engine.Reset();
            for (int i = 0; i < Settings.Length; i++) {
                Settings[i].SetValue(null, Defaults[i]);
            }
            // This is redirected before loading, so anything the plug-in logs as it loads, such as
            // the line counted in the first test, ends up in log.
            Console.SetOut(log);
            manager = Program.LoadPlugins();
        }

        public void Dispose() => Console.SetOut(console);

        /// <summary>
        /// Counts matching lines over the whole log of this test, so a line that contains the text
        /// twice still counts once.
        /// </summary>
        private int Count(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));

        private static void Frames(int n) {
            for (int i = 0; i < n; i++) {
                Engine.Frame();
            }
        }

        // Steps until the text is logged once more; false if it is not within max frames.
        private bool Until(string text, int max = 300) {
            int before = Count(text);
            for (int i = 0; i < max; i++) {
                Engine.Frame();
                if (Count(text) > before) {
                    return true;
                }
            }
            return false;
        }

        private static CharacterBody SprintingRex(float wallAngle = 90f) {
            // The stick and the camera both point at the wall, along +z.
            CharacterBody rex = Program.Setup(wallAngle);
            rex.isSprinting = true;
            Steer(rex, TowardWall, TowardWall);
            return rex;
        }

        private static void Steer(CharacterBody rex, Vector3 stick, Vector3 camera) {
            rex.inputBank.moveVector = stick;
            rex.inputBank.aimDirection = camera;
        }

        private CharacterBody ClimbingRex() {
            // Returns on the very frame the climb start is logged.
            CharacterBody rex = SprintingRex();
            Assert.True(Until("[RexClimb] Climb started"));
            return rex;
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) {
            // Vectors are compared by the length of their difference, which is 1 cm by default.
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected.ToString("F3")}, got {actual.ToString("F3")}");
        }

        private static void AtBodyPose(CharacterBody rex) {
            Transform model = rex.modelLocator.modelTransform;
            Near(rex.transform.position, model.position);
            Near(rex.transform.forward, model.forward);
            Near(rex.transform.up, model.up);
        }

        private static GameObject Find(CharacterBody rex, string name) {
            // includeInactive is true so that the inactive SprintLoopSound is found. Single throws
            // on no match and on a duplicate name alike.
            return rex.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).Single(t => t.name == name).gameObject;
        }

        private static ParticleSystem[] Particles(CharacterBody rex) {
            return rex.modelLocator.modelTransform.GetComponentsInChildren<ParticleSystem>(true);
        }

        // Job 1.
        [Fact]
        public void PluginAttachesToRexOnceAndToNoOtherBody() {
            CharacterBody rex = Program.Setup();
            CharacterBody other = Program.Setup();
            // The rename has to happen before the first frame, because CharacterBody's Start,
            // which raises the start event, only runs inside Engine.Frame.
            other.name = "CommandoBody(Clone)";
            Engine.Frame();
            // A second body component raises a second start event for the same object.
            rex.gameObject.AddComponent<CharacterBody>();
            Engine.Frame();

            Assert.Equal(1, Count("[Info   :RexClimb] RexClimb 0.8.1 loaded. Keys: F1/F2"));
            Assert.Equal(1, Count("[RexClimb] Attached to REX"));
            Assert.Single(rex.gameObject.GetComponents<RexClimbBehavior>());
            Assert.Single(rex.gameObject.GetComponents<RexClimbVisuals>());
            Assert.Null(other.GetComponent<RexClimbBehavior>());
            Assert.Null(other.GetComponent<RexClimbVisuals>());

            // After the plug-in component is destroyed, a body spawned later must get no climbing
            // behaviour.
            UnityEngine.Object.Destroy(manager.GetComponent<RexClimbPlugin>());
            CharacterBody late = Program.Setup();
            Engine.Frame();
            Assert.Null(late.GetComponent<RexClimbBehavior>());
        }

        // Job 2, with the wraps of F7 (3 to 0) and F12 (2, 3, 0).
        [Fact]
        public void DebugKeysChangeTheSettingsAndLogThem() {
            CharacterBody rex = Program.Setup();
            // Each key is pressed alone and followed by one frame, and Frame clears the presses at
            // its end, so each press is read in exactly one frame.
            foreach (KeyCode key in new[] { KeyCode.F1, KeyCode.F2, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F9, KeyCode.F11, KeyCode.F12, KeyCode.F12 }) {
                Engine.Press(key);
                Engine.Frame();
            }

            Assert.Equal(1.0f, ClimbDebug.RootsLift, 3);
            Assert.Equal(0.5f, ClimbDebug.WallOffset, 3);
            Assert.Equal(0, ClimbDebug.SpinSteps);
            Assert.Equal(0, ClimbDebug.RootsAngle);
            Assert.False(ClimbDebug.FloorAlign || ClimbDebug.ForceParticles || ClimbDebug.VisualsEnabled || ClimbDebug.ForceSound);
            Assert.True(ClimbDebug.Flip);
            Assert.False(rex.modelLocator.normalizeToFloor);
            foreach (string line in new[] { "RootsLift: 1.0", "WallOffset: 0.5", "RootsAngle: 3", "RootsAngle: 0", "Spin: 0 degrees", "Tilt model to the floor (game default is True): False", "Force particles: False", "Visuals enabled: False", "Flip: True", "Climb sound: False" }) {
                Assert.Equal(1, Count("[RexClimb] " + line));
            }
        }

        // Job 3: up at move speed times the aim factor, across at 0.8 of it, the hold bias, into the wall at 2.
        [Fact]
        public void SprintingIntoAWallClimbsItWithTheCommandedVelocity() {
            CharacterBody rex = SprintingRex();
            rex.inputBank.moveVector = new Vector3(0.3f, 0f, 0.6f);
            // REX starts at z = 0.5, so its 1 m sphere is 0.5 m from the face at z = 2, and the
            // climb has to begin within three frames.
            Assert.True(Until("[RexClimb] Climb started", 3));

            // Aim factor 0.6 x 1.5 = 0.9: 7 x 0.9 + 0.5 x 0.1 up, 7 x 0.8 x 0.3 across.
            Near(new Vector3(1.68f, 6.35f, 2f), rex.characterMotor.velocity);
        }

        [Fact]
        public void CameraTurnedAwayClimbsDownAndParticlesStayForTheSprintOnTheGround() {
            CharacterBody rex = ClimbingRex();
            // The climb runs for 15 frames before the camera turns away from the wall.
            Frames(15);
            float high = rex.transform.position.y;
            Steer(rex, TowardWall, -TowardWall);
            // Loops until the motor reports ground, for at most 30 frames, and REX must then be
            // more than 1 m below where it was.
            for (int i = 0; i < 30 && !rex.characterMotor.isGrounded; i++) {
                Engine.Frame();
            }
            Assert.True(rex.transform.position.y < high - 1f);
            Assert.True(rex.characterMotor.isGrounded);

            // Releasing the stick while grounded and still sprinting ends the climb, yet the
            // particles are expected to keep playing.
            rex.inputBank.moveVector = Vector3.zero;
            Engine.Frame();
            Assert.Equal(1, Count("[RexClimb] Climb ended"));
            Assert.All(Particles(rex), ps => Assert.True(ps.isPlaying));
        }

        // Job 5, and the 50 degree limit from both sides.
        [Theory]
        [InlineData(49f, false)]
        [InlineData(51f, true)]
        public void SurfacesSteeperThan50AreClimbedShallowerOnesLoggedOnce(float angle, bool climbs) {
            // Setup tilts the wall by 90 - angle about x, so a wall angle of 49 leans the face 41
            // degrees back from vertical. Only the shallow case logs its angle, and only once in
            // 50 frames.
            SprintingRex(angle);
            Frames(50);

            Assert.Equal(climbs, Count("[RexClimb] Climb started") == 1);
            Assert.Equal(climbs ? 0 : 1, Count("[RexClimb] Sprinting into a surface that is too shallow to climb. Angle: 49"));
        }

        // Job 4: letting go of sprint, and disabling the component.
        [Fact]
        public void LettingGoOfSprintOrDisablingEndsTheClimb() {
            CharacterBody rex = ClimbingRex();
            rex.isSprinting = false;
            Engine.Frame();
            Assert.Equal(1, Count("[RexClimb] Climb ended"));

            rex.isSprinting = true;
            Assert.True(Until("[RexClimb] Climb started"));
            RexClimbBehavior climb = rex.GetComponent<RexClimbBehavior>();
            // IsClimbing is read without stepping a frame, so the climb must end while the
            // component is being disabled; the setter sends OnDisable at that point.
            climb.enabled = false;
            Assert.False(climb.IsClimbing);
        }

        [Fact]
        public void JumpingPushesOffTheWallAndBlocksReattachingForADelay() {
            CharacterBody rex = ClimbingRex();
            // The input bank updates wasDown after the scripts have run, so jump.justPressed holds
            // for the plug-in during this one frame.
            rex.inputBank.jump.down = true;
            Engine.Frame();

            Assert.Equal(1, Count("[RexClimb] Jumped off wall"));
            // The push-off is 14 up and 12 away from the wall, and REX is not grounded on the
            // wall, so the motor takes one step of gravity, 9.81 x 0.02, off the upward part.
            Near(new Vector3(0f, 14f - 9.81f * 0.02f, -12f), rex.characterMotor.velocity);
            Frames(5);
            // Five more frames pass against the wall, and the only start counted is still the
            // first one.
            Assert.Equal(1, Count("[RexClimb] Climb started"));
        }

        // Job 4: the top reached with the camera on the wall hops onto the ledge; with the camera turned
        // 80 degrees away the up factor is 0.26 and REX is only let go.
        [Theory]
        [InlineData(0f, true)]
        [InlineData(80f, false)]
        public void ReachingTheTopHopsOntoTheLedgeOnlyWhenClimbingMostlyUp(float cameraAngle, bool hops) {
            CharacterBody rex = SprintingRex();
            // The camera is turned about the vertical axis away from +z.
            rex.inputBank.aimDirection = Quaternion.AngleAxis(cameraAngle, Vector3.up) * TowardWall;
            Assert.True(Until("[RexClimb] Climb ended (reached top or lost wall)"));
            Vector3 velocity = rex.characterMotor.velocity;

            // A hop carries REX onto the ledge at about move speed 7 along +z.
            Assert.Equal(hops, velocity.z > 6.9f);
            if (hops) {
                Assert.Equal(4f - 9.81f * 0.02f, velocity.y, 1);
                Frames(50);
                Assert.True(rex.characterMotor.isGrounded);
                // The wall box is centred at y = 2 and is 4 m tall, so its top is at y = 4, and a
                // body of radius 1 resting on it has its centre at y = 5.
                Assert.Equal(5f, rex.transform.position.y, 1);
            }
        }

        [Fact]
        public void AnOverhangThatBlocksTheWayUpReleasesTheClimb() {
            CharacterBody rex = SprintingRex();
            // The slab spans y 3 to 3.5 and z -1 to 2, touching the wall face. REX's sphere
            // reaches its underside once the centre is at y = 2, so the climb stops making
            // progress there.
            Program.Box(new Vector3(0f, 3.25f, 0.5f), new Vector3(10f, 0.5f, 3f), Quaternion.identity);
            Assert.True(Until("[RexClimb] Climb blocked (no progress), releasing"));

            // After the release REX moves 3 m/s away from the wall, and its vertical speed is only
            // one step of gravity.
            Near(new Vector3(0f, -9.81f * 0.02f, -3f), rex.characterMotor.velocity);
        }

        // Job 6, with each of the four ends: grounded, falling, not sprinting, no wall.
        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 6)]
        [InlineData(2, 14)]
        [InlineData(3, 12)]
        public void RemoteRexClimbIsInferredWithoutTouchingTheMotorAndEnds(int end, int frames) {
            CharacterBody rex = SprintingRex();
            rex.hasEffectiveAuthority = false;
            for (int i = 0; i < 30 && Count("[RexClimb] Remote REX climb inferred") == 0; i++) {
                rex.transform.position += new Vector3(0f, 0.06f, 0f);
                Engine.Frame();
            }
            Assert.Equal(1, Count("[RexClimb] Remote REX climb inferred (isSprinting=True)"));
            Assert.Equal(0f, rex.characterMotor.velocity.sqrMagnitude);

            // The four cases are 0 grounded, 1 falling at 0.24 m a frame (12 m/s), 2 no longer
            // sprinting, and 3 moved 5 m back from the wall. The frame counts are how long each
            // end may take to be logged.
            Vector3 step = end == 1 ? new Vector3(0f, -0.24f, 0f) : Vector3.zero;
            // Setting isGrounded by hand holds, because the motor returns early without authority
            // and never overwrites it.
            rex.characterMotor.isGrounded = end == 0;
            rex.isSprinting = end != 2;
            if (end == 3) {
                rex.transform.position += new Vector3(0f, 0f, -5f);
            }
            for (int i = 0; i < frames; i++) {
                rex.transform.position += step;
                Engine.Frame();
            }
            Assert.Equal(1, Count("[RexClimb] Remote REX climb ended"));
        }

        // Job 7 with SpinSteps 0, and the blend back to the body's pose.
        [Fact]
        public void ClimbingTurnsTheModelOntoTheWallAndBack() {
            // The press lasts through the next frame, which is the first one ClimbingRex steps.
            Engine.Press(KeyCode.F7);
            CharacterBody rex = ClimbingRex();
            Frames(8);
            Transform model = rex.modelLocator.modelTransform;
            Near(Vector3.up, model.forward);
            Near(WallNormal, model.up);
            // The 0.4 m offset along the wall normal matches the default wall offset that the dump
            // line reports.
            Near(rex.transform.position + WallNormal * 0.4f, model.position);

            rex.isSprinting = false;
            // Eight frames after sprint is released, the model must be back on the body's pose.
            Frames(8);
            AtBodyPose(rex);
        }

        [Fact]
        public void VisualsOffLeaveTheModelAlone() {
            // As in the previous test, the press is read in the first frame of the climb setup.
            Engine.Press(KeyCode.F5);
            CharacterBody rex = ClimbingRex();
            Frames(8);
            AtBodyPose(rex);
        }

        // Job 8.
        [Fact]
        public void ClimbingDrivesTheAnimatorsSprintParameters() {
            CharacterBody rex = SprintingRex();
            Animator animator = rex.modelLocator.modelTransform.GetComponent<Animator>();
            // rightSpeed is set beforehand so the check can show that climbing resets it to 0.
            animator.SetFloat("rightSpeed", 3f);
            Assert.True(Until("[RexClimb] Climb started"));
            Frames(2);

            Assert.True(animator.GetBool("isGrounded") && animator.GetBool("isMoving") && animator.GetBool("isSprinting"));
            // forwardSpeed is expected to equal the body's moveSpeed of 7.
            Assert.Equal(7f, animator.GetFloat("forwardSpeed"));
            Assert.Equal(0f, animator.GetFloat("rightSpeed"));
            // The names are listed in the order Setup declares the parameters.
            Assert.Equal(1, Count("[RexClimb] Animator parameters: isGrounded, isMoving, isSprinting, forwardSpeed, rightSpeed"));
        }

        // Job 9: particles played while climbing and stopped after an end in the air, though sprinting;
        // Roots lifted and put back.
        [Fact]
        public void ClimbingPlaysTheEffectsAndLiftsTheRoots() {
            CharacterBody rex = ClimbingRex();
            Frames(8);
            Transform model = rex.modelLocator.modelTransform;
            Transform roots = Find(rex, "Roots").transform;

            Assert.Equal(1, Count("[RexClimb] Cached effects: 3 of 3 particle systems, sound object found, sound copy created"));
            Assert.All(Particles(rex), ps => Assert.True(ps.isPlaying));
            // The Roots are raised 0.9 m along the wall normal, which matches the roots lift of
            // 0.9 in the dump.
            Near(model.position + WallNormal * 0.9f, roots.position);

            rex.inputBank.moveVector = Vector3.zero;
            Frames(8);
            Assert.All(Particles(rex), ps => Assert.False(ps.isPlaying));
            // Roots was parented while the model stood at the origin, so its local position starts
            // at zero and must return to zero.
            Near(Vector3.zero, roots.localPosition);
        }

        // Job 10.
        [Fact]
        public void TheSoundCopyPlaysWhileClimbingAndStopsAfter() {
            // Standing first, so that the game's sound has long been off when the climb starts.
            CharacterBody rex = SprintingRex();
            // These expectations are only timings: the copy stays off for 5 frames after the start
            // and is on by 15, and after sprint is released it stays on for 10 frames and is off
            // by 20.
            rex.inputBank.moveVector = Vector3.zero;
            Frames(15);
            rex.inputBank.moveVector = TowardWall;
            Assert.True(Until("[RexClimb] Climb started"));
            GameObject game = Find(rex, "SprintLoopSound");
            GameObject copy = Find(rex, "RexClimbSprintSound");
            // The copy has to sit under the same parent as the game's own sound object.
            Assert.Same(game.transform.parent, copy.transform.parent);
            Frames(5);
            Assert.False(copy.activeSelf);
            Frames(10);
            Assert.True(copy.activeSelf);

            rex.isSprinting = false;
            Frames(10);
            Assert.True(copy.activeSelf);
            Frames(10);
            Assert.False(copy.activeSelf);
        }

        [Fact]
        public void TheSoundCopyStopsWhenTheGamesSoundStarts() {
            CharacterBody rex = ClimbingRex();
            GameObject copy = Find(rex, "RexClimbSprintSound");
            Frames(15);
            Assert.True(copy.activeSelf);

            // The copy must be off by the first frame after the game's sound object becomes
            // active.
            Find(rex, "SprintLoopSound").SetActive(true);
            Engine.Frame();
            Assert.False(copy.activeSelf);
        }

        // Job 11: one press, one dump.
        [Fact]
        public void F10DumpsTheStateOnce() {
            ClimbingRex();
            // A single press is seen in only one frame, so three frames must produce exactly one
            // dump.
            Engine.Press(KeyCode.F10);
            Frames(3);

            Assert.Equal(1, Count("[RexClimb] DUMP"));
            foreach (string line in new[] { "DUMP (climbing = True)", "param isGrounded = True", "param forwardSpeed = 7.00", "clip(layer 0) SprintForward weight 1.00", "particles Roots active=True playing=True", "game SprintLoopSound active=False parent=mdlTreebot", "component UnityEngine.Transform", "our sound copy active=False", "move speed = 7.0, wall offset = 0.4, roots lift = 0.9, roots angle = 2", "model mdlTreebot parent=none (detached)", "ModelLocator.normalizeToFloor = True" }) {
                Assert.Equal(1, Count(line));
            }
        }
    }
}
