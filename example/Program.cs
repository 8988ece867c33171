/*
 * Runs the patcher on an empty in-memory assembly named like the game's and reports whether the
 * solve job type appears in it. It then builds three boxes and three characters and runs 70 fixed
 * frames. Each frame sets inputs with Move, calls Simulate and pushes the results through
 * SetTransformJob into one TransformAccess per character. It prints every tenth frame, or whenever
 * any character reported a movement hit.
 */
using System;
using Example;
using KinematicCharacterController;
using Mono.Cecil;
using OptimizedKinematicCharacterController;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

// The mod loader's part: the game's assembly, by file name, handed to the patcher.
AssemblyDefinition gameAssembly = AssemblyDefinition.CreateAssembly(
    new AssemblyNameDefinition("KinematicCharacterController", new Version(1, 0, 0, 0)), "KinematicCharacterController.dll", ModuleKind.Dll);
// Patch takes the assembly by ref, so it can hand back a different object; the check below reads
// it only afterwards.
foreach (string target in OptimizedKinematicCharacterControllerPatcher.TargetDLLs)
{
    if (target == gameAssembly.MainModule.Name)
    {
        OptimizedKinematicCharacterControllerPatcher.Patch(ref gameAssembly);
    }
}
// A freshly created assembly has no such type, so this is true only if Patch added it.
bool replaced = gameAssembly.MainModule.GetType("KinematicCharacterController.SolveCharacterMovementJob") != null;
Console.WriteLine(replaced ? "Game assembly: replaced" : "Game assembly: not replaced");

// The game's part: a floor, a step lower than MaxStepHeight, and a wall standing on the step.
Physics.Colliders.Add(new Collider { center = new Vector3(0f, -0.5f, 0f), size = new Vector3(40f, 1f, 40f) });
// The floor top is at y 0. The step spans x 1 to 4 and y 0 to 0.45, under the 0.5 MaxStepHeight.
// The wall spans x 4 to 5 and y 0 to 3.
Physics.Colliders.Add(new Collider { center = new Vector3(2.5f, 0.225f, 0f), size = new Vector3(3f, 0.45f, 6f) });
Physics.Colliders.Add(new Collider { center = new Vector3(4.5f, 1.5f, 0f), size = new Vector3(1f, 3f, 6f) });

string[] names = { "walker", "dropped", "inactive" };
float3[] walkVelocities = { new float3(3f, 0f, 0f), float3.zero, float3.zero };
var characters = new CharacterSystem(3);
characters.Motors[0] = CharacterSystem.NewCharacter(new float3(0f, 0.01f, 0f), true);
// Starts 2 above the floor and not grounded, so Move adds gravity until it lands.
characters.Motors[1] = CharacterSystem.NewCharacter(new float3(-3f, 2f, 0f), false);
MotorJobData inactive = CharacterSystem.NewCharacter(new float3(-6f, 0.01f, 0f), true);
// With Active 0, Simulate skips this slot's carry-over.
inactive.Active = 0;
characters.Motors[2] = inactive;

var transforms = new TransformAccess[3];
var setTransforms = new SetTransformJob
{
    Positions = new NativeArray<float3>(3, Allocator.Persistent),
    Rotations = new NativeArray<quaternion>(3, Allocator.Persistent),
};
for (int i = 0; i < transforms.Length; i++)
{
    transforms[i] = new TransformAccess();
}

for (int frame = 1; frame <= 70; frame++)
{
    for (int i = 0; i < 3; i++)
    {
        characters.Move(i, walkVelocities[i]);
    }

    characters.Simulate();

    bool anyMovementHit = false;
    for (int i = 0; i < 3; i++)
    {
        setTransforms.Positions[i] = characters.Motors[i].TransientPosition;
        setTransforms.Rotations[i] = characters.Motors[i].TransientRotation;
        setTransforms.Execute(i, transforms[i]);
        anyMovementHit |= characters.Hits[i].HasMovementHit != 0;
    }

    if (frame % 10 == 0 || anyMovementHit)
    {
        for (int i = 0; i < 3; i++)
        {
            MotorJobData data = characters.Motors[i];
            MotorHitData hit = characters.Hits[i];
            Console.WriteLine($"frame {frame,2} {names[i],-8} position {(float3)transforms[i].position} velocity {data.BaseVelocity} " +
                $"stable {data.IsStableOnGround} movementHit {hit.HasMovementHit} validStep {hit.ValidStepDetected} groundHit {hit.HasGroundHit}");
        }
    }
}
