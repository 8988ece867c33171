/*
 * Builds the first batch of physics queries for each character motor in parallel. It applies a
 * pending rotation and computes the frame's displacement from the MovePosition target, base
 * velocity and attached rigidbody velocity. That displacement is projected against any stored
 * overlap and stripped of the planar-constraint axis. It then writes a capsule sweep for the move,
 * a forward ray at step height and a downward sphere probe for ground, using no-op commands
 * wherever a query isn't needed. The updated motor data is written back, and
 * PrepareSecondaryCommandsJob reads it together with the hit arrays cleared here.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace KinematicCharacterController
{
    [BurstCompile(FloatMode = FloatMode.Fast, FloatPrecision = FloatPrecision.Standard, OptimizeFor = OptimizeFor.Performance)]
    public struct PreparePhysicsCommandsJob : IJobParallelFor
    {
        public PhysicsScene DefaultPhysicsScene;
        public NativeArray<MotorJobData> MotorData;

        [WriteOnly] public NativeArray<CapsulecastCommand> MoveCommands;
        [WriteOnly] public NativeArray<RaycastCommand> StepCommands;
        [WriteOnly] public NativeArray<SpherecastCommand> GroundCommands;

        [WriteOnly] public NativeArray<RaycastHit> Substep1Hits;
        [WriteOnly] public NativeArray<RaycastHit> StepHits;
        [WriteOnly] public NativeArray<RaycastHit> GroundHits;

        public void Execute(int index)
        {
            // Clearing the hits leaves colliderInstanceID at 0, which the secondary job reads as
            // "no hit" for slots that got a no-op command.
            Substep1Hits[index] = default;
            StepHits[index] = default;
            GroundHits[index] = default;

            // The struct is edited as a local copy and written back at the end; the inactive early
            // return skips the write-back, so inactive motor data stays as it was.
            MotorJobData data = MotorData[index];

            if (data.Active == 0)
            {
                MoveCommands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                StepCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
                GroundCommands[index] = BurstMathUtils.NoOpSphereCommand(DefaultPhysicsScene);
                return;
            }

            // The pending rotation is applied first so that the up, forward and right axes below
            // come from the new rotation.
            if (data.MoveRotationDirty != 0)
            {
                data.TransientRotation = data.MoveRotationTarget;
                data.MoveRotationDirty = 0;
            }

            data.CharacterUp = math.mul(data.TransientRotation, new float3(0f, 1f, 0f));
            data.CharacterForward = math.mul(data.TransientRotation, new float3(0f, 0f, 1f));
            data.CharacterRight = math.mul(data.TransientRotation, new float3(1f, 0f, 0f));

            // A set MustUnground flag or a positive ungrounding timer forces airborne handling and
            // cancels last frame's grounding.
            bool wasStableOnGround = data.WasStableOnGround != 0 && data.MustUnground == 0 && data.MustUngroundTimeCounter <= 0f;
            bool mustUnground = data.MustUnground != 0 || data.MustUngroundTimeCounter > 0f;

            float3 moveDisplacement = float3.zero;
            if (data.MovePositionDirty != 0)
            {
                moveDisplacement = data.MovePositionTarget - data.TransientPosition;
                data.MovePositionDirty = 0;

                // A grounded MovePosition with an up component of at most 0.02 is laid along the
                // last ground normal and keeps its length. For example, (1,0,0) on normal
                // (-0.6,0.8,0) becomes (0.8,0.6,0).
                if (wasStableOnGround && math.dot(moveDisplacement, data.CharacterUp) <= 0.02f)
                {
                    float mag = math.length(moveDisplacement);
                    if (mag > 1e-6f)
                    {
                        float3 groundedDirection = BurstMathUtils.GetDirectionTangentToSurface(moveDisplacement, data.LastGroundNormal, data.CharacterUp);
                        // Skips the redirection when the tangent came back near zero, for example
                        // when the move is parallel to up.
                        if (math.lengthsq(groundedDirection) > 1e-5f)
                        {
                            moveDisplacement = groundedDirection * mag;
                        }
                    }
                }
            }

            if (data.HasOverlap != 0)
            {
                bool overlapStable = data.OverlapIsStable != 0 && !mustUnground;

                // Velocity and move displacement are each projected only when they point into the
                // overlap normal.
                if (math.dot(data.BaseVelocity, data.OverlapNormal) < 0f)
                {
                    BurstMathUtils.HandleVelocityProjection(
                        ref data.BaseVelocity,
                        data.OverlapNormal,
                        data.OverlapNormal,
                        overlapStable,
                        data.WasStableOnGround != 0,
                        mustUnground,
                        data.LastGroundNormal,
                        data.CharacterUp);
                }

                if (math.dot(moveDisplacement, data.OverlapNormal) < 0f)
                {
                    BurstMathUtils.HandleVelocityProjection(
                        ref moveDisplacement,
                        data.OverlapNormal,
                        data.OverlapNormal,
                        overlapStable,
                        data.WasStableOnGround != 0,
                        mustUnground,
                        data.LastGroundNormal,
                        data.CharacterUp);
                }
            }

            // The velocity contribution is scaled by the frame time; base velocity (2,0,0) at
            // DeltaTime 0.02 adds 0.04 along x.
            float3 displacement = moveDisplacement + ((data.BaseVelocity + data.AttachedRigidbodyVelocity) * data.DeltaTime);

            if (data.HasPlanarConstraint != 0)
            {
                float3 axis = math.normalizesafe(data.PlanarConstraintAxis, default);
                // Removes the component along the constraint axis so that the character stays in
                // the constrained plane.
                displacement -= axis * math.dot(displacement, axis);
            }

            float distanceSquared = math.lengthsq(displacement);

            if (data.SolveMovementCollisions != 0 && distanceSquared > 1e-8f)
            {
                float distance = math.sqrt(distanceSquared);
                float3 direction = displacement / distance;

                // Both hemisphere centres start 0.002 behind the position, so the cast length adds
                // that back plus a 0.01 margin; a 0.04 move casts 0.052.
                float3 bottomHemi = data.TransientPosition + math.mul(data.TransientRotation, data.CapsuleBottomHemiOffset) - (direction * 0.002f);
                float3 topHemi = data.TransientPosition + math.mul(data.TransientRotation, data.CapsuleTopHemiOffset) - (direction * 0.002f);

                MoveCommands[index] = new CapsulecastCommand(DefaultPhysicsScene, bottomHemi, topHemi, data.CapsuleRadius, direction, distance + 0.01f + 0.002f, data.CollidableLayers);

                if (data.StepHandling != 0 && (data.WasStableOnGround != 0 || data.AllowSteppingWithoutStableGrounding != 0))
                {
                    float3 horizontalDisplacement = displacement - (data.CharacterUp * math.dot(displacement, data.CharacterUp));
                    float horizontalDisplacementSq = math.lengthsq(horizontalDisplacement);
                    if (horizontalDisplacementSq > 1e-8f)
                    {
                        float horizontalDistance = math.sqrt(horizontalDisplacementSq);
                        float3 horizontalDirection = horizontalDisplacement / horizontalDistance;
                        // The step ray starts MaxStepHeight + 0.01 above the position and runs
                        // horizontally. With radius 0.5, step height 0.3 and a 0.04 horizontal
                        // move, it starts 0.31 up and reaches 0.57.
                        float3 stepRaycastStartPoint = data.TransientPosition + (data.CharacterUp * (data.MaxStepHeight + 0.01f));
                        float stepCastLength = data.CapsuleRadius + horizontalDistance + 0.03f;
                        StepCommands[index] = new RaycastCommand(DefaultPhysicsScene, stepRaycastStartPoint, horizontalDirection, stepCastLength, data.CollidableLayers, 1);
                    }
                    else
                    {
                        StepCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
                    }
                }
                else
                {
                    StepCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
                }
            }
            else
            {
                // With collision solving off, the displacement is applied at once. With solving on
                // but a negligible displacement, nothing moves. Both cases get no-op sweeps.
                if (data.SolveMovementCollisions == 0 && distanceSquared > 0f)
                {
                    data.TransientPosition += displacement;
                }

                MoveCommands[index] = BurstMathUtils.NoOpCapsuleCommand(DefaultPhysicsScene);
                StepCommands[index] = BurstMathUtils.NoOpRayCommand(DefaultPhysicsScene);
            }

            // The probe sphere is 0.01 thinner than the capsule but never below 0.01. Radius and
            // backstep are stored so that the post-move probe in the secondary job reuses them.
            float groundProbeRadius = math.max(0.01f, data.CapsuleRadius - 0.01f);
            float groundProbeBackstep = 0.1f;

            data.GroundProbeBackstep = groundProbeBackstep;
            data.GroundProbeRadius = groundProbeRadius;

            if (data.SolveGrounding != 0 && !mustUnground)
            {
                // The probe starts one backstep above the bottom hemisphere centre and casts back
                // down through it, so ground already touching the capsule is still found.
                float3 groundProbeStart = data.TransientPosition + math.mul(data.TransientRotation, data.CapsuleBottomHemiOffset) + (data.CharacterUp * groundProbeBackstep);

                float downwardCheckLength = 0.024999999f;
                // Only a motor grounded last frame with snapping allowed gets the long reach. With
                // radius 0.5, step 0.3 and no extra distance that is 0.52, for a total cast of
                // 0.62.
                if (data.WasSnappingPrevented == 0 && data.WasStableOnGround != 0)
                {
                    downwardCheckLength = (data.StepHandling == 0 ? data.CapsuleRadius : math.max(data.CapsuleRadius, data.MaxStepHeight)) + data.GroundDetectionExtraDistance + 0.02f;
                }

                // Ground probes only see layers that are both collidable and stable ground.
                int groundLayers = data.CollidableLayers & data.StableGroundLayers;

                GroundCommands[index] = new SpherecastCommand(DefaultPhysicsScene, groundProbeStart, groundProbeRadius, -data.CharacterUp, groundProbeBackstep + downwardCheckLength, groundLayers);
            }
            else
            {
                GroundCommands[index] = BurstMathUtils.NoOpSphereCommand(DefaultPhysicsScene);
            }

            // Every position field starts at the current position and the second-substep flags are
            // cleared; the secondary job overwrites them from the sweep results.
            data.RemainingDisplacement = displacement;
            data.PreSubstep2Position = data.TransientPosition;
            data.PostStep1Position = data.TransientPosition;
            data.GroundProbeOriginPosition = data.TransientPosition;
            data.NeedsSecondSubstep = 0;
            data.SteppedInSubstep1 = 0;

            MotorData[index] = data;
        }
    }
}
