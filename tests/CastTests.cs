/*
 * Checks the cast helpers against one wall box whose near face is at x 2: the command builders and
 * prepare jobs, the batch wrappers, the backstep filter job and the single-cast calls. Sweep
 * commands start 0.002 behind their origin and reach 0.002 further, so capsule distances are
 * measured from that backed-off start. Inflation moves the hemisphere centres outward and grows
 * the radius. The filter and single-cast paths take a backstep off positive distances. Rays and
 * spheres here report plain distances to the face.
 */
using KinematicCharacterController;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static Tests.TransformTests;

namespace Tests
{
    public class CastTests : SceneTest
    {
        private static readonly Vector3 Forward = new Vector3(1f, 0f, 0f);

        private static CharacterSweepInput Sweep(float inflate) => new CharacterSweepInput
        {
            Position = float3.zero,
            Rotation = quaternion.identity,
            BottomHemiOffset = new float3(0f, 0.5f, 0f),
            TopHemiOffset = new float3(0f, 1.5f, 0f),
            Radius = 0.5f,
            Direction = Forward,
            Distance = 3f,
            LayerMask = -1,
            Inflate = inflate,
        };

        [Fact]
        public void BatchedCastsHitTheSceneFromTheirBackedOffStart()
        {
            Collider wall = Box(new float3(2.5f, 1.5f, 0f), new float3(1f, 3f, 10f));
            var capsules = new NativeArray<CapsulecastCommand>(1, Allocator.Persistent);
            new PrepareCapsuleSweepCommandsJob { Inputs = Array(Sweep(0f)), Commands = capsules }.Execute(0);
            var rays = new NativeArray<RaycastCommand>(2, Allocator.Persistent);
            var rayInput = new CharacterRaycastInput { Origin = new float3(0f, 1f, 0f), Direction = Forward, Distance = 5f, LayerMask = -1 };
            new PrepareRaycastCommandsJob { Inputs = Array(rayInput), Commands = rays }.Execute(0);
            rays[1] = KCCPhysicsJobs.CreateRaycastCommand(new Vector3(0f, 2f, 0f), Forward, 1f, -1);
            NativeArray<SpherecastCommand> spheres = Array(new SpherecastCommand(default, new Vector3(0f, 1f, 0f), 0.25f, Forward, 5f, -1));
            var capsuleHits = new NativeArray<RaycastHit>(1, Allocator.Persistent);
            var rayHits = new NativeArray<RaycastHit>(2, Allocator.Persistent);
            var sphereHits = new NativeArray<RaycastHit>(1, Allocator.Persistent);

            KCCPhysicsJobs.ScheduleCapsuleCastBatch(capsules, capsuleHits).Complete();
            KCCPhysicsJobs.ScheduleRaycastBatch(rays, rayHits).Complete();
            KCCPhysicsJobs.ScheduleSphereCastBatch(spheres, sphereHits).Complete();

            Assert.Same(wall, capsuleHits[0].collider);
            // The capsule touches the face when its axis is at x 1.5. Measured from the start
            // 0.002 behind the origin, that gives 1.502.
            Near(1.502f, capsuleHits[0].distance);
            Near(new float3(-1f, 0f, 0f), capsuleHits[0].normal);
            Near(2f, capsuleHits[0].point.x);
            // The first ray reaches the face at 2. The second, 1 long from x 0, stops short of it,
            // so its hit is empty with instance id 0.
            Near(2f, rayHits[0].distance);
            Assert.Equal(0, rayHits[1].colliderInstanceID);
            // A sphere of radius 0.25 touches at 2 − 0.25 = 1.75.
            Near(1.75f, sphereHits[0].distance);
        }

        [Fact]
        public void SweepCommandsCarryTheirBackoffAndInflation()
        {
            var commands = new NativeArray<CapsulecastCommand>(1, Allocator.Persistent);
            new PrepareCapsuleSweepCommandsJob { Inputs = Array(Sweep(0.1f)), Commands = commands }.Execute(0);
            CapsulecastCommand helper = KCCPhysicsJobs.CreateSweepCommand(Vector3.zero, Quaternion.identity, new Vector3(0f, 0.5f, 0f), new Vector3(0f, 1.5f, 0f), 0.5f, Forward, 3f, -1, 0.1f);
            CapsulecastCommand ground = KCCPhysicsJobs.CreateGroundSweepCommand(Vector3.zero, Quaternion.identity, new Vector3(0f, 0.5f, 0f), new Vector3(0f, 1.5f, 0f), 0.5f, Vector3.down, 0.5f, -1, 0.1f);

            foreach (CapsulecastCommand command in new[] { commands[0], helper })
            {
                // Both builders back the start off 0.002 along -direction and add it to the
                // distance, so the far end stays at 3. Inflate 0.1 moves the centres from 0.5 to
                // 0.4 and from 1.5 to 1.6 and makes the radius 0.6.
                Near(new float3(-0.002f, 0.4f, 0f), command.point1, 1e-6f);
                Near(new float3(-0.002f, 1.6f, 0f), command.point2, 1e-6f);
                Near(0.6f, command.radius, 1e-6f);
                Near(3.002f, command.distance, 1e-6f);
            }
            // The ground sweep keeps its radius, shifts both centres 0.1 against its downward
            // direction and travels 0.1 further. Its far end therefore matches an uninflated 0.5
            // sweep.
            Near(new float3(0f, 0.6f, 0f), ground.point1, 1e-6f);
            Near(new float3(0f, 1.6f, 0f), ground.point2, 1e-6f);
            Near(0.5f, ground.radius, 1e-6f);
            Near(0.6f, ground.distance, 1e-6f);
        }

        [Fact]
        public void FilteringTakesTheBackstepOffPositiveDistancesOnly()
        {
            // A distance of 0 is left alone and 0.5 becomes 0.4. 0.05 becomes -0.05, so results
            // are not clamped at zero.
            NativeArray<RaycastHit> hits = Array(new RaycastHit { distance = 0f }, new RaycastHit { distance = 0.5f }, new RaycastHit { distance = 0.05f });
            var job = new FilterHitResultsJob { Hits = hits, BackstepOffset = 0.1f };

            for (int i = 0; i < 3; i++)
            {
                job.Execute(i);
            }

            Assert.Equal(0f, hits[0].distance);
            Near(0.4f, hits[1].distance, 1e-6f);
            Near(-0.05f, hits[2].distance, 1e-6f);
        }

        [Fact]
        public void SingleCastsReturnTheAcceptedHitLessTheBackstep()
        {
            Collider wall = Box(new float3(2.5f, 1.5f, 0f), new float3(1f, 3f, 10f));
            var hits = new RaycastHit[1];

            // The raw contact at 1.5 less the 0.1 backstep gives 1.4, and the same hit is copied
            // into hits[0].
            int capsule = KCCPhysicsJobs.ExecuteCapsuleCastJob(new Vector3(0f, 0.5f, 0f), new Vector3(0f, 1.5f, 0f), 0.5f, Forward, 3f, -1, hits, out RaycastHit closest, c => c == wall, 0.1f);

            Assert.Equal(1, capsule);
            Assert.Same(wall, closest.collider);
            Near(1.4f, closest.distance);
            Assert.Equal(closest.distance, hits[0].distance);

            // Called with no hits array and no filter, it still reports the face at 2.
            int ray = KCCPhysicsJobs.ExecuteRaycastJob(new Vector3(0f, 1f, 0f), Forward, 5f, -1, null, out RaycastHit rayHit);

            Assert.Equal(1, ray);
            Near(2f, rayHit.distance);
        }

        /// <summary>
        /// Mask 0 misses every layer, while mask -1 hits the wall but the filter rejects it. In
        /// both cases each call returns 0 and gives a default out hit. The sentinel distance 7
        /// shows the array is left untouched.
        /// </summary>
        [Theory]
        [InlineData(0, true)]
        [InlineData(-1, false)]
        public void SingleCastsReturnNothingOnAMissOrARejectedHit(int layerMask, bool accept)
        {
            Box(new float3(2.5f, 1.5f, 0f), new float3(1f, 3f, 10f));
            var hits = new[] { new RaycastHit { distance = 7f } };

            int capsule = KCCPhysicsJobs.ExecuteCapsuleCastJob(new Vector3(0f, 0.5f, 0f), new Vector3(0f, 1.5f, 0f), 0.5f, Forward, 3f, layerMask, hits, out RaycastHit closest, _ => accept, 0.1f);
            int ray = KCCPhysicsJobs.ExecuteRaycastJob(new Vector3(0f, 1f, 0f), Forward, 5f, layerMask, hits, out RaycastHit rayHit, _ => accept);

            Assert.Equal(0, capsule);
            Assert.Equal(0, ray);
            Assert.Equal(default(RaycastHit), closest);
            Assert.Equal(default(RaycastHit), rayHit);
            Assert.Equal(7f, hits[0].distance);
        }
    }
}
