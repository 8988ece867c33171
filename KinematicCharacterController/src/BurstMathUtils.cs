/*
 * Vector helpers for resolving a kinematic character's movement against collisions inside Burst
 * jobs. GetDirectionTangentToSurface lays a direction onto a surface by crossing it twice.
 * GetObstructionNormal turns an unstable wall hit by a grounded character into a horizontal
 * normal. HandleVelocityProjection uses both to strip the part of a velocity or displacement that
 * drives into an obstruction, with separate rules for grounded, stable-hit and airborne cases. The
 * NoOp factories build zero-length cast commands with an empty layer mask to fill batch slots that
 * need no query.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace KinematicCharacterController
{
    internal static class BurstMathUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetDirectionTangentToSurface(float3 direction, float3 surfaceNormal, float3 characterUp)
        {
            // The side vector is perpendicular to both the direction and up, so crossing the
            // normal with it gives a vector on the surface along the direction's heading. For
            // example, direction (1,0,0) with up (0,1,0) gives right (0,0,1), and a flat normal
            // (0,1,0) then returns (1,0,0).
            float3 right = math.cross(direction, characterUp);
            // When direction is parallel to up, right is zero and this returns zero, so callers
            // that scale by a magnitude get zero movement.
            return math.normalizesafe(math.cross(surfaceNormal, right), default);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetObstructionNormal(
            float3 hitNormal,
            bool isStableOnGround,
            bool mustUnground,
            bool stableOnHit,
            float3 groundNormal,
            float3 characterUp)
        {
            float3 obstructionNormal = hitNormal;
            // Only a grounded character that is not being ungrounded and hits an unstable surface
            // gets a flattened normal; every other case keeps the raw hit normal.
            if (isStableOnGround && !mustUnground && !stableOnHit)
            {
                // Crossing ground and hit gives the crease where the two planes meet, and crossing
                // that with up gives a horizontal normal. With ground (0,1,0), a steep slope
                // (-0.6,0.8,0) gives crease (0,0,0.6), normalised to (0,0,1), then (-1,0,0), so
                // the slope acts as a vertical wall.
                float3 obstructionLeftAlongGround = math.cross(math.normalizesafe(math.cross(groundNormal, obstructionNormal), default), characterUp);
                float lengthSq = math.lengthsq(obstructionLeftAlongGround);
                // A near-zero result means the planes are parallel or the crease is vertical; the
                // raw hit normal is kept then.
                if (lengthSq > 1e-8f)
                {
                    obstructionNormal = obstructionLeftAlongGround * math.rsqrt(lengthSq);
                }
            }
            return obstructionNormal;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void HandleVelocityProjection(
            ref float3 vec,
            float3 hitNormal,
            float3 obstructionNormal,
            bool stableOnHit,
            bool isStableOnGround,
            bool mustUnground,
            float3 groundNormal,
            float3 characterUp)
        {
            // Tiny vectors are zeroed so that the normalisations below never run on noise.
            float mag = math.length(vec);
            if (mag <= 1e-6f)
            {
                vec = float3.zero;
                return;
            }

            if (isStableOnGround && !mustUnground)
            {
                if (stableOnHit)
                {
                    // Stable hit while grounded: the vector is redirected along the obstruction
                    // surface and keeps its full length.
                    vec = GetDirectionTangentToSurface(vec, obstructionNormal, characterUp) * mag;
                    return;
                }
                else
                {
                    // Unstable hit while grounded: the vertical part is dropped, and only the
                    // horizontal push into the obstruction is removed.
                    float3 velocityOnPlane = vec - (characterUp * math.dot(vec, characterUp));
                    float3 obstructionNormalOnPlane = math.normalizesafe(obstructionNormal - (characterUp * math.dot(obstructionNormal, characterUp)), default);

                    if (math.lengthsq(obstructionNormalOnPlane) > 1e-6f)
                    {
                        float dotValue = math.dot(velocityOnPlane, obstructionNormalOnPlane);
                        if (dotValue < 0f)
                        {
                            velocityOnPlane -= obstructionNormalOnPlane * dotValue;
                        }
                    }

                    float magFlat = math.length(velocityOnPlane);
                    if (magFlat > 1e-6f)
                    {
                        // The flattened vector is laid back onto the ground and keeps its flat
                        // length, so moving along a slope does not slow the character.
                        vec = GetDirectionTangentToSurface(velocityOnPlane, groundNormal, characterUp) * magFlat;

                        // If the result still points into the hit surface, only its component
                        // along the crease of ground and hit survives; that component can be
                        // negative, reversing the crease direction.
                        if (math.dot(vec, hitNormal) < 0f)
                        {
                            float3 subProjectionDirection = math.normalizesafe(math.cross(groundNormal, hitNormal), default);
                            vec = subProjectionDirection * math.dot(vec, subProjectionDirection);
                        }
                        return;
                    }
                    else
                    {
                        vec = float3.zero;
                        return;
                    }
                }
            }
            else if (stableOnHit)
            {
                // Airborne onto a stable surface: vertical speed is discarded and the horizontal
                // length is redirected along that surface.
                float3 velocityOnPlane = vec - (characterUp * math.dot(vec, characterUp));
                float magFlat = math.length(velocityOnPlane);
                if (magFlat > 1e-6f)
                {
                    vec = GetDirectionTangentToSurface(velocityOnPlane, obstructionNormal, characterUp) * magFlat;
                    return;
                }
                else
                {
                    vec = float3.zero;
                    return;
                }
            }

            // Non stable projection
            float obstructionNormalAngleFromVertical = math.dot(obstructionNormal, characterUp);

            // A positive dot means the obstruction faces partly upward, like a slope; a dot of
            // zero or less means a vertical wall or a ceiling.
            if (obstructionNormalAngleFromVertical > 0f)
            {
                float velocityVerticalComponent = math.dot(vec, characterUp);
                float3 velocityVerticalVector = characterUp * velocityVerticalComponent;
                float3 velocityHorizontalVector = vec - velocityVerticalVector;

                float3 obstructionNormalHorizontal = math.normalizesafe(obstructionNormal - (characterUp * obstructionNormalAngleFromVertical), default);

                float dotHoriz = math.dot(velocityHorizontalVector, obstructionNormalHorizontal);
                if (dotHoriz < 0f)
                {
                    velocityHorizontalVector -= obstructionNormalHorizontal * dotHoriz;
                }

                // Downward speed is slid along the slope. Falling (0,-1,0) onto normal (0.6,0.8,0)
                // gives dotVert -0.8 and a result of (0.48,-0.36,0). Upward speed is left
                // unchanged.
                if (velocityVerticalComponent < 0f)
                {
                    float dotVert = math.dot(velocityVerticalVector, obstructionNormal);
                    if (dotVert < 0f)
                    {
                        velocityVerticalVector -= obstructionNormal * dotVert;
                    }
                }

                vec = velocityHorizontalVector + velocityVerticalVector;
                return;
            }
            else
            {
                // Against walls and ceilings this is a plain plane projection applied only when
                // moving into the surface; otherwise vec is returned unchanged.
                float dotObs = math.dot(vec, obstructionNormal);
                if (dotObs < 0f)
                {
                    vec -= obstructionNormal * dotObs;
                    return;
                }
            }
        }

        /// <summary>
        /// A zero-distance cast with layer mask 0, which matches no layer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CapsulecastCommand NoOpCapsuleCommand(PhysicsScene scene) =>
            new CapsulecastCommand(scene, Vector3.zero, Vector3.zero, 0.1f, Vector3.down, 0f, 0);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static SpherecastCommand NoOpSphereCommand(PhysicsScene scene) =>
            new SpherecastCommand(scene, Vector3.zero, 0.1f, Vector3.down, 0f, 0);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RaycastCommand NoOpRayCommand(PhysicsScene scene) =>
            new RaycastCommand(scene, Vector3.zero, Vector3.down, 0f, 0, 1);
    }
}
