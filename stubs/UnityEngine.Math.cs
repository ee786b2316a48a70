// Stand-in for the Unity engine's maths (UnityEngine.Vector3, Quaternion, Mathf), not the engine:
// only what the plug-in calls. Quaternion work is handed to System.Numerics, whose formulas give
// the same numbers as Unity's.
using System;
using SN = System.Numerics;

namespace UnityEngine {
    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized {
            get {
                Vector3 v = this;
                v.Normalize();
                return v;
            }
        }

        public void Normalize() {
            float m = magnitude;
            this = m > 1e-5f ? this / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Angle(Vector3 from, Vector3 to) {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * 180.0 / Math.PI);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) {
            float s = planeNormal.sqrMagnitude;
            return s < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / s);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);

        // Turns the direction and blends the length, as Unity's does.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) {
            t = Mathf.Clamp(t, 0f, 1f);
            Vector3 axis = Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f) {
                return Lerp(a, b, t);
            }
            float length = a.magnitude + (b.magnitude - a.magnitude) * t;
            return Quaternion.AngleAxis(Angle(a, b) * t, axis) * a.normalized * length;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public string ToString(string format) => $"({x.ToString(format)}, {y.ToString(format)}, {z.ToString(format)})";

        internal SN.Vector3 Sys => new SN.Vector3(x, y, z);
    }

    public struct Quaternion {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis) {
            return From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.Sys, (float)(angle * Math.PI / 180.0)));
        }

        // Forward becomes the local z axis and up, made square to it, the local y axis.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
            // A zero forward is not checked here and produces a degenerate matrix, whereas Unity
            // logs a message and returns identity.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            var m = new SN.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f);
            return From(SN.Quaternion.CreateFromRotationMatrix(m));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(SN.Quaternion.Slerp(a.Sys, b.Sys, Mathf.Clamp(t, 0f, 1f)));
        public static Quaternion Inverse(Quaternion rotation) => From(SN.Quaternion.Inverse(rotation.Sys));
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Sys * b.Sys);

        public static Vector3 operator *(Quaternion rotation, Vector3 point) {
            SN.Vector3 v = SN.Vector3.Transform(point.Sys, rotation.Sys);
            return new Vector3(v.X, v.Y, v.Z);
        }

        private SN.Quaternion Sys => new SN.Quaternion(x, y, z, w);
        private static Quaternion From(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    public static class Mathf {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float MoveTowards(float current, float target, float maxDelta) {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }
}
