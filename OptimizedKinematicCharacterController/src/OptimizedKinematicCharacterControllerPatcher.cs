/*
 * Swaps the incoming definition of KinematicCharacterController.dll for a same-named assembly read
 * from the folder holding this code. TargetDLLs names that one target, and Patch replaces it
 * through its ref argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Mono.Cecil;

namespace OptimizedKinematicCharacterController;

public static class OptimizedKinematicCharacterControllerPatcher {
	public static IEnumerable<string> TargetDLLs { get { yield return "KinematicCharacterController.dll"; } }

	public static void Patch(ref AssemblyDefinition assembly) {
		string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		string replacementDllPath = Path.Combine(currentDirectory, "KinematicCharacterController.dll");
		// If the file is missing, only an error is printed and the caller's assembly stays as it
		// was.
		if (!File.Exists(replacementDllPath)) {
			Console.WriteLine("[OptimizedKinematicCharacterControllerPatcher] ERROR: Replacement assembly not found at "
				+ replacementDllPath);
			return;
		}

		try {
			AssemblyDefinition replacementAssembly = AssemblyDefinition.ReadAssembly(replacementDllPath);
			// Assigning through ref replaces the whole definition. If reading throws, the catch
			// leaves the original in place.
			assembly = replacementAssembly;
			Console.WriteLine($"[OptimizedKinematicCharacterControllerPatcher] Successfully replaced target assembly!");
		} catch (Exception e) {
			Console.WriteLine($"[OptimizedKinematicCharacterControllerPatcher] Failed to replace assembly: {e}");
		}
	}
}
