/*
 * Runs CharacterSystem over small box scenes and checks the solver's end state for walking,
 * landing, wall contact, step climbing, slope stability, ungrounding, planar constraints, inactive
 * slots and movement without collision solving. Most tests go through the inherited Floor, Box and
 * Run. The wall test drives two slots itself, one head-on and one at an angle. Expected values
 * follow from NewCharacter's numbers: radius 0.5, DeltaTime 0.02, and a 0.01 start gap above a
 * floor whose top the tests expect at y 0.
 */
using Example;
using KinematicCharacterController;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MovementTests : SceneTest
    {
        private static readonly float3 Up = new float3(0f, 1f, 0f);

        [Fact]
        public void WalkingOnAFlatFloorStaysStableAndSettled()
        {
            Floor();

            // 3 × 0.02 × 10 frames = 0.6 along x, while y keeps its 0.01 gap above the floor top.
            CharacterSystem system = Run(CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true), new float3(3f, 0f, 0f), 10);

            MotorJobData data = system.Motors[0];
            Near(new float3(0.6f, 0.01f, 0f), data.TransientPosition);
            Near(new float3(3f, 0f, 0f), data.BaseVelocity);
            Assert.Equal(1, data.FoundAnyGround);
            Assert.Equal(1, data.IsStableOnGround);
            Near(Up, data.GroundNormal);
            Near(0f, data.GroundPoint.y);
            Assert.Equal(1, system.Hits[0].HasGroundHit);
            Assert.Equal(0, system.Hits[0].HasMovementHit);
        }

        [Theory]
        [InlineData(1f)]
        [InlineData(0.015f)]
        public void AFallLandsStableAndDropsItsVerticalVelocity(float height)
        {
            // From 1 the capsule sweep meets the floor; from 0.015 only the ground probe does.
            Floor();
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0f, height, 0f), false);
            character.BaseVelocity = new float3(1f, 0f, 0f);
            float3? landingVelocity = null;

            // ??= keeps only the velocity from the first frame that ends stable, the landing
            // frame. The assertions expect the vertical part dropped and the 1 along x kept,
            // ending 0.01 above the floor from either height.
            MotorJobData data = Run(character, float3.zero, 40, (frame, _) => landingVelocity ??= frame.IsStableOnGround != 0 ? frame.BaseVelocity : null).Motors[0];

            Near(new float3(1f, 0f, 0f), landingVelocity.Value);
            Near(0.01f, data.TransientPosition.y);
            Assert.Equal(1, data.FoundAnyGround);
            Assert.Equal(1, data.IsStableOnGround);
        }

        [Fact]
        public void AWallStopsHeadOnAndSlidesAtAnAngle()
        {
            Floor();
            Box(new float3(2.5f, 1.5f, 0f), new float3(1f, 3f, 10f));
            // The wall's face is at x 2, so a radius-0.5 capsule is expected to stop at 1.49, 0.01
            // short of touching.
            var system = new CharacterSystem(2);
            system.Motors[0] = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
            // The slider starts against the wall, where its step ray still reaches the wall.
            system.Motors[1] = CharacterSystem.NewCharacter(new float3(1.49f, 0.01f, -3f), true);

            for (int frame = 0; frame < 40; frame++)
            {
                system.Move(0, new float3(3f, 0f, 0f));
                system.Move(1, new float3(3f, 0f, 1.5f));
                system.Simulate();
            }

            Near(1.49f, system.Motors[0].TransientPosition.x, 0.005f);
            Near(float3.zero, system.Motors[0].BaseVelocity);
            Assert.Equal(1, system.Hits[0].HasMovementHit);
            Near(1.49f, system.Motors[1].TransientPosition.x, 0.005f);
            // Sliding drops the x speed and keeps 1.5 along z. Over 40 frames of 1.5 × 0.02 that
            // would carry z from -3 to -1.8, hence the looser check.
            Assert.True(system.Motors[1].TransientPosition.z > -2f);
            Near(0f, system.Motors[1].BaseVelocity.x);
            Near(1.5f, system.Motors[1].BaseVelocity.z);
        }

        [Theory]
        [InlineData(0.45f, 1, true)]
        [InlineData(0.6f, 1, false)]
        [InlineData(0.45f, 0, false)]
        public void AStepIsClimbedOnlyBelowMaxStepHeightWithStepHandling(float height, int stepHandling, bool climbs)
        {
            Floor();
            // A box from x 1 to 4 of the given height. Only 0.45, under MaxStepHeight 0.5, with
            // StepHandling 1 is expected to climb, ending at 0.46. Otherwise the axis stops near x
            // 0.5, the face at 1 less the radius.
            Box(new float3(2.5f, height / 2f, 0f), new float3(3f, height, 6f));
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
            character.StepHandling = stepHandling;
            bool stepped = false;

            MotorJobData data = Run(character, new float3(3f, 0f, 0f), 30, (_, hit) => stepped |= hit.ValidStepDetected != 0).Motors[0];

            Assert.Equal(climbs, stepped);
            Assert.Equal(1, data.IsStableOnGround);
            if (climbs)
            {
                Near(height + 0.01f, data.TransientPosition.y);
                Assert.True(data.TransientPosition.x > 1.5f);
            }
            else
            {
                Near(0.01f, data.TransientPosition.y);
                Assert.True(data.TransientPosition.x < 0.55f);
            }
        }

        [Theory]
        [InlineData(20f, true)]
        [InlineData(70f, false)]
        public void GroundSteeperThanTheStableSlopeIsFoundButNotStable(float tilt, bool stable)
        {
            Quaternion rotation = Quaternion.AngleAxis(tilt, new Vector3(0f, 0f, 1f));
            Box(float3.zero, new float3(10f, 1f, 10f), rotation);
            float3 normal = rotation * Vector3.up;
            // The bottom hemisphere rests 0.01 off the tilted top face.
            MotorJobData character = CharacterSystem.NewCharacter(normal * 1.01f - new float3(0f, 0.5f, 0f), true);

            MotorJobData data = Run(character, float3.zero, 1).Motors[0];

            // cos 20° ≈ 0.94 is above MaxStableSlopeCos 0.5 and cos 70° ≈ 0.34 is below it, so
            // both tilts are found as ground but only 20° is stable.
            Assert.Equal(1, data.FoundAnyGround);
            Assert.Equal(stable, data.IsStableOnGround != 0);
            Near(normal, data.GroundNormal);
        }

        [Theory]
        [InlineData(1, 0f, 0f)]
        [InlineData(0, 0.1f, 0.08f)]
        public void UngroundingLiftsAndSkipsGround(int mustUnground, float counter, float counterAfter)
        {
            Floor();
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
            character.MustUnground = (byte)mustUnground;
            character.MustUngroundTimeCounter = counter;

            MotorJobData data = Run(character, float3.zero, 1).Motors[0];

            // Either a set flag or a positive counter lifts the character 0.0075 in one frame and
            // skips ground. The flag is cleared, and the counter either drops by one DeltaTime,
            // 0.1 to 0.08, or stays at 0.
            Near(0.0175f, data.TransientPosition.y, 1e-5f);
            Assert.Equal(0, data.FoundAnyGround);
            Assert.Equal(0, data.IsStableOnGround);
            Assert.Equal(0, data.MustUnground);
            Near(counterAfter, data.MustUngroundTimeCounter, 1e-5f);
        }

        [Fact]
        public void APlanarConstraintRemovesMotionAlongItsAxis()
        {
            Floor();
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
            character.HasPlanarConstraint = 1;
            // The axis has length 2, yet the whole z part of the walk is removed, leaving the
            // flat-floor 0.6 along x.
            character.PlanarConstraintAxis = new float3(0f, 0f, 2f);

            MotorJobData data = Run(character, new float3(3f, 0f, 3f), 10).Motors[0];

            Near(new float3(0.6f, 0.01f, 0f), data.TransientPosition);
        }

        [Fact]
        public void AnInactiveSlotKeepsItsDataAndGetsAnEmptyHitRecord()
        {
            Floor();
            var system = new CharacterSystem(1);
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
            character.BaseVelocity = new float3(3f, 0f, 0f);
            character.Active = 0;
            system.Motors[0] = character;
            // Preset so that the test can see Simulate replace it with a default record.
            system.Hits[0] = new MotorHitData { HasGroundHit = 1 };

            system.Simulate();

            Assert.Equal(character, system.Motors[0]);
            Assert.Equal(default(MotorHitData), system.Hits[0]);
        }

        [Fact]
        public void WithoutCollisionSolvingTheDisplacementIsAppliedWithNoSweep()
        {
            Floor();
            Box(new float3(1.5f, 1.5f, 0f), new float3(1f, 3f, 10f));
            // The capsule front starts at 0.99, 0.01 from the wall face at x 1. One frame of 3 ×
            // 0.02 moves the centre to 0.55, 0.05 into the wall, and no movement hit is expected.
            MotorJobData character = CharacterSystem.NewCharacter(new float3(0.49f, 0.01f, 0f), true);
            character.SolveMovementCollisions = 0;

            CharacterSystem system = Run(character, new float3(3f, 0f, 0f), 1);

            Near(0.55f, system.Motors[0].TransientPosition.x, 1e-5f);
            Assert.Equal(0, system.Hits[0].HasMovementHit);
        }
    }
}
