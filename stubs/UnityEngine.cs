// Stand-in for the engine: vectors, box colliders and the batched casts that the character controller
// calls. The casts are real, against the boxes in Physics.Colliders; ScheduleBatch runs a batch at once.
using System;
using System.Collections.Generic;
using N = System.Numerics;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 down = new Vector3(0f, -1f, 0f);

        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal N.Vector3 V => new N.Vector3(x, y, z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.V + b.V);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.V - b.V);
        public static Vector3 operator *(Vector3 a, float b) => new Vector3(a.V * b);
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        internal N.Quaternion Q => new N.Quaternion(x, y, z, w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            N.Quaternion q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.V), angle * (float)Math.PI / 180f);
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(N.Vector3.Transform(v.V, q.Q));
    }

    /// <summary>
    /// A box: center and rotation in the world, size along its own axes.
    /// </summary>
    public class Collider
    {
        private static int lastInstanceID;
        private readonly int instanceID = System.Threading.Interlocked.Increment(ref lastInstanceID);

        public Vector3 center;
        public Vector3 size;
        public Quaternion rotation = Quaternion.identity;
        public int layer;

        public int GetInstanceID() => instanceID;
    }

    public static class Physics
    {
        /// <summary>
        /// The scene that every cast runs against; callers add and remove boxes.
        /// </summary>
        public static readonly List<Collider> Colliders = new List<Collider>();
    }

    public struct PhysicsScene { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public int colliderInstanceID => collider == null ? 0 : collider.GetInstanceID();
    }

    public struct CapsulecastCommand
    {
        public Vector3 point1;
        public Vector3 point2;
        public float radius;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        public CapsulecastCommand(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float distance, int layerMask)
        {
            point1 = p1;
            point2 = p2;
            this.radius = radius;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        public CapsulecastCommand(PhysicsScene physicsScene, Vector3 p1, Vector3 p2, float radius, Vector3 direction, float distance, int layerMask)
            : this(p1, p2, radius, direction, distance, layerMask) { }

        /// <summary>
        /// Runs every command at once on the calling thread and returns a default handle, ignoring
        /// minCommandsPerJob and dependsOn. Unity instead schedules a job that fills the results
        /// only when it runs. The sphere and ray batches below do the same.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<CapsulecastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                CapsulecastCommand c = commands[i];
                results[i] = Casts.Nearest(c.point1.V, c.point2.V, c.radius, c.direction.V, c.distance, c.layerMask);
            }
            return default;
        }
    }

    public struct SpherecastCommand
    {
        public Vector3 origin;
        public float radius;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        public SpherecastCommand(PhysicsScene physicsScene, Vector3 origin, float radius, Vector3 direction, float distance, int layerMask)
        {
            this.origin = origin;
            this.radius = radius;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        public static JobHandle ScheduleBatch(NativeArray<SpherecastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                SpherecastCommand c = commands[i];
                results[i] = Casts.Nearest(c.origin.V, c.origin.V, c.radius, c.direction.V, c.distance, c.layerMask);
            }
            return default;
        }
    }

    /// <summary>
    /// Reports the nearest hit only, whatever maxHits asks for.
    /// </summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;
        public int maxHits;

        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        public RaycastCommand(PhysicsScene physicsScene, Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
            : this(from, direction, distance, layerMask, maxHits) { }

        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                // Writes one result per command at index i, whatever maxHits is, while Unity lays
                // out maxHits result slots per command.
                results[i] = Casts.Nearest(c.from.V, c.from.V, 0f, c.direction.V, c.distance, c.layerMask);
            }
            return default;
        }
    }

    /// <summary>
    /// Sweeps a segment with a radius (a point for rays and spheres) against the boxes. The distance
    /// from the segment to a convex box is convex along the travel, so its first touch is searched for.
    /// </summary>
    internal static class Casts
    {
        private const float Tolerance = 1e-5f;

        internal static RaycastHit Nearest(N.Vector3 p1, N.Vector3 p2, float radius, N.Vector3 direction, float distance, int layerMask)
        {
            RaycastHit nearest = default;
            if (direction.LengthSquared() > 0f)
            {
                direction = N.Vector3.Normalize(direction);
            }
            foreach (Collider box in Physics.Colliders)
            {
                if ((layerMask & (1 << box.layer)) == 0)
                {
                    continue;
                }
                if (Cast(box, p1, p2, radius, direction, distance, out RaycastHit hit) && (nearest.collider == null || hit.distance < nearest.distance))
                {
                    nearest = hit;
                }
            }
            return nearest;
        }

        private static bool Cast(Collider box, N.Vector3 p1, N.Vector3 p2, float radius, N.Vector3 direction, float distance, out RaycastHit hit)
        {
            // Works in the box's own frame, where it spans -half..half.
            N.Quaternion rotation = box.rotation.Q;
            N.Quaternion inverse = N.Quaternion.Inverse(rotation);
            N.Vector3 half = box.size.V * 0.5f;
            N.Vector3 a = N.Vector3.Transform(p1 - box.center.V, inverse);
            N.Vector3 b = N.Vector3.Transform(p2 - box.center.V, inverse);
            N.Vector3 d = N.Vector3.Transform(direction, inverse);
            Func<float, float> gap = s => SegmentToBox(a + d * s, b + d * s, half, out _, out _);

            hit = default;
            float touch = 0f;
            // A cast that starts already touching or inside a box gets a hit at distance 0 here.
            // Unity's casts leave out colliders that the shape overlaps at its start.
            if (gap(0f) > radius + Tolerance)
            {
                float closest = Minimize(gap, 0f, Math.Max(0f, distance));
                if (gap(closest) > radius + Tolerance)
                {
                    return false;
                }
                // Before the closest approach the gap only falls, so the first touch is bisected.
                float outside = 0f;
                for (int i = 0; i < 48; i++)
                {
                    float mid = (outside + closest) * 0.5f;
                    if (gap(mid) > radius + Tolerance)
                    {
                        outside = mid;
                    }
                    else
                    {
                        closest = mid;
                    }
                }
                touch = outside;
            }

            SegmentToBox(a + d * touch, b + d * touch, half, out N.Vector3 onSegment, out N.Vector3 onBox);
            N.Vector3 normal = onSegment - onBox;
            normal = normal.LengthSquared() > 0f ? N.Vector3.Normalize(normal) : -d;
            hit.distance = touch;
            hit.normal = new Vector3(N.Vector3.Transform(normal, rotation));
            hit.point = new Vector3(box.center.V + N.Vector3.Transform(onBox, rotation));
            hit.collider = box;
            return true;
        }

        private static float SegmentToBox(N.Vector3 a, N.Vector3 b, N.Vector3 half, out N.Vector3 onSegment, out N.Vector3 onBox)
        {
            float t = a == b ? 0f : Minimize(u => PointToBox(N.Vector3.Lerp(a, b, u), half, out _), 0f, 1f);
            onSegment = N.Vector3.Lerp(a, b, t);
            return PointToBox(onSegment, half, out onBox);
        }

        private static float PointToBox(N.Vector3 p, N.Vector3 half, out N.Vector3 onBox)
        {
            onBox = N.Vector3.Clamp(p, -half, half);
            return (p - onBox).Length();
        }

        /// <summary>
        /// Golden-section search for the minimum of a convex function on lo..hi.
        /// </summary>
        private static float Minimize(Func<float, float> f, float lo, float hi)
        {
            const float Ratio = 0.618034f;
            float x1 = hi - Ratio * (hi - lo);
            float x2 = lo + Ratio * (hi - lo);
            float f1 = f(x1);
            float f2 = f(x2);
            for (int i = 0; i < 48; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - Ratio * (hi - lo);
                    f1 = f(x1);
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + Ratio * (hi - lo);
                    f2 = f(x2);
                }
            }
            return (lo + hi) * 0.5f;
        }
    }
}
