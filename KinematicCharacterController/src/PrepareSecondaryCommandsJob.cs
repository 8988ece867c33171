/*
 * Reads the first batch of cast results for each motor in parallel and builds the second batch. It
 * moves the predicted position up to the capsule sweep's hit, pushes it out of shallow contact,
 * and then either steps up onto a ledge or projects the leftover displacement onto the obstruction
 * and queues a second capsule sweep. From the predicted end position it then queues a downward
 * sphere probe and a ray that checks the ground normal. TransientPosition is not changed here; the
 * predicted positions, the leftover displacement and the NeedsSecondSubstep flag are written back
 * for the next stage.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace KinematicCharacterController
{
    [BurstCompile(FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard, OptimizeFor = OptimizeFor.Performance)]
    public struct PrepareSecondaryCommandsJob : IJobParallelFor
    {
        public PhysicsScene DefaultPhysicsScene;
        public NativeArray<MotorJobData> MotorData;

        [ReadOnly] public NativeArray<RaycastHit> Substep1Hits;
        [ReadOnly] public NativeArray<RaycastHit> StepHits;
        [ReadOnly] public NativeArray<RaycastHit> GroundHits;

        [WriteOnly] public NativeArray<CapsulecastCommand> Substep2Commands;
        [WriteOnly] public NativeArray<SpherecastCommand> PostMoveGroundCommands;
        [WriteOnly] public NativeArray<RaycastCommand> VerifyNormalCommands;

        [WriteOnly] public NativeArray<RaycastHit> Substep2Hits;
        [WriteOnly] public NativeArray<RaycastHit> PostMoveGroundHits;
        [WriteOnly] public NativeArray<RaycastHit> VerifyNormalHits;

        public void Execute(int index)
        {
            Substep2Hits[index] = default;
            PostMoveGroundHits[index] = default;
            VerifyNormalHits[index] = default;

            MotorJobData data = MotorData[index];

            if (data.Active == 0)
            {
                Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                PostMoveGroundCommands[index] = BurstMathUtils.NoOpSphereCommand(DefaultPhysicsScene);
                VerifyNormalCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
                return;
            }

            // RemainingDisplacement holds the full frame displacement computed by
            // PreparePhysicsCommandsJob.
            float3 displacement = data.RemainingDisplacement;
            float distanceSquared = math.lengthsq(displacement);
            float3 substep1Position = data.TransientPosition;

            bool hasSubstep2 = false;
            // Here grounding comes straight from last frame's flag; ungrounding is tracked
            // separately in mustUnground.
            bool wasStableOnGround = data.WasStableOnGround != 0;
            bool mustUnground = data.MustUnground != 0 || data.MustUngroundTimeCounter > 0f;

            if (data.SolveMovementCollisions != 0 && distanceSquared > 1e-8f)
            {
                RaycastHit substep1Hit = Substep1Hits[index];
                // An ID of 0 means the sweep missed or its slot was a no-op, since the first job
                // cleared these hits.
                bool hasHit = substep1Hit.colliderInstanceID != 0;

                if (hasHit)
                {
                    // A hit at distance 0 means the sweep started in contact; the character then
                    // stays put and the leftover is cleared.
                    if (substep1Hit.distance > 0f)
                    {
                        float distance = math.sqrt(distanceSquared);
                        float3 direction = displacement / distance;

                        // Subtracting 0.002 removes the backstep built into the sweep's start,
                        // giving the free distance from the real position.
                        float rigidbodyIncrement = substep1Hit.distance - 0.002f;
                        float3 hitNormal = substep1Hit.normal;

                        // The position advances to 0.01 short of the hit. A hit at 0.03 gives an
                        // increment of 0.028 and an advance of 0.018, leaving 0.022 of a 0.04
                        // move.
                        float sweepStackingRemedyBackstep = math.max(0f, rigidbodyIncrement - 0.01f);
                        substep1Position += direction * sweepStackingRemedyBackstep;
                        distance = math.max(0f, distance - sweepStackingRemedyBackstep);

                        float obstructionNormalAngleFromVertical = math.dot(hitNormal, data.CharacterUp);
                        // The hit counts as stable ground only when grounding is solved and the
                        // normal's up component reaches the cosine of the maximum slope.
                        bool substep1StableOnHit = data.SolveGrounding != 0 && obstructionNormalAngleFromVertical >= data.MaxStableSlopeCos;

                        float3 substep1ObstructionNormal = BurstMathUtils.GetObstructionNormal(hitNormal, wasStableOnGround, mustUnground, substep1StableOnHit, data.LastGroundNormal, data.CharacterUp);

                        // The remaining gap is measured along the hit normal. Head-on, the gap of
                        // 0.01 exceeds 0.003, so there is no push. At a glancing dot of 0.2 the
                        // gap is 0.002, so the position is pushed 0.001 along the obstruction
                        // normal, capped at 0.01.
                        float rigidbodyIncrementWorld = (math.max(0f, rigidbodyIncrement) - sweepStackingRemedyBackstep) * math.abs(math.dot(direction, hitNormal));
                        float substep1Overlap = math.max(0f, 0.003f - rigidbodyIncrementWorld) + math.max(0f, -rigidbodyIncrement);

                        if (substep1Overlap > 0f)
                        {
                            substep1Position += substep1ObstructionNormal * math.min(0.01f, substep1Overlap);
                        }

                        RaycastHit stepHit = StepHits[index];
                        bool stepping = false;

                        if (data.SolveGrounding != 0 && data.StepHandling != 0)
                        {
                            if (wasStableOnGround || data.AllowSteppingWithoutStableGrounding != 0)
                            {
                                // Only unstable, nearly vertical hits qualify, with |normal·up| at
                                // most 0.25. The step is taken when the step ray missed, or when
                                // it hit with distance 0 or less because it started inside
                                // geometry.
                                if (!substep1StableOnHit && math.abs(obstructionNormalAngleFromVertical) <= 0.25f)
                                {
                                    stepping = stepHit.colliderInstanceID != 0 ? (stepHit.distance <= 0f) : true;
                                }
                            }
                        }

                        if (stepping)
                        {
                            float3 horizontalDisplacement = direction * distance - (data.CharacterUp * math.dot(direction * distance, data.CharacterUp));
                            // Stepping raises the position by the full step height and applies the
                            // horizontal leftover at once, with no second sweep. The flag set
                            // below gives the ground probe its long reach to find the step top.
                            substep1Position += (data.CharacterUp * data.MaxStepHeight) + horizontalDisplacement;

                            data.SteppedInSubstep1 = 1;
                            data.LastMovementIterationFoundAnyGround = 1;
                            data.RemainingDisplacement = float3.zero;

                            Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                        }
                        else if (distance > 1e-5f)
                        {
                            float3 leftoverDisplacement = direction * distance;

                            BurstMathUtils.HandleVelocityProjection(
                                ref leftoverDisplacement,
                                hitNormal,
                                substep1ObstructionNormal,
                                substep1StableOnHit,
                                wasStableOnGround,
                                mustUnground,
                                data.LastGroundNormal,
                                data.CharacterUp);

                            // The constraint is applied again because the projection can bring
                            // back motion along the axis.
                            if (data.HasPlanarConstraint != 0)
                            {
                                float3 axis = math.normalizesafe(data.PlanarConstraintAxis, default);
                                leftoverDisplacement -= axis * math.dot(leftoverDisplacement, axis);
                            }

                            float secondarySquaredLength = math.lengthsq(leftoverDisplacement);
                            if (secondarySquaredLength > 1e-8f)
                            {
                                float secondaryDistance = math.sqrt(secondarySquaredLength);
                                float3 secondaryDirection = leftoverDisplacement / secondaryDistance;

                                // The second sweep starts 0.002 off the hit surface along its
                                // normal and 0.002 behind along the new direction, so it does not
                                // begin in contact with the surface just hit.
                                float3 surfaceOffset = hitNormal * 0.002f;
                                float3 bottomHemiSecondary = substep1Position + surfaceOffset + math.mul(data.TransientRotation, data.CapsuleBottomHemiOffset) - (secondaryDirection * 0.002f);
                                float3 topHemiSecondary = substep1Position + surfaceOffset + math.mul(data.TransientRotation, data.CapsuleTopHemiOffset) - (secondaryDirection * 0.002f);
                                Substep2Commands[index] = new CapsulecastCommand(DefaultPhysicsScene, bottomHemiSecondary, topHemiSecondary, data.CapsuleRadius, secondaryDirection, secondaryDistance + 0.01f + 0.002f, data.CollidableLayers);

                                data.RemainingDisplacement = leftoverDisplacement;
                                hasSubstep2 = true;
                            }
                            else
                            {
                                Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                                data.RemainingDisplacement = float3.zero;
                            }
                        }
                        else
                        {
                            Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                            data.RemainingDisplacement = float3.zero;
                        }
                    }
                    else
                    {
                        Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                        data.RemainingDisplacement = float3.zero;
                    }
                }
                else
                {
                    // With no hit, the whole displacement is applied.
                    substep1Position += displacement;

                    Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                    data.RemainingDisplacement = float3.zero;
                }
            }
            else
            {
                Substep2Commands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                data.RemainingDisplacement = float3.zero;
            }

            // When a second sweep is pending, ground is probed at the unswept end of the leftover
            // displacement.
            float3 groundProbingPosition = hasSubstep2 ? substep1Position + data.RemainingDisplacement : substep1Position;

            if (data.SolveGrounding != 0 && !mustUnground)
            {
                float groundProbeBackstep = data.GroundProbeBackstep;
                float groundProbeRadius = data.GroundProbeRadius;

                float3 groundProbeStart = groundProbingPosition + math.mul(data.TransientRotation, data.CapsuleBottomHemiOffset);
                float3 groundProbeBackstepStart = groundProbeStart + (data.CharacterUp * groundProbeBackstep);

                float downwardCheckLength = 0.024999999f;
                // The long reach applies when snapping is allowed and the motor was grounded or
                // just stepped; otherwise the probe only reaches 0.024999999.
                if (data.WasSnappingPrevented == 0)
                {
                    if (wasStableOnGround || data.SteppedInSubstep1 != 0)
                    {
                        downwardCheckLength = (data.StepHandling == 0 ? data.CapsuleRadius : math.max(data.CapsuleRadius, data.MaxStepHeight)) + data.GroundDetectionExtraDistance + 0.02f;
                    }
                }

                int groundLayers = data.CollidableLayers & data.StableGroundLayers;

                PostMoveGroundCommands[index] = new SpherecastCommand(DefaultPhysicsScene, groundProbeBackstepStart, groundProbeRadius, -data.CharacterUp, groundProbeBackstep + downwardCheckLength, groundLayers);
                // The verification ray runs from the hemisphere centre to radius +
                // downwardCheckLength below it, close to the depth reached by the sphere probe's
                // lower surface.
                VerifyNormalCommands[index] = new RaycastCommand(DefaultPhysicsScene, groundProbeStart, -data.CharacterUp, data.CapsuleRadius + downwardCheckLength, groundLayers, 1);
            }
            else
            {
                PostMoveGroundCommands[index] = BurstMathUtils.NoOpSphereCommand(DefaultPhysicsScene);
                VerifyNormalCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
            }

            data.PreSubstep2Position = substep1Position;
            data.PostStep1Position = substep1Position;
            data.GroundProbeOriginPosition = groundProbingPosition;
            // This flag tells later code whether Substep2Hits holds a real sweep result.
            data.NeedsSecondSubstep = hasSubstep2 ? (byte)1 : (byte)0;

            MotorData[index] = data;
        }
    }
}
