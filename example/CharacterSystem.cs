/*
 * Wires three KinematicCharacterController jobs to one set of persistent buffers, all sized to the
 * character count, and runs them on the calling thread. Each job gets a copy of a NativeArray
 * handle, and a copy refers to the same native memory, so a hit array filled by one batch is what
 * the later jobs read. Callers fill Motors, call Move for each slot, then call Simulate once per
 * frame and read Motors and Hits afterwards. A pass must finish for every slot, and its casts must
 * complete, before the next pass starts.
 */
using KinematicCharacterController;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the game's character system: one MotorJobData slot per character, the three passes run
    /// each fixed frame, and each frame's results carried into the next frame's inputs.
    /// </summary>
    public sealed class CharacterSystem
    {
        /// <summary>
        /// Slot i here, in Hits and in every command and hit buffer belongs to the same character,
        /// so a slot written here is what the next Simulate reads.
        /// </summary>
        public NativeArray<MotorJobData> Motors;
        /// <summary>
        /// Written by the solve pass, so it is only meaningful after Simulate returns.
        /// </summary>
        public NativeArray<MotorHitData> Hits;

        /// <summary>
        /// Execute is called directly for each index and never scheduled, so no job handle orders
        /// access to these buffers.
        /// </summary>
        private readonly PreparePhysicsCommandsJob prepare;
        private readonly PrepareSecondaryCommandsJob secondary;
        private readonly SolveCharacterMovementJob solve;

        public CharacterSystem(int count)
        {
            Motors = new NativeArray<MotorJobData>(count, Allocator.Persistent);
            Hits = new NativeArray<MotorHitData>(count, Allocator.Persistent);
            // The later jobs are handed prepare's hit arrays, so prepare has to be built first.
            prepare = new PreparePhysicsCommandsJob
            {
                MotorData = Motors,
                MoveCommands = new NativeArray<CapsulecastCommand>(count, Allocator.Persistent),
                StepCommands = new NativeArray<RaycastCommand>(count, Allocator.Persistent),
                GroundCommands = new NativeArray<SpherecastCommand>(count, Allocator.Persistent),
                Substep1Hits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
                StepHits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
                GroundHits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
            };
            secondary = new PrepareSecondaryCommandsJob
            {
                MotorData = Motors,
                Substep1Hits = prepare.Substep1Hits,
                StepHits = prepare.StepHits,
                GroundHits = prepare.GroundHits,
                Substep2Commands = new NativeArray<CapsulecastCommand>(count, Allocator.Persistent),
                PostMoveGroundCommands = new NativeArray<SpherecastCommand>(count, Allocator.Persistent),
                VerifyNormalCommands = new NativeArray<RaycastCommand>(count, Allocator.Persistent),
                Substep2Hits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
                PostMoveGroundHits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
                VerifyNormalHits = new NativeArray<RaycastHit>(count, Allocator.Persistent),
            };
            solve = new SolveCharacterMovementJob
            {
                MotorData = Motors,
                Substep1Hits = prepare.Substep1Hits,
                Substep2Hits = secondary.Substep2Hits,
                GroundHits = prepare.GroundHits,
                PostMoveGroundHits = secondary.PostMoveGroundHits,
                VerifyNormalHits = secondary.VerifyNormalHits,
                HitResults = Hits,
            };
        }

        /// <summary>
        /// A standing capsule of radius 0.5 and height 2 whose position is its bottom.
        /// </summary>
        public static MotorJobData NewCharacter(float3 position, bool grounded)
        {
            // The offsets put the hemisphere centres 0.5 and 1.5 above position, so with radius
            // 0.5 the capsule spans 0 to 2. Layers of -1 have every bit set, so every layer passes
            // a mask test. The tests expect a 20° slope to be stable and a 70° one not, which fits
            // a cosine limit of 0.5. The grounded flag seeds both Was fields, so the first frame
            // starts from ground.
            return new MotorJobData
            {
                TransientPosition = position,
                TransientRotation = quaternion.identity,
                InitialSimulationPosition = position,
                InitialSimulationRotation = quaternion.identity,
                CapsuleCenterOffset = new float3(0f, 1f, 0f),
                CapsuleBottomHemiOffset = new float3(0f, 0.5f, 0f),
                CapsuleTopHemiOffset = new float3(0f, 1.5f, 0f),
                CapsuleRadius = 0.5f,
                CapsuleHeight = 2f,
                MaxStableSlopeCos = 0.5f,
                MaxStepHeight = 0.5f,
                MinRequiredStepDepth = 0.1f,
                DeltaTime = 0.02f,
                CollidableLayers = -1,
                StableGroundLayers = -1,
                StepHandling = 1,
                SolveMovementCollisions = 1,
                SolveGrounding = 1,
                WasStableOnGround = grounded ? (byte)1 : (byte)0,
                WasFoundAnyGround = grounded ? (byte)1 : (byte)0,
                LastGroundNormal = new float3(0f, 1f, 0f),
                Active = 1,
            };
        }

        /// <summary>
        /// The example's own input: the walking velocity while grounded, gravity while airborne.
        /// </summary>
        public void Move(int index, float3 walkVelocity)
        {
            // The indexer returns a copy, so the slot is written back afterwards. Without that
            // write the change is lost.
            MotorJobData data = Motors[index];
            // Airborne, walkVelocity is ignored and 9.81 × 0.02 = 0.1962 is taken off the vertical
            // speed each frame. From rest that gives -0.5886 after three frames, with horizontal
            // speed kept.
            data.BaseVelocity = data.WasStableOnGround != 0 ? walkVelocity : data.BaseVelocity + new float3(0f, -9.81f, 0f) * data.DeltaTime;
            Motors[index] = data;
        }

        /// <summary>
        /// One fixed frame: prepare, cast, prepare the secondary casts, cast, solve, then carry the
        /// results of every active slot into its next frame.
        /// </summary>
        public void Simulate()
        {
            for (int i = 0; i < Motors.Length; i++)
            {
                prepare.Execute(i);
            }
            // Each batch is completed at once, so its hits are filled before the next pass reads
            // them.
            KCCPhysicsJobs.ScheduleCapsuleCastBatch(prepare.MoveCommands, prepare.Substep1Hits).Complete();
            KCCPhysicsJobs.ScheduleRaycastBatch(prepare.StepCommands, prepare.StepHits).Complete();
            KCCPhysicsJobs.ScheduleSphereCastBatch(prepare.GroundCommands, prepare.GroundHits).Complete();

            for (int i = 0; i < Motors.Length; i++)
            {
                secondary.Execute(i);
            }
            KCCPhysicsJobs.ScheduleCapsuleCastBatch(secondary.Substep2Commands, secondary.Substep2Hits).Complete();
            KCCPhysicsJobs.ScheduleSphereCastBatch(secondary.PostMoveGroundCommands, secondary.PostMoveGroundHits).Complete();
            KCCPhysicsJobs.ScheduleRaycastBatch(secondary.VerifyNormalCommands, secondary.VerifyNormalHits).Complete();

            for (int i = 0; i < Motors.Length; i++)
            {
                // Solve runs for inactive slots too; only the carry-over is skipped. The tests
                // expect such a slot's data to stay unchanged and its hit record to be reset.
                solve.Execute(i);
                MotorJobData data = Motors[i];
                if (data.Active == 0)
                {
                    continue;
                }
                // These copies make this frame's results next frame's starting state: Move reads
                // the ground flag, and the next sweep starts from the new pose.
                data.WasStableOnGround = data.IsStableOnGround;
                data.WasFoundAnyGround = data.FoundAnyGround;
                data.LastGroundNormal = data.GroundNormal;
                data.WasSnappingPrevented = data.SnappingPrevented;
                data.InitialSimulationPosition = data.TransientPosition;
                data.InitialSimulationRotation = data.TransientRotation;
                Motors[i] = data;
            }
        }
    }
}
