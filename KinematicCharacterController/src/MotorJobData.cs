/*
 * Holds the per-character records that SolveCharacterMovementJob reads and writes through
 * NativeArrays. MotorJobData carries one character's pose, velocity, capsule shape, settings and
 * ground state into the job and back out. MotorHitData reports the movement, second-substep and
 * ground hits found for that character. Flags are bytes, with 0 meaning false, and every field is
 * an unmanaged value, which lets both structs live in native containers.
 */
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace KinematicCharacterController
{
    public enum RigidBodyMultidirectionalCalculation
    {
        None = 0,
        Kinematic,
        SimulatedDynamic
    }

    /// <summary>
    /// One result record per character, stored at the same index as its MotorJobData. A default
    /// (all-zero) record means no hit of any kind, and that is what inactive characters receive.
    /// </summary>
    public struct MotorHitData
    {
        public byte HasMovementHit;
        public byte MovementHitIsStable;
        public byte ValidStepDetected;
        public int MovementColliderInstanceID;
        /// <summary>
        /// The raw surface normal of the first-substep hit. MovementObstructionNormal holds the
        /// normal after BurstMathUtils.GetObstructionNormal adjusts it for grounding, and velocity
        /// is projected against that one.
        /// </summary>
        public float3 MovementHitNormal;
        public float3 MovementHitPoint;
        public float3 MovementObstructionNormal;
        /// <summary>
        /// The job's starting position for the frame, taken before the second substep moves the
        /// character.
        /// </summary>
        public float3 AtCharacterPosition;
        public quaternion AtCharacterRotation;

        /// <summary>
        /// Filled only when the second-substep cast reported a collider at a distance greater than
        /// zero.
        /// </summary>
        public byte HasSubstep2Hit;
        public byte Substep2HitIsStable;
        public int Substep2ColliderInstanceID;
        public float3 Substep2HitNormal;
        public float3 Substep2HitPoint;
        public float3 Substep2ObstructionNormal;

        /// <summary>
        /// Filled from the post-move ground cast or the verification cast, or copied from a stable
        /// movement hit when neither cast finds ground.
        /// </summary>
        public byte HasGroundHit;
        public byte GroundHitIsStable;
        public int GroundColliderInstanceID;
        public float3 GroundHitNormal;
        public float3 GroundHitPoint;
    }

    /// <summary>
    /// The job reads this struct at its index, changes its position, velocity, ground outputs and
    /// unground counters, then writes it back.
    /// </summary>
    public struct MotorJobData
    {
        // Transient state (read-write)
        public float3 TransientPosition;
        public quaternion TransientRotation;
        public float3 InitialSimulationPosition;
        public quaternion InitialSimulationRotation;
        public float3 BaseVelocity;
        public float3 AttachedRigidbodyVelocity;
        public float3 CharacterUp;
        public float3 CharacterForward;
        public float3 CharacterRight;

        // Capsule geometry (read-only)
        public float3 CapsuleCenterOffset;
        public float3 CapsuleBottomHemiOffset;
        public float3 CapsuleTopHemiOffset;
        public float CapsuleRadius;
        public float CapsuleHeight;
        public float GroundDetectionExtraDistance;
        /// <summary>
        /// A normal counts as stable when dot(normal, CharacterUp) is at least this value, so 0.707
        /// admits slopes up to about 45 degrees.
        /// </summary>
        public float MaxStableSlopeCos;
        public float MaxStepHeight;
        public float MinRequiredStepDepth;

        // Timing
        public float DeltaTime;

        // Movement targets
        public float3 MovePositionTarget;
        public quaternion MoveRotationTarget;
        public float3 PlanarConstraintAxis;

        // Config
        public int CollidableLayers;
        public int StableGroundLayers;
        /// <summary>
        /// Compared only against zero. Zero caps the verification distance at CapsuleRadius instead
        /// of max(CapsuleRadius, MaxStepHeight).
        /// </summary>
        public int StepHandling;
        public byte SolveMovementCollisions;
        public byte SolveGrounding;
        public byte MovePositionDirty;
        public byte MoveRotationDirty;
        public byte MustUnground;
        /// <summary>
        /// While positive, the job treats the character as forced off the ground, and each run
        /// subtracts DeltaTime from it.
        /// </summary>
        public float MustUngroundTimeCounter;
        public byte HasPlanarConstraint;
        public byte AllowSteppingWithoutStableGrounding;

        // Ground state
        public byte WasFoundAnyGround;
        public byte WasStableOnGround;
        public byte WasSnappingPrevented;
        public byte LastMovementIterationFoundAnyGround;
        public float3 LastGroundNormal;

        // Overlap state
        public byte HasOverlap;
        public byte OverlapIsStable;
        public float3 OverlapNormal;

        // Current frame output
        public byte FoundAnyGround;
        public byte IsStableOnGround;
        public byte SnappingPrevented;
        public float3 GroundNormal;
        public float3 SurfaceNormal;
        public float3 GroundPoint;

        public float3 PreSubstep2Position;
        /// <summary>
        /// The position the job starts from.
        /// </summary>
        public float3 PostStep1Position;
        public float3 GroundProbeOriginPosition;
        public float3 RemainingDisplacement;

        public float GroundProbeBackstep;
        public float GroundProbeRadius;

        public byte NeedsSecondSubstep;
        public byte SteppedInSubstep1;
        /// <summary>
        /// Zero makes the job leave this record unchanged and write an empty hit record.
        /// </summary>
        public byte Active;
    }
}
