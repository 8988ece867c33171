/*
 * Finishes one character's move per index, after the physics casts have already run. It starts
 * from PostStep1Position and BaseVelocity and reacts to the first-substep hit by projecting
 * velocity. Next it completes the remaining displacement against the second-substep hit. Finally
 * it uses the post-move ground cast, plus a cast that verifies the normal, to decide grounding,
 * snap the position onto stable ground and reshape velocity. Every hit array is read at the
 * motor's own index, so each must hold exactly one entry per motor, in the same order; MotorData
 * and HitResults are both written back at the end.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace KinematicCharacterController
{
    /// <summary>
    /// Fast float mode lets Burst reorder floating-point operations, so results can differ slightly
    /// from a managed run.
    /// </summary>
    [BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard)]
    public struct SolveCharacterMovementJob : IJobParallelFor
    {
        /// <summary>
        /// Each Execute reads and writes only its own element. The hit arrays are cast results
        /// produced before the job runs.
        /// </summary>
        public NativeArray<MotorJobData> MotorData;
        /// <summary>
        /// A hit is used only when colliderInstanceID is nonzero and distance is greater than zero.
        /// A zero ID means the cast found nothing.
        /// </summary>
        [ReadOnly] public NativeArray<RaycastHit> Substep1Hits;
        [ReadOnly] public NativeArray<RaycastHit> Substep2Hits;
        [ReadOnly] public NativeArray<RaycastHit> GroundHits;
        /// <summary>
        /// The primary ground cast. VerifyNormalHits is a secondary cast that can still confirm
        /// stable ground when this one does not.
        /// </summary>
        [ReadOnly] public NativeArray<RaycastHit> PostMoveGroundHits;
        [ReadOnly] public NativeArray<RaycastHit> VerifyNormalHits;
        [WriteOnly] public NativeArray<MotorHitData> HitResults;

        public void Execute(int index)
        {
            // A copy of the struct, so none of the changes take effect until it is stored back at
            // the end.
            var motorData = MotorData[index];
            MotorHitData hitData = new MotorHitData();

            // Inactive motors keep their data untouched but still get an all-zero hit record.
            if (motorData.Active == 0)
            {
                HitResults[index] = hitData;
                return;
            }

            float3 position = motorData.PostStep1Position;
            float3 baseVelocity = motorData.BaseVelocity;
            bool wasStable = motorData.WasStableOnGround != 0;
            // Either the one-shot flag or a running timer forces ungrounding. While it holds,
            // obstruction normals skip their grounding treatment and the ground probe is not used
            // at all.
            bool mustUnground = motorData.MustUnground != 0 || motorData.MustUngroundTimeCounter > 0f;

            bool moveHit = false;
            bool hitStable = false;
            bool hitDetectedSubstep1 = false;
            // Defaults to up, but it is only read after a first-substep hit has set it.
            float3 substep1ObstructionNormal = motorData.CharacterUp;

            RaycastHit hitInfoMovement = Substep1Hits[index];

            // Movement collision projection
            if (motorData.SolveMovementCollisions != 0 && hitInfoMovement.colliderInstanceID != 0 && hitInfoMovement.distance > 0f)
            {
                // Reached only for a real hit at positive distance, so overlaps reported at zero
                // distance are ignored.
                float3 hitNormal = hitInfoMovement.normal;

                bool collisionIsStableOnGround = motorData.SolveGrounding != 0 && 
                    dot(hitNormal, motorData.CharacterUp) >= motorData.MaxStableSlopeCos;

                float3 obstructionNormal = BurstMathUtils.GetObstructionNormal(
                    hitNormal, wasStable, mustUnground,
                    collisionIsStableOnGround, motorData.LastGroundNormal, motorData.CharacterUp);

                hitDetectedSubstep1 = true;
                hitStable = collisionIsStableOnGround;
                // The substep-2 push-out test and the crease tangent read this normal.
                substep1ObstructionNormal = obstructionNormal;

                hitData.HasMovementHit = 1;
                // A step taken in substep 1 marks the hit stable even when its normal is steeper
                // than the slope limit.
                hitData.MovementHitIsStable = (byte)((collisionIsStableOnGround || motorData.SteppedInSubstep1 != 0) ? 1 : 0);
                hitData.ValidStepDetected = motorData.SteppedInSubstep1;
                hitData.MovementColliderInstanceID = hitInfoMovement.colliderInstanceID;
                hitData.MovementHitNormal = hitNormal;
                hitData.MovementHitPoint = hitInfoMovement.point;
                hitData.MovementObstructionNormal = obstructionNormal;
                hitData.AtCharacterPosition = position;
                hitData.AtCharacterRotation = motorData.TransientRotation;

                if (collisionIsStableOnGround || motorData.SteppedInSubstep1 != 0)
                {
                    // moveHit later narrows the snapping rules and enables the fallback that
                    // grounds on the movement hit.
                    moveHit = true;
                }

                if (motorData.SteppedInSubstep1 != 0)
                {
                    // After a step, only the vertical part is removed. For example, velocity
                    // (2,3,0) with up (0,1,0) becomes (2,0,0).
                    baseVelocity = baseVelocity - (motorData.CharacterUp * dot(baseVelocity, motorData.CharacterUp));
                }
                else
                {
                    BurstMathUtils.HandleVelocityProjection(
                        ref baseVelocity, hitNormal, obstructionNormal,
                        collisionIsStableOnGround, wasStable, mustUnground,
                        motorData.LastGroundNormal, motorData.CharacterUp);
                }
            }

            // Substep 2
            if (motorData.NeedsSecondSubstep != 0)
            {
                float3 remainingDisplacement = motorData.RemainingDisplacement;
                float remainingDisplacementLength = length(remainingDisplacement);
                // Skips substep 2 when there is almost nothing left to move, which also avoids
                // dividing by a near-zero length.
                if (remainingDisplacementLength > 0.000001f)
                {
                    float3 remainingDisplacementDir = remainingDisplacement / remainingDisplacementLength;
                    RaycastHit hitInfoSubstep2 = Substep2Hits[index];

                    if (hitInfoSubstep2.colliderInstanceID != 0)
                    {
                        // A hit at zero distance neither moves the character nor records a hit.
                        if (hitInfoSubstep2.distance > 0f)
                        {
                            const float TinyHitDistOffset = 0.002f;

                            float hitDist = hitInfoSubstep2.distance - TinyHitDistOffset;
                            // The character stops 0.012 short of the reported hit. A 0.5 hit gives
                            // 0.498 - 0.01 = 0.488 of travel, and any hit closer than 0.012 gives
                            // 0.
                            float movementExecutionDistance = max(0f, hitDist - 0.01f);
                            position += remainingDisplacementDir * movementExecutionDistance;

                            float3 hitNormal = hitInfoSubstep2.normal;
                            bool collisionIsStableOnGround = motorData.SolveGrounding != 0 && 
                                dot(hitNormal, motorData.CharacterUp) >= motorData.MaxStableSlopeCos;

                            float3 obstructionNormal = BurstMathUtils.GetObstructionNormal(
                                hitNormal, wasStable, mustUnground,
                                collisionIsStableOnGround, motorData.LastGroundNormal, motorData.CharacterUp);

                            // This is the gap left between the character and the surface, measured
                            // along its normal. In the 0.5 example, a head-on hit leaves (0.498 -
                            // 0.488) * 1 = 0.01, while a grazing hit with |dot| 0.2 leaves 0.002.
                            float obstructionLeftover = (max(0f, hitDist) - movementExecutionDistance) *
                                (abs(dot(remainingDisplacementDir, hitNormal)));

                            // A gap under 0.003, or a hit closer than 0.002, produces a push-out.
                            // The 0.002 gap gives 0.001.
                            float tinyMovement = max(0f, 0.003f - obstructionLeftover) + max(0f, -hitDist);

                            if (tinyMovement > 0f)
                            {
                                // After a first-substep hit, the push-out is skipped when this
                                // normal faces against that hit's obstruction normal by more than
                                // -0.2.
                                if (!hitDetectedSubstep1 || dot(obstructionNormal, substep1ObstructionNormal) >= -0.2f)
                                {
                                    // The push-out is capped at 0.01 per run.
                                    position += obstructionNormal * min(0.01f, tinyMovement);
                                }
                            }

                            if (collisionIsStableOnGround) moveHit = true;

                            // When both substeps hit unstable surfaces, the character is in a
                            // crease.
                            if (hitDetectedSubstep1 && !hitStable && !collisionIsStableOnGround)
                            {
                                if (wasStable && !mustUnground)
                                {
                                    // A character that was stably grounded stops completely in a
                                    // crease.
                                    baseVelocity = float3.zero;
                                }
                                else
                                {
                                    // Otherwise velocity keeps only its part along the crease
                                    // line. If the two normals are parallel, normalizesafe yields
                                    // zero and velocity becomes zero.
                                    float3 obstructionTangent = normalizesafe(cross(substep1ObstructionNormal, obstructionNormal));
                                    baseVelocity = obstructionTangent * dot(baseVelocity, obstructionTangent);
                                }
                            }
                            else
                            {
                                BurstMathUtils.HandleVelocityProjection(
                                    ref baseVelocity, hitNormal, obstructionNormal,
                                    collisionIsStableOnGround, wasStable, mustUnground,
                                    motorData.LastGroundNormal, motorData.CharacterUp);
                            }

                            hitData.HasSubstep2Hit = 1;
                            hitData.Substep2HitIsStable = collisionIsStableOnGround ? (byte)1 : (byte)0;
                            hitData.Substep2ColliderInstanceID = hitInfoSubstep2.colliderInstanceID;
                            hitData.Substep2HitNormal = hitNormal;
                            hitData.Substep2HitPoint = hitInfoSubstep2.point;
                            hitData.Substep2ObstructionNormal = obstructionNormal;
                        }
                    }
                    else
                    {
                        // The cast found nothing, so the whole remaining displacement is applied.
                        position += remainingDisplacement;
                    }
                }
            }

            // Ground detection
            motorData.FoundAnyGround = 0;
            // Ground outputs are reset every run. With grounding off or ungrounding forced, the
            // character ends ungrounded with both normals equal to up.
            motorData.IsStableOnGround = 0;
            motorData.SnappingPrevented = 0;
            motorData.GroundNormal = motorData.CharacterUp;
            motorData.SurfaceNormal = motorData.CharacterUp;
            motorData.GroundPoint = float3.zero;

            if (motorData.SolveGrounding != 0)
            {
                if (mustUnground)
                {
                    // Lifts the character 0.0075 along up and skips the ground casts entirely.
                    position += motorData.CharacterUp * (0.5f * 0.015f);
                }
                else
                {
                    RaycastHit primaryCastHitInfo = PostMoveGroundHits[index];
                    RaycastHit secondaryCastHitInfo = VerifyNormalHits[index];

                    bool primaryCastFoundGround = primaryCastHitInfo.colliderInstanceID != 0 && primaryCastHitInfo.distance > 0f;
                    bool secondaryCastFoundGround = secondaryCastHitInfo.colliderInstanceID != 0 && secondaryCastHitInfo.distance > 0f;
                    bool groundSpecificationIsVerified = false;

                    float3 foundGroundNormal = motorData.CharacterUp;
                    float3 foundGroundPoint = float3.zero;
                    int foundGroundColliderID = 0;
                    // Stays 1 (flat) unless one of the casts supplies a normal.
                    float groundDot = 1f;
                    bool isStableOnGround = false;

                    if (primaryCastFoundGround)
                    {
                        foundGroundNormal = primaryCastHitInfo.normal;
                        foundGroundPoint = primaryCastHitInfo.point;
                        foundGroundColliderID = primaryCastHitInfo.colliderInstanceID;
                        groundDot = dot(foundGroundNormal, motorData.CharacterUp);
                        isStableOnGround = groundDot >= motorData.MaxStableSlopeCos;

                        // Inside polygon check
                        if (isStableOnGround)
                        {
                            // This rebuilds the probe sphere's start from the probe origin, the
                            // rotated bottom hemisphere offset and the backstep. It then moves
                            // that point down by the hit distance, which gives the sphere centre
                            // at contact.
                            float3 sweepPos = motorData.GroundProbeOriginPosition +
                                              mul(motorData.TransientRotation, motorData.CapsuleBottomHemiOffset) +
                                              (motorData.CharacterUp * motorData.GroundProbeBackstep);
                            float3 initiallyInsideDistChecker = (motorData.CharacterUp * -primaryCastHitInfo.distance) + sweepPos;
                            float distToInitialPoint = dot((initiallyInsideDistChecker - foundGroundPoint), motorData.CharacterUp);

                            // If the centre sits too little above the contact point, the hit is
                            // treated as unstable. With radius 0.5 and cos 0.707 the limit is
                            // 0.23, so flat ground at 0.5 passes while a contact low on the
                            // sphere's side fails.
                            if (distToInitialPoint < motorData.GroundProbeRadius * motorData.MaxStableSlopeCos * 0.65f)
                            {
                                isStableOnGround = false;
                            }
                        }
                    }

                    // The verification cast is consulted only when the primary cast did not give
                    // stable ground.
                    if (!isStableOnGround && secondaryCastFoundGround)
                    {
                        float secondaryCastFoundGroundSignedCos = dot((float3)secondaryCastHitInfo.normal, motorData.CharacterUp);

                        if (secondaryCastFoundGroundSignedCos >= motorData.MaxStableSlopeCos)
                        {
                            // The acceptance distance is radius / max(0.25, cos) + 0.03. Radius
                            // 0.5 on a slope with cos 0.8 gives 0.655, and the 0.25 floor keeps
                            // steep normals from exploding the value.
                            float singularityPreventionExtraDistance = motorData.CapsuleRadius / max(0.25f, secondaryCastFoundGroundSignedCos) + 0.03f;

                            if (wasStable)
                            {
                                // A character that was stable accepts ground farther away, up to
                                // the step height plus GroundDetectionExtraDistance plus 0.02.
                                float maxPossibleStepping = motorData.StepHandling == 0 ? motorData.CapsuleRadius : max(motorData.CapsuleRadius, motorData.MaxStepHeight);
                                singularityPreventionExtraDistance = motorData.CapsuleRadius / max(0.25f, secondaryCastFoundGroundSignedCos) +
                                    maxPossibleStepping + motorData.GroundDetectionExtraDistance + 0.02f;
                            }

                            if (secondaryCastHitInfo.distance <= singularityPreventionExtraDistance)
                            {
                                isStableOnGround = true;
                                groundSpecificationIsVerified = true;
                                // From here on this flag means either cast found ground.
                                primaryCastFoundGround = true;

                                foundGroundNormal = secondaryCastHitInfo.normal;
                                foundGroundPoint = secondaryCastHitInfo.point;
                                foundGroundColliderID = secondaryCastHitInfo.colliderInstanceID;
                                groundDot = secondaryCastFoundGroundSignedCos;
                            }
                        }
                    }

                    if (primaryCastFoundGround)
                    {
                        motorData.FoundAnyGround = 1;
                        motorData.IsStableOnGround = isStableOnGround ? (byte)1 : (byte)0;
                        motorData.SnappingPrevented = 0;
                        motorData.GroundNormal = foundGroundNormal;
                        motorData.SurfaceNormal = foundGroundNormal;
                        motorData.GroundPoint = foundGroundPoint;

                        hitData.HasGroundHit = 1;
                        hitData.GroundHitIsStable = isStableOnGround ? (byte)1 : (byte)0;
                        hitData.GroundColliderInstanceID = foundGroundColliderID;
                        hitData.GroundHitNormal = foundGroundNormal;
                        hitData.GroundHitPoint = foundGroundPoint;

                        if (isStableOnGround)
                        {
                            // Clamping at 0.25 bounds the divisions below on steep slopes.
                            float dotClamp = max(0.25f, groundDot);
                            float3 groundProbeOriginOffset = position - motorData.GroundProbeOriginPosition;

                            float offsetPerpHitDist;
                            if (groundSpecificationIsVerified)
                            {
                                // The gap between the capsule bottom and the ground, corrected by
                                // how far the character moved since the probe origin. With flat
                                // ground, a hit at 0.505, radius 0.5 and no offset, it is 0.005.
                                offsetPerpHitDist = secondaryCastHitInfo.distance - motorData.CapsuleRadius / dotClamp +
                                    dot(foundGroundNormal, groundProbeOriginOffset) / dotClamp;
                            }
                            else
                            {
                                float capsuleRadiusLeftoverDist = motorData.CapsuleRadius - motorData.GroundProbeRadius;
                                offsetPerpHitDist = primaryCastHitInfo.distance - motorData.GroundProbeBackstep - capsuleRadiusLeftoverDist / dotClamp +
                                    dot(foundGroundNormal, groundProbeOriginOffset) / dotClamp;
                            }

                            // The target gap is 0.01 on flat ground and grows as the slope
                            // steepens.
                            float offsetDistToStableSlope = 0.01f / dotClamp;
                            float offsetDistFromPrevMotor = dot(position - motorData.TransientPosition, motorData.CharacterUp);
                            // True when a stable movement hit has already raised the character
                            // more than 0.0005 above its previous position.
                            bool hasMovedFromPrevMotorPosition = moveHit && (offsetDistFromPrevMotor > 0.0005f);

                            if (groundSpecificationIsVerified || hasMovedFromPrevMotorPosition)
                            {
                                // In this case only gaps below the target are corrected, which can
                                // only lift the character. The 0.005 example moves it up 0.005,
                                // and gaps at or above the target are left alone.
                                if (offsetPerpHitDist >= -0.015f && offsetPerpHitDist < offsetDistToStableSlope)
                                {
                                    position -= motorData.CharacterUp * (offsetPerpHitDist - offsetDistToStableSlope);
                                }
                            }
                            else
                            {
                                // Otherwise any gap from -0.015 upward is closed to the target. A
                                // 0.05 gap pulls the character down 0.04, and deeper penetration
                                // is left as it is.
                                if (offsetPerpHitDist >= -0.015f)
                                {
                                    position -= motorData.CharacterUp * (offsetPerpHitDist - offsetDistToStableSlope);
                                }
                            }

                            // A stable movement hit steeper than the probed ground replaces
                            // GroundNormal, while SurfaceNormal keeps the probe's normal.
                            if (moveHit && hitData.HasMovementHit != 0 && hitData.MovementHitIsStable != 0 && motorData.SteppedInSubstep1 == 0)
                            {
                                float movementSlopeDot = dot(hitData.MovementHitNormal, motorData.CharacterUp);
                                if (movementSlopeDot >= motorData.MaxStableSlopeCos && movementSlopeDot < groundDot)
                                {
                                    motorData.GroundNormal = hitData.MovementHitNormal;
                                }
                            }

                            // On landing, the horizontal velocity is turned along the ground and
                            // keeps its speed, and the vertical part is dropped. For example,
                            // (3,-5,0) with up y becomes a surface tangent times 3.
                            if (!wasStable)
                            {
                                float3 velocityOnPerpOfGround = (baseVelocity - (motorData.CharacterUp * dot(baseVelocity, motorData.CharacterUp)));
                                float velocityOnPerpMagnitude = length(velocityOnPerpOfGround);

                                if (velocityOnPerpMagnitude > 0.00001f)
                                {
                                    baseVelocity = BurstMathUtils.GetDirectionTangentToSurface(
                                        velocityOnPerpOfGround, motorData.GroundNormal, motorData.CharacterUp) * velocityOnPerpMagnitude;
                                }
                                else
                                {
                                    baseVelocity = float3.zero;
                                }
                            }
                        }
                        else
                        {
                            // On unstable ground, the velocity components pointing into the slope
                            // are removed and the rest is kept.
                            float velocityDotWithCharacterUpPreStabilize = dot(baseVelocity, motorData.CharacterUp);
                            float3 velocityVertComponent = motorData.CharacterUp * velocityDotWithCharacterUpPreStabilize;
                            float3 velocityHorizComponent = baseVelocity - velocityVertComponent;

                            // The horizontal direction of the slope normal. A negative component
                            // along it means moving into the slope, and that part is removed.
                            float3 groundVertProjectedDir = normalizesafe(foundGroundNormal - motorData.CharacterUp * groundDot);
                            float vhcComponentAlongGround = dot(velocityHorizComponent, groundVertProjectedDir);

                            if (vhcComponentAlongGround < 0f)
                            {
                                velocityHorizComponent -= groundVertProjectedDir * vhcComponentAlongGround;
                            }

                            // Only when moving downward is the vertical part's push into the
                            // ground normal cancelled.
                            if (velocityDotWithCharacterUpPreStabilize < 0f)
                            {
                                float velocityVertComponentAlongGround = dot(velocityVertComponent, foundGroundNormal);
                                if (velocityVertComponentAlongGround < 0f)
                                {
                                    velocityVertComponent -= foundGroundNormal * velocityVertComponentAlongGround;
                                }
                            }

                            baseVelocity = velocityHorizComponent + velocityVertComponent;
                        }
                    }
                    else if (moveHit && hitData.HasMovementHit != 0 && hitData.MovementHitIsStable != 0)
                    {
                        // When no cast found ground, a stable movement hit still grounds the
                        // character, using that hit's normal, point and collider.
                        float3 movementGroundNormal = hitData.MovementHitNormal;
                        float3 movementGroundPoint = hitData.MovementHitPoint;

                        motorData.FoundAnyGround = 1;
                        motorData.IsStableOnGround = 1;
                        motorData.SnappingPrevented = 0;
                        motorData.GroundNormal = movementGroundNormal;
                        motorData.SurfaceNormal = movementGroundNormal;
                        motorData.GroundPoint = movementGroundPoint;

                        hitData.HasGroundHit = 1;
                        hitData.GroundHitIsStable = 1;
                        hitData.GroundColliderInstanceID = hitData.MovementColliderInstanceID;
                        hitData.GroundHitNormal = movementGroundNormal;
                        hitData.GroundHitPoint = movementGroundPoint;

                        if (!wasStable)
                        {
                            float3 velocityOnPerpOfGround = (baseVelocity - (motorData.CharacterUp * dot(baseVelocity, motorData.CharacterUp)));
                            float velocityOnPerpMagnitude = length(velocityOnPerpOfGround);

                            if (velocityOnPerpMagnitude > 0.00001f)
                            {
                                baseVelocity = BurstMathUtils.GetDirectionTangentToSurface(
                                    velocityOnPerpOfGround, movementGroundNormal, motorData.CharacterUp) * velocityOnPerpMagnitude;
                            }
                            else
                            {
                                baseVelocity = float3.zero;
                            }
                        }
                    }
                }
            }

            // Cleanup
            if (motorData.MustUngroundTimeCounter > 0f)
            {
                // The timer runs down by DeltaTime, while the MustUnground flag lasts for only one
                // run.
                motorData.MustUngroundTimeCounter -= motorData.DeltaTime;
            }
            motorData.MustUnground = 0;
            motorData.LastMovementIterationFoundAnyGround = 0;

            // Apply planar constraint
            if (motorData.HasPlanarConstraint != 0)
            {
                // Removes the displacement along the axis, measured from
                // InitialSimulationPosition. Axis z, start (0,0,2) and position (1,0,3) give
                // (1,0,2), and a zero axis leaves the position unchanged.
                float3 constraintAxis = normalizesafe(motorData.PlanarConstraintAxis);
                float3 displacementFromInitialPosition = position - motorData.InitialSimulationPosition;
                position = motorData.InitialSimulationPosition + (displacementFromInitialPosition - constraintAxis * dot(displacementFromInitialPosition, constraintAxis));
            }

            // Speeds below 0.01 are snapped to zero.
            if (lengthsq(baseVelocity) < 0.0001f)
            {
                baseVelocity = float3.zero;
            }

            // Position and velocity are stored last, after the planar constraint and the zero
            // snap.
            motorData.TransientPosition = position;
            motorData.BaseVelocity = baseVelocity;
            MotorData[index] = motorData;
            HitResults[index] = hitData;
        }
    }
}
