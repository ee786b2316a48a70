// Stand-in for the Unity engine's physics, animation and particle modules, not the engine: only
// what the plug-in calls, with the fields the example sets up in their place.
namespace UnityEngine {
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit {
        public Vector3 normal;
    }

    public class BoxCollider : Component {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        // Distance from a point to the box, and the surface normal that faces the point (zero inside).
        internal float Distance(Vector3 point, out Vector3 normal) {
            Quaternion rotation = transform.rotation;
            Vector3 local = Quaternion.Inverse(rotation) * (point - transform.position) - center;
            var outside = new Vector3(Excess(local.x, size.x), Excess(local.y, size.y), Excess(local.z, size.z));
            normal = rotation * outside.normalized;
            return outside.magnitude;
        }

        private static float Excess(float v, float extent) => v - Mathf.Clamp(v, -extent / 2f, extent / 2f);
    }

    public static class Physics {
        // Every collider here is a box on the world layer, so the mask and triggers select nothing.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            hitInfo = default(RaycastHit);
            direction = direction.normalized;
            float nearest = maxDistance;
            bool hit = false;
            foreach (BoxCollider box in Engine.Live<BoxCollider>()) {
                // A box the sphere already overlaps at its start is not hit, as in Unity.
                if (box.Distance(origin, out _) <= radius) {
                    continue;
                }
                // Sphere tracing: each step is as long as the gap, so it never passes the surface.
                float t = 0f;
                for (int i = 0; i < 100 && t <= nearest; i++) {
                    float gap = box.Distance(origin + direction * t, out Vector3 normal) - radius;
                    if (gap < 1e-4f) {
                        nearest = t;
                        hitInfo.normal = normal;
                        hit = true;
                        break;
                    }
                    t += gap;
                }
            }
            return hit;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }

    public class AnimatorControllerParameter {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object {
    }

    public struct AnimatorClipInfo {
        public AnimationClip clip;
        public float weight;
    }

    public class Animator : Component {
        // What a controller would give: its parameters, and the clips playing on layer 0.
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimatorClipInfo[] clips = new AnimatorClipInfo[0];
        private readonly System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>();

        public void SetBool(string name, bool value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public bool GetBool(string name) => values.TryGetValue(name, out object v) && (bool)v;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) ? (float)v : 0f;
        public int GetInteger(string name) => values.TryGetValue(name, out object v) ? (int)v : 0;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => clips;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }
}
