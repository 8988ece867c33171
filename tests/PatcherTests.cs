/*
 * Checks that Patch swaps a freshly built, empty game assembly for the replacement DLL found next
 * to the patcher. It also checks that a missing or unreadable replacement only prints an error and
 * leaves the passed assembly as it was. Console output is captured around each call so the
 * messages can be asserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Mono.Cecil;
using OptimizedKinematicCharacterController;
using Xunit;

namespace Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Builds an in-memory assembly that has the target's name but no types, so any type found
        /// in it after Patch must come from the replacement.
        /// </summary>
        private static AssemblyDefinition GameAssembly() => AssemblyDefinition.CreateAssembly(
            new AssemblyNameDefinition("KinematicCharacterController", new Version(1, 0, 0, 0)), "KinematicCharacterController.dll", ModuleKind.Dll);

        /// <summary>
        /// Redirects Console.Out to a buffer while the action runs and restores the previous writer
        /// in finally, so a throwing action still leaves the console intact.
        /// </summary>
        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void PatchSwapsTheTargetForTheReplacementBesideThePatcher()
        {
            AssemblyDefinition assembly = GameAssembly();
            Assert.Equal(new[] { "KinematicCharacterController.dll" }, OptimizedKinematicCharacterControllerPatcher.TargetDLLs.ToArray());

            string output = Capture(() => OptimizedKinematicCharacterControllerPatcher.Patch(ref assembly));

            Assert.Contains("Successfully replaced target assembly!", output);
            // The fresh assembly had no types, so finding this one shows that the ref argument now
            // holds the replacement.
            Assert.NotNull(assembly.MainModule.GetType("KinematicCharacterController.SolveCharacterMovementJob"));
        }

        [Theory]
        [InlineData(false, "ERROR: Replacement assembly not found at ")]
        [InlineData(true, "Failed to replace assembly")]
        public void AMissingOrUnreadableReplacementLeavesTheAssembly(bool unreadable, string message)
        {
            // A copy of the patcher in a folder of its own, where the replacement is absent or junk.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string patcher = Path.Combine(folder, "OptimizedKinematicCharacterControllerPatcher.dll");
            // Running a copy from here makes this temporary folder the patcher's own folder, which
            // is why the reported missing path must point inside it.
            File.Copy(typeof(OptimizedKinematicCharacterControllerPatcher).Assembly.Location, patcher);
            string replacement = Path.Combine(folder, "KinematicCharacterController.dll");
            if (unreadable)
            {
                File.WriteAllText(replacement, "not an assembly");
            }
            // The collectible context loads the copy apart from the patcher already loaded, and
            // Unload releases it before the folder is deleted.
            var context = new AssemblyLoadContext(null, isCollectible: true);
            var patch = context.LoadFromAssemblyPath(patcher).GetType(typeof(OptimizedKinematicCharacterControllerPatcher).FullName).GetMethod("Patch");
            AssemblyDefinition game = GameAssembly();
            // Reflection writes a ref parameter's final value back into this array, which lets the
            // identity check later see whether Patch replaced the assembly.
            var arguments = new object[] { game };

            string output = Capture(() => patch.Invoke(null, arguments));

            Assert.Contains(message, output);
            if (!unreadable)
            {
                Assert.Contains(replacement, output);
            }
            Assert.Same(game, arguments[0]);
            context.Unload();
            Directory.Delete(folder, true);
        }
    }
}
