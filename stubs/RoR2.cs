// Stand-in for the game (RoR2), not the game: only what the plug-in calls. What the game's states
// and network would set (speed, sprint, authority, input) is set from outside.
using System;
using UnityEngine;

namespace RoR2 {
    public class CharacterBody : MonoBehaviour {
        public static event Action<CharacterBody> onBodyStartGlobal;

        public float moveSpeed;
        public bool isSprinting;
        public bool hasEffectiveAuthority;

        public CharacterMotor characterMotor { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public ModelLocator modelLocator { get; private set; }

        private void Awake() {
            characterMotor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Start() => onBodyStartGlobal?.Invoke(this);
    }

    // Runs after the scripts, so it moves the body by the velocity they wrote this step.
    [DefaultExecutionOrder(1000)]
    public class CharacterMotor : MonoBehaviour {
        // The body is kept out of the colliders as a sphere about REX's size.
        private const float Radius = 1f;
        private const float Skin = 0.02f;
        private const float Gravity = 9.81f;

        public Vector3 velocity;
        public bool isGrounded;
        private CharacterBody body;

        private void Start() => body = GetComponent<CharacterBody>();

        private void FixedUpdate() {
            // A body without authority is moved from outside, as the network would.
            if (!body || !body.hasEffectiveAuthority) {
                return;
            }
            float dt = Time.fixedDeltaTime;
            if (!isGrounded) {
                velocity.y -= Gravity * dt;
            }
            transform.position += velocity * dt;
            isGrounded = false;
            foreach (BoxCollider box in Engine.Live<BoxCollider>()) {
                float d = box.Distance(transform.position, out Vector3 normal);
                if (d >= Radius + Skin || normal.sqrMagnitude == 0f) {
                    continue;
                }
                transform.position += normal * Mathf.Max(Radius - d, 0f);
                float into = Vector3.Dot(velocity, normal);
                if (into < 0f) {
                    velocity -= normal * into;
                }
                isGrounded |= normal.y > 0.7f;
            }
        }
    }

    // Runs after the scripts, so jump.justPressed holds for the one step the button went down.
    [DefaultExecutionOrder(1000)]
    public class InputBankTest : MonoBehaviour {
        public Vector3 moveVector;
        public Vector3 aimDirection;
        public ButtonState jump;

        private void FixedUpdate() => jump.wasDown = jump.down;

        public struct ButtonState {
            public bool down;
            internal bool wasDown;

            public bool justPressed => down && !wasDown;
        }
    }

    public class ModelLocator : MonoBehaviour {
        public Transform modelTransform;
        public bool normalizeToFloor = true;

        // The model is detached, so it is put on the body each frame, before RexClimbVisuals poses it.
        private void LateUpdate() {
            if (modelTransform) {
                modelTransform.SetPositionAndRotation(transform.position, transform.rotation);
            }
        }
    }

    public struct LayerIndex {
        public static readonly LayerIndex world = new LayerIndex { mask = 1 };

        public int mask;
    }
}
