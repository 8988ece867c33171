/*
 * Burst-compiled jobs and helpers that run a kinematic character's physics queries and transform
 * writes through Unity's job system. Sweep and ray input structs are turned into
 * CapsulecastCommand or RaycastCommand entries by the prepare jobs; KCCPhysicsJobs schedules them
 * as batches into RaycastHit arrays, and FilterHitResultsJob can then shorten hit distances. The
 * transform jobs write poses by index, so their position and rotation arrays must follow the order
 * of the TransformAccessArray they run on. The Execute*Job methods run one query synchronously
 * through one-slot native buffers kept per thread and created on first use.
 */
using UnityEngine;
using UnityEngine.Jobs;
using Unity.Collections;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace KinematicCharacterController
{
    /// <summary>
    /// Marks a ground normal as stable when its angle to the character's up is within the slope
    /// limit. Both vectors are normalized, so their lengths don't matter. Example: with a 60°
    /// limit, MaxSlopeAngleCos is 0.5; a normal tilted 45° gives a dot of about 0.707, which is at
    /// least 0.5, so the slot is set to true.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, OptimizeFor = OptimizeFor.Performance)]
    public struct GroundStabilityJob : IJob
    {
        [ReadOnly] public float3 CharacterUp;

        [ReadOnly] public float3 Normal;

        /// <summary>
        /// Cosine of the slope limit, not the angle itself, so a larger value means a stricter
        /// limit.
        /// </summary>
        [ReadOnly] public float MaxSlopeAngleCos;

        /// <summary>
        /// One slot. The job runs on a copy of this struct, so the result goes to shared memory.
        /// </summary>
        [WriteOnly] public NativeArray<bool> IsStable;

        public void Execute()
        {
            float sameDirectionDot = dot(normalize(CharacterUp), normalize(Normal));
            IsStable[0] = sameDirectionDot >= MaxSlopeAngleCos;
        }
    }

    /// <summary>
    /// Blends each transform between its initial and target pose. T of 0 gives the initial pose, 1
    /// gives the target, and 0.5 gives the halfway point. math.lerp does not clamp, so a T outside
    /// 0 to 1 extrapolates the position. All four arrays are read at the transform's index, so each
    /// needs at least one entry per transform.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct CharacterInterpolationJob : IJobParallelForTransform
    {
        [ReadOnly] public float T;

        [ReadOnly] public NativeArray<float3> InitialPositions;
        [ReadOnly] public NativeArray<quaternion> InitialRotations;
        [ReadOnly] public NativeArray<float3> TargetPositions;
        [ReadOnly] public NativeArray<quaternion> TargetRotations;

        public void Execute(int index, TransformAccess transform)
        {
            transform.position = math.lerp(InitialPositions[index], TargetPositions[index], T);
            transform.rotation = math.slerp(InitialRotations[index], TargetRotations[index], T);
        }
    }

    /// <summary>
    /// Copies a stored pose straight onto each transform, with no blending.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct SetTransformJob : IJobParallelForTransform
    {
        [ReadOnly] public NativeArray<float3> Positions;
        [ReadOnly] public NativeArray<quaternion> Rotations;

        public void Execute(int index, TransformAccess transform)
        {
            transform.position = Positions[index];
            transform.rotation = Rotations[index];
        }
    }

    /// <summary>
    /// Same per-index copy of position and rotation onto transforms as SetTransformJob.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct PostSimSetTransformJob : IJobParallelForTransform
    {
        [ReadOnly]
        public NativeArray<float3> Positions;
        [ReadOnly]
        public NativeArray<quaternion> Rotations;

        public void Execute(int index, TransformAccess transform)
        {
            transform.position = Positions[index];
            transform.rotation = Rotations[index];
        }
    }

    // Job input structures for async physics queries
    public struct CharacterSweepInput
    {
        public float3 Position;
        public quaternion Rotation;
        /// <summary>
        /// Local-space offsets of the two hemisphere centres; Rotation turns them into world space
        /// around Position.
        /// </summary>
        public float3 BottomHemiOffset;
        public float3 TopHemiOffset;
        public float Radius;
        public float3 Direction;
        public float Distance;
        public int LayerMask;
        /// <summary>
        /// Grows the capsule on every side: it is added to the radius and pushes both end points
        /// outward along the rotated local up axis. A negative value shrinks the capsule.
        /// </summary>
        public float Inflate;
    }

    public struct CharacterRaycastInput
    {
        public float3 Origin;
        public float3 Direction;
        public float Distance;
        public int LayerMask;
    }

    /// <summary>
    /// Builds one capsule cast per input, so Commands must be at least as long as Inputs. Both end
    /// points start 0.002 behind the capsule along Direction, and the cast length grows by the same
    /// 0.002, so the far end stays where it was. Example: Distance 1 becomes a cast of 1.002.
    /// Reported hit distances are measured from the backed-off start. This offset assumes Direction
    /// has unit length; otherwise it scales with that length.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct PrepareCapsuleSweepCommandsJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<CharacterSweepInput> Inputs;
        
        [WriteOnly]
        public NativeArray<CapsulecastCommand> Commands;

        public void Execute(int index)
        {
            var input = Inputs[index];
            float3 point1 = input.Position + mul(input.Rotation, input.BottomHemiOffset) - input.Direction * 0.002f;
            float3 point2 = input.Position + mul(input.Rotation, input.TopHemiOffset) - input.Direction * 0.002f;
            
            // Example: Radius 0.5 and Inflate 0.01 give a radius of 0.51, with each end point
            // moved 0.01 outward along the rotated local Y axis.
            if (input.Inflate != 0f)
            {
                point1 += mul(input.Rotation, new float3(0f, -input.Inflate, 0f));
                point2 += mul(input.Rotation, new float3(0f, input.Inflate, 0f));
            }

            Commands[index] = new CapsulecastCommand(
                point1,
                point2,
                input.Radius + input.Inflate,
                input.Direction,
                input.Distance + 0.002f,
                input.LayerMask
            );
        }
    }

    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct PrepareRaycastCommandsJob : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<CharacterRaycastInput> Inputs;
        
        [WriteOnly]
        public NativeArray<RaycastCommand> Commands;

        public void Execute(int index)
        {
            var input = Inputs[index];
            // The last argument limits each command to one hit, so the results array needs one
            // slot per command.
            Commands[index] = new RaycastCommand(
                input.Origin,
                input.Direction,
                input.Distance,
                input.LayerMask,
                1
            );
        }
    }

    // Helper job to apply the backstep offset to hit results
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = false, OptimizeFor = OptimizeFor.Performance)]
    public struct FilterHitResultsJob : IJobParallelFor
    {
        /// <summary>
        /// Read and written in place; a hit is only stored back when its distance changes.
        /// </summary>
        public NativeArray<RaycastHit> Hits;
        [ReadOnly]
        public float BackstepOffset;

        public void Execute(int index)
        {
            var hit = Hits[index];
            // Entries at distance 0, such as shapes already overlapping at the start, stay
            // unchanged. Example: 0.5 with a BackstepOffset of 0.002 becomes 0.498. A distance
            // smaller than the offset becomes negative.
            if (hit.distance > 0f)
            {
                hit.distance -= BackstepOffset;
                Hits[index] = hit;
            }
        }
    }

    // High-level wrapper for async physics queries
    public static class KCCPhysicsJobs
    {
        /// <summary>
        /// Forwards to Unity's batch scheduling. The returned handle must be completed before the
        /// results are read or either array is disposed. A minCommandsPerJob of 1 lets each command
        /// go to its own worker.
        /// </summary>
        public static JobHandle ScheduleCapsuleCastBatch(
            NativeArray<CapsulecastCommand> commands,
            NativeArray<RaycastHit> results,
            int minCommandsPerJob = 1,
            JobHandle dependsOn = default)
        {
            return CapsulecastCommand.ScheduleBatch(commands, results, minCommandsPerJob, dependsOn);
        }

        public static JobHandle ScheduleRaycastBatch(
            NativeArray<RaycastCommand> commands,
            NativeArray<RaycastHit> results,
            int minCommandsPerJob = 1,
            JobHandle dependsOn = default)
        {
            return RaycastCommand.ScheduleBatch(commands, results, minCommandsPerJob, dependsOn);
        }

        public static JobHandle ScheduleSphereCastBatch(
            NativeArray<SpherecastCommand> commands,
            NativeArray<RaycastHit> results,
            int minCommandsPerJob = 1,
            JobHandle dependsOn = default)
        {
            return SpherecastCommand.ScheduleBatch(commands, results, minCommandsPerJob, dependsOn);
        }

        /// <summary>
        /// The check looks only at the commands array because both arrays are always created
        /// together. They are Persistent with one slot each, so they can be reused across calls on
        /// the same thread.
        /// </summary>
        private static void EnsureCapsuleBuffer()
        {
            if (!_tlsCapsuleCommands.IsCreated)
            {
                _tlsCapsuleCommands = new NativeArray<CapsulecastCommand>(1, Allocator.Persistent);
                _tlsCapsuleResults = new NativeArray<RaycastHit>(1, Allocator.Persistent);
            }
        }

        private static void EnsureRaycastBuffer()
        {
            if (!_tlsRaycastCommands.IsCreated)
            {
                _tlsRaycastCommands = new NativeArray<RaycastCommand>(1, Allocator.Persistent);
                _tlsRaycastResults = new NativeArray<RaycastHit>(1, Allocator.Persistent);
            }
        }

        // Synchronous versions for single query operations
        [System.ThreadStatic]
        private static NativeArray<CapsulecastCommand> _tlsCapsuleCommands;
        /// <summary>
        /// ThreadStatic gives each thread its own arrays, so callers on different threads never
        /// write the same slot. A new thread starts with default arrays, whose IsCreated is false,
        /// and these are set up by the Ensure methods.
        /// </summary>
        [System.ThreadStatic]
        private static NativeArray<RaycastHit> _tlsCapsuleResults;
        [System.ThreadStatic]
        private static NativeArray<RaycastCommand> _tlsRaycastCommands;
        [System.ThreadStatic]
        private static NativeArray<RaycastHit> _tlsRaycastResults;

        /// <summary>
        /// Runs a single capsule cast as a one-command batch and blocks until it is done. Returns 1
        /// and fills closestHit, and hits[0] when that array has room, for an accepted hit.
        /// Otherwise it returns 0 and leaves closestHit at default.
        /// </summary>
        public static int ExecuteCapsuleCastJob(
            Vector3 point1, 
            Vector3 point2, 
            float radius, 
            Vector3 direction, 
            float distance, 
            int layerMask, 
            RaycastHit[] hits,
            out RaycastHit closestHit,
            System.Func<Collider, bool> validityChecker = null,
            float backstepOffset = 0f)
        {
            EnsureCapsuleBuffer();

            _tlsCapsuleCommands[0] = new CapsulecastCommand(point1, point2, radius, direction, distance, layerMask);

            var handle = CapsulecastCommand.ScheduleBatch(_tlsCapsuleCommands, _tlsCapsuleResults, 1, default);
            // Must finish before the shared result slot is read on this thread.
            handle.Complete();

            RaycastHit unityHit = _tlsCapsuleResults[0];
            
            // Initialize output
            closestHit = default;
            int result = 0;
            
            // A null collider means the cast hit nothing.
            if (unityHit.collider != null)
            {
                // Apply backstep offset if needed
                if (backstepOffset > 0f)
                {
                    unityHit.distance -= backstepOffset;
                }
                
                // A null checker gives null, which is not false, so the hit is accepted. Only a
                // checker that returns false rejects it; the method then returns 0 even though
                // something was hit.
                if (validityChecker?.Invoke(unityHit.collider) != false)
                {
                    closestHit = unityHit;
                    
                    if (hits != null && hits.Length > 0)
                    {
                        // Single result, store in first slot
                        hits[0] = unityHit;
                    }
                    
                    result = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Same one-slot synchronous flow as ExecuteCapsuleCastJob, with a single ray and no
        /// backstep adjustment.
        /// </summary>
        public static int ExecuteRaycastJob(
            Vector3 origin,
            Vector3 direction,
            float distance,
            int layerMask,
            RaycastHit[] hits,
            out RaycastHit closestHit,
            System.Func<Collider, bool> validityChecker = null)
        {
            EnsureRaycastBuffer();

            _tlsRaycastCommands[0] = new RaycastCommand(origin, direction, distance, layerMask, 1);

            var handle = RaycastCommand.ScheduleBatch(_tlsRaycastCommands, _tlsRaycastResults, 1, default);
            handle.Complete();

            RaycastHit unityHit = _tlsRaycastResults[0];
            
            // Initialize output
            closestHit = default;
            int result = 0;
            
            if (unityHit.collider != null)
            {
                if (validityChecker?.Invoke(unityHit.collider) != false)
                {
                    closestHit = unityHit;
                    
                    if (hits != null && hits.Length > 0)
                    {
                        // Single result, store in first slot
                        hits[0] = unityHit;
                    }
                    
                    result = 1;
                }
            }

            return result;
        }

        // Utility method to create capsule cast commands
        public static CapsulecastCommand CreateSweepCommand(
            Vector3 position,
            Quaternion rotation,
            Vector3 bottomHemiOffset,
            Vector3 topHemiOffset,
            float radius,
            Vector3 direction,
            float distance,
            int layerMask,
            float inflate = 0f)
        {
            // Main-thread counterpart of PrepareCapsuleSweepCommandsJob, using the same 0.002
            // back-off and extra length.
            Vector3 point1 = position + rotation * bottomHemiOffset - direction * 0.002f;
            Vector3 point2 = position + rotation * topHemiOffset - direction * 0.002f;
            
            if (inflate != 0f)
            {
                // Same offsets as the job's (0, -inflate, 0) and (0, inflate, 0) in local space.
                point1 += rotation * Vector3.down * inflate;
                point2 += rotation * Vector3.up * inflate;
            }

            return new CapsulecastCommand(
                point1,
                point2,
                radius + inflate,
                direction,
                distance + 0.002f,
                layerMask
            );
        }

        // Utility method to create capsule cast commands for ground detection (with backstep)
        public static CapsulecastCommand CreateGroundSweepCommand(
            Vector3 position,
            Quaternion rotation,
            Vector3 bottomHemiOffset,
            Vector3 topHemiOffset,
            float radius,
            Vector3 direction,
            float distance,
            int layerMask,
            float backstepDistance)
        {
            // Uses a caller-chosen back-off and no inflate. Example: backstepDistance 0.1 and
            // distance 0.5 start the cast 0.1 behind the capsule with a length of 0.6, so for a
            // unit direction the far end stays 0.5 ahead. Hit distances include the back-off, and
            // FilterHitResultsJob with the same offset measures them from the real position again.
            Vector3 point1 = position + rotation * bottomHemiOffset - direction * backstepDistance;
            Vector3 point2 = position + rotation * topHemiOffset - direction * backstepDistance;

            return new CapsulecastCommand(
                point1,
                point2,
                radius,
                direction,
                distance + backstepDistance,
                layerMask
            );
        }

        // Utility method to create raycast commands
        public static RaycastCommand CreateRaycastCommand(
            Vector3 origin,
            Vector3 direction,
            float distance,
            int layerMask)
        {
            // Asks for at most one hit, matching the one-slot results used elsewhere.
            return new RaycastCommand(origin, direction, distance, layerMask, 1);
        }
    }
}
