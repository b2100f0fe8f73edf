/*
 * Runs once before the plugins load: Initialize reads the on/off setting, finds every
 * BlackMagicAPI.dll under the plugins folder and hands each one to PatchFile, together with the
 * list of all other plugin DLLs. PatchFile loads the library fully into memory. Apply then adds
 * the GameObject-based CastSpell overloads, gives the abstract 3.x CastSpell a body and rewrites
 * CheckCompatibility. Next, OpenForOldMods widens access to just the types, methods and fields
 * that old mods reference. Only when either step changed something is the assembly written back
 * over the original file, and each library copy is handled on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Spellmender
{
/// <summary>
/// A BepInEx preloader patcher that rewrites every BlackMagicAPI.dll in the plugins folder so that spell
/// mods written for the old BlackMagicAPI (1.x/2.x) load and cast with BlackMagicAPI 3.x.
///
/// SpellLogic gets two new CastSpell overloads taking a GameObject, the abstract 3.x CastSpell gets a body
/// that forwards to them and destroys the spell object after a delay, and
/// CompatibilityManager.CheckCompatibility accepts older major versions.
///
/// Members of BlackMagicAPI that an old mod references are made public, and nothing else.
/// </summary>
public static class Patcher 
{
    // Seconds after which the spell object is destroyed once the old-style CastSpell has run.
    private const float DisposeDelay = 120f;

    /// <summary>
    /// Empty, so the preloader hands no game assembly to Patch; all the work happens in Initialize,
    /// which edits the plugin library on disk.
    /// </summary>
    public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }

    /// <summary>
    /// Does nothing; it never receives an assembly because TargetDLLs is empty.
    /// </summary>
    public static void Patch(AssemblyDefinition assembly)
    { }

    /// <summary>
    /// The outer try makes sure a failure in reading settings or scanning folders is logged rather
    /// than thrown into the preloader.
    /// </summary>
    public static void Initialize()
    {
        ManualLogSource log = Logger.CreateLogSource("Spellmender");

        try 
		{
            // The patch is on by default: Bind returns true unless the file sets the key to false.
            ConfigFile config = new ConfigFile(Path.Combine(Paths.ConfigPath, Settings.ConfigFileName), false);
            ConfigEntry<bool> enabled = config.Bind(
                Settings.PatchSection,
                Settings.PatchKey,
                true,
                Settings.PatchDescription);

            if (!enabled.Value) {
                log.LogInfo("Old spell API patch for BlackMagicAPI is off in the settings.");
                return;
            }

            // Every copy in any subfolder is patched, so several mods that each ship their own
            // BlackMagicAPI.dll are all handled; when none is found there is nothing to do.
            string[] apis = Directory.GetFiles(Paths.PluginPath, "BlackMagicAPI.dll", SearchOption.AllDirectories);
            if (apis.Length == 0) {
                return;
            }

            // Candidate old mods are all the other DLLs; the library itself is excluded
            // case-insensitively so it is never scanned as a mod, and non-managed DLLs are skipped
            // later in OpenForOldMods.
            string[] modFiles = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                .Where(f => !string.Equals(Path.GetFileName(f), "BlackMagicAPI.dll", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (string api in apis) {
                try 
				{
                    // The managed folder lets Cecil resolve the Unity engine assemblies that Apply
                    // imports from; the library's own folder is added inside PatchFile.
                    string outcome = Patcher.PatchFile(api, new string[] { Paths.ManagedPath, Paths.BepInExAssemblyDirectory }, modFiles);
                    log.LogInfo("BlackMagicAPI (" + Relative(api) + "): " + outcome);
                } catch (Exception error) {
                    // One copy that cannot be patched must not stop the others; log and move on.
                    log.LogError("BlackMagicAPI (" + Relative(api) + ") not patched: " + error.GetType().Name + ": " + error.Message);
                }
            }
        } catch (Exception error) {
            log.LogError("Old spell API patch failed: " + error);
        }
    }

    /// <summary>
    /// The path of "file" relative to the plugins folder, for the log.
    /// </summary>
    private static string Relative(string file)
    {
        // Example: a file at plugins/Author/BlackMagicAPI.dll is logged as
        // Author/BlackMagicAPI.dll, while a path outside the plugins folder is logged whole.
        if (!file.StartsWith(Paths.PluginPath)) {
            return file;
        }
        return file.Substring(Paths.PluginPath.Length).TrimStart('\\', '/');
    }

    /// <summary>
    /// Rewrites the BlackMagicAPI.dll found at "path" in place.
    /// </summary>
    public static string PatchFile(string path, string[] searchDirs, string[] modPaths)
    {
        // The resolver searches the given folders plus the library's own folder, so referenced
        // assemblies such as UnityEngine.CoreModule, which Apply resolves, can be found. It is
        // disposed when PatchFile returns or throws, which closes the files it resolved.
        using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
        foreach (string dir in searchDirs) {
            resolver.AddSearchDirectory(dir);
        }
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

        // Collects one short message per change; if it is still empty after both steps, the file
        // is not rewritten at all.
        List<string> outcome = new List<string>();

        byte[] data;
        string result;
        using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(
            path,
            new ReaderParameters {
                AssemblyResolver = resolver,
                // Read the whole file into memory so that it can be replaced afterwards.
                InMemory = true
            }))
        {
            // Null means the spell API changes were made; otherwise the string says why they were
            // skipped, and the member opening below still runs.
            result = Patcher.Apply(assembly, resolver);
            if (result == null) {
                outcome.Add("patched for the old spell API");
            }

            // Runs even when Apply skipped, so a library that is already patched can still gain
            // members opened for old mods added later.
            List<string> opened = new List<string>();
            OpenForOldMods(assembly.MainModule, modPaths, opened);
            if (opened.Count > 0) {
                outcome.Add("made public for old spell mods: " + string.Join(", ", opened.ToArray()));
            }

            // Nothing changed, so the file is left untouched and Apply's skip reason is the whole
            // message.
            if (outcome.Count == 0) {
                return result;
            }

            // The assembly is written to a buffer while it is still open; the file is replaced
            // only after the using block has disposed of it.
            using (MemoryStream stream = new MemoryStream()) {
                assembly.Write(stream);
                data = stream.ToArray();
            }
            // The library's assembly version is appended once, to the last message only.
            outcome[outcome.Count - 1] += " (version " + assembly.Name.Version?.ToString() + ")";
        }

        // Reading with InMemory leaves no handle on the file, so it can be deleted and rewritten
        // here; an exception before this point leaves the original file as it was.
        File.Delete(path);
        File.WriteAllBytes(path, data);

        // A skip reason from Apply comes first, so the log reads, for example, "already patched;
        // made public for old spell mods: ...".
        if (result != null) {
            outcome.Insert(0, result);
        }
        return string.Join("; ", outcome.ToArray());
    }

    /// <summary>
    /// Makes the part of the old API a mod references reachable, and nothing else.
    /// </summary>
    private static void OpenForOldMods(ModuleDefinition api, string[] modPaths, List<string> opened)
    {
        // Each mod file is read separately and only briefly; the changes go to api's in-memory
        // definitions, and opened receives one entry for each type or member whose access was
        // widened.
        foreach (string modPath in modPaths) {
            // Only BadImageFormatException is caught here; any other read failure leaves
            // OpenForOldMods and PatchFile, so that library copy is not written and Initialize
            // logs the error.
            try 
			{
                // Deferred reading loads only what is asked for, which keeps the scan of many
                // plugin DLLs light.
                using (ModuleDefinition mod = ModuleDefinition.ReadModule(modPath, new ReaderParameters {
                    ReadingMode = ReadingMode.Deferred,
                    InMemory = true
                })) {
                    AssemblyNameReference reference = mod.AssemblyReferences.FirstOrDefault(a => a.Name == "BlackMagicAPI");
                    // Only a reference whose major version is below 3 counts; for example, major 2
                    // passes and major 3 is skipped.
                    if (reference == null || reference.Version == null || reference.Version.Major >= 3) {
                        // Mods without a reference to an older BlackMagicAPI are left out.
                        continue;
                    }

                    // Every API type the mod names is opened; GetType returns null for names not
                    // defined in this library, and OpenType then does nothing.
                    foreach (TypeReference referenced in mod.GetTypeReferences()) {
                        if (Patcher.InApi(referenced)) {
                            Patcher.OpenType(api.GetType(referenced.FullName), opened);
                        }
                    }

                    // Member references are the methods and fields the mod uses, each with the
                    // type that holds it.
                    foreach (MemberReference referenced in mod.GetMemberReferences()) {
                        if (referenced.DeclaringType == null || !Patcher.InApi(referenced.DeclaringType)) {
                            continue;
                        }

                        TypeReference declaring = referenced.DeclaringType;
                        // A member on a generic instance such as Foo<int> is looked up through its
                        // element type, whose full name matches the definition in the library.
                        while (declaring is TypeSpecification) {
                            declaring = ((TypeSpecification)declaring).ElementType;
                        }
                        TypeDefinition type = api.GetType(declaring.FullName);
                        if (type == null) {
                            continue;
                        }

                        MethodReference method = referenced as MethodReference;
                        if (method != null) {
                            // Overloads are told apart by parameter count and parameter type full
                            // names; the return type is not compared.
                            MethodDefinition target = type.Methods.FirstOrDefault(m => m.Name == method.Name && Patcher.SameParameters(m, method));
                            if (target != null) {
                                Patcher.OpenType(type, opened);
                                // Virtual methods keep their access. Example: an internal
                                // non-virtual method becomes public and is logged as Type.Method,
                                // while a protected one is already reachable from subclasses and
                                // stays as it is.
                                if (!target.IsVirtual && Patcher.Hidden(target.IsPublic, target.IsFamily, target.IsFamilyOrAssembly)) {
                                    target.IsPublic = true;
                                    opened.Add(type.Name + "." + target.Name);
                                }
                            }
                        } else {
                            // Anything that is not a method is looked up as a field with the same
                            // name.
                            FieldDefinition field = type.Fields.FirstOrDefault(f => f.Name == referenced.Name);
                            if (field != null) {
                                Patcher.OpenType(type, opened);
                                // Once made public, a member is no longer hidden, so references
                                // from several mods add it to opened only once.
                                if (Patcher.Hidden(field.IsPublic, field.IsFamily, field.IsFamilyOrAssembly)) {
                                    field.IsPublic = true;
                                    opened.Add(type.Name + "." + field.Name);
                                }
                            }
                        }
                    }
                }
            } catch (BadImageFormatException) {
                // Not a managed assembly.
            }
        }
    }

    /// <summary>
    /// True for private, internal and private protected access; public, protected and protected
    /// internal count as reachable.
    /// </summary>
    private static bool Hidden(bool isPublic, bool isFamily, bool isFamilyOrAssembly)
    {
        return !isPublic && !isFamily && !isFamilyOrAssembly;
    }

    /// <summary>
    /// Makes a type and all the types that surround it reachable: a public nested type inside a
    /// non-public type is still out of reach.
    /// </summary>
    private static void OpenType(TypeDefinition type, List<string> opened)
    {
        // Walks outward from the type to its top-level container. Example: a public nested class
        // inside an internal class makes only the outer one public, while a private class inside a
        // private class opens both and logs each full name.
        for (; type != null; type = type.DeclaringType) {
            bool reachable = type.IsNested
                ? type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamilyOrAssembly
                : type.IsPublic;
            if (!reachable) {
                if (type.IsNested) {
                    type.IsNestedPublic = true;
                } else {
                    type.IsPublic = true;
                }
                opened.Add(type.FullName);
            }
        }
    }

    /// <summary>
    /// Whether "type", after unwrapping type specifications and nesting, belongs to BlackMagicAPI.
    /// </summary>
    private static bool InApi(TypeReference type)
    {
        // Arrays, pointers, by-refs and generic instances are unwrapped to their element type,
        // then nested types to the outermost one, whose scope names the assembly it comes from.
        while (type is TypeSpecification) {
            type = ((TypeSpecification)type).ElementType;
        }
        while (type.DeclaringType != null) {
            type = type.DeclaringType;
        }
        AssemblyNameReference scope = type.Scope as AssemblyNameReference;
        // Only references that go through an assembly named BlackMagicAPI count, whatever its
        // version.
        return scope != null && scope.Name == "BlackMagicAPI";
    }

    private static bool SameParameters(MethodDefinition method, MethodReference reference)
    {
        // Compares type full names position by position, so by-ref markers and generic arguments
        // must match exactly; for example, System.Int32 against System.Int32& is a mismatch.
        if (method.Parameters.Count != reference.Parameters.Count) {
            return false;
        }
        for (int i = 0; i < method.Parameters.Count; i++) {
            if (method.Parameters[i].ParameterType.FullName != reference.Parameters[i].ParameterType.FullName) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Changes the BlackMagicAPI "assembly" in memory and returns null or the reason for leaving
    /// it as is.
    /// </summary>
    private static string Apply(AssemblyDefinition assembly, IAssemblyResolver resolver)
    {
        // Each guard below returns a reason before any change is made, so a library with an
        // unexpected shape is never partly edited.
        ModuleDefinition module = assembly.MainModule;
        TypeDefinition logic = module.GetType("BlackMagicAPI.Modules.Spells.SpellLogic");
        TypeDefinition compat = module.GetType("BlackMagicAPI.Managers.CompatibilityManager");
        if (logic == null || compat == null) {
            return "SpellLogic or CompatibilityManager not found, left as is";
        }

        // An existing CastSpell whose first parameter is a GameObject marks a library that was
        // already rewritten, since the patch adds exactly such overloads.
        bool done = logic.Methods.Any(m => m.Name == "CastSpell" && m.Parameters.Count > 0 && m.Parameters[0].ParameterType.FullName == "UnityEngine.GameObject");
        if (done) {
            return "already patched";
        }

        // The 3.x entry point is CastSpell with five parameters, the first of type PlayerMovement;
        // its second and third parameter types are reused below.
        MethodDefinition playerCast = logic.Methods.FirstOrDefault(m => m.Name == "CastSpell" && m.Parameters.Count == 5 && m.Parameters[0].ParameterType.Name == "PlayerMovement");
        if (playerCast == null || !playerCast.IsAbstract) {
            return "CastSpell is not the 3.x abstract method, left as is";
        }

        MethodDefinition check = compat.Methods.FirstOrDefault(m => m.Name == "CheckCompatibility");
        MethodDefinition compatVersion = compat.Methods.FirstOrDefault(m => m.Name == "get_COMPATIBILITY_VERSION");
        // This is the first call to op_Equality inside CheckCompatibility; its target is reused
        // below for the version comparisons, and a body without it is treated as unknown.
        Instruction opEquality = check == null ? null : check.Body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Call && ((MethodReference)i.Operand).Name == "op_Equality");
        if (compatVersion == null || opEquality == null) {
            return "CompatibilityManager.CheckCompatibility is different, left as is";
        }

        // Single throws when it finds no match or several, and any exception here comes before the
        // first edit, so the file stays unwritten.
        ModuleDefinition unity = resolver.Resolve(AssemblyNameReference.Parse("UnityEngine.CoreModule")).MainModule;
        TypeDefinition unityObject = unity.GetType("UnityEngine.Object");
        TypeReference gameObject = module.ImportReference(unity.GetType("UnityEngine.GameObject"));
        // This is Unity's Object comparison, so a destroyed PlayerMovement also counts as null in
        // the body built below.
        MethodReference objectInequality = module.ImportReference(unityObject.Methods.Single(m => m.Name == "op_Inequality" && m.Parameters.Count == 2));
        // Destroy(Object, Single) destroys the object after a delay given in seconds.
        MethodReference objectDestroy = module.ImportReference(unityObject.Methods.Single(m => m.Name == "Destroy" && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.FullName == "System.Single"));
        MethodReference componentGameObject = module.ImportReference(unity.GetType("UnityEngine.Component").Methods.Single(m => m.Name == "get_gameObject"));

        // The page and vector types are taken from the existing 3.x signature rather than looked
        // up, so they match it exactly.
        TypeReference page = playerCast.Parameters[1].ParameterType;
        TypeReference vector3 = playerCast.Parameters[2].ParameterType;

        // The old-style CastSpell with a GameObject instead of PlayerMovement; empty by default.
        MethodDefinition shorthand = new MethodDefinition("CastSpell", MethodAttributes.Public | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.HideBySig, module.TypeSystem.Void);
        shorthand.Parameters.Add(new ParameterDefinition("playerObj", ParameterAttributes.None, gameObject));
        shorthand.Parameters.Add(new ParameterDefinition("spawnPos", ParameterAttributes.None, vector3));
        shorthand.Parameters.Add(new ParameterDefinition("viewDirectionVector", ParameterAttributes.None, vector3));
        shorthand.Parameters.Add(new ParameterDefinition("castingLevel", ParameterAttributes.None, module.TypeSystem.Int32));
        // Its body is a bare return, so a mod that overrides neither overload casts nothing;
        // because the method is virtual and new-slot, an old mod's override replaces it.
        shorthand.Body.GetILProcessor().Append(Instruction.Create(OpCodes.Ret));
        logic.Methods.Add(shorthand);

        // The old-style CastSpell with a page, forwarding to the overload without the page.
        MethodDefinition forwarder = new MethodDefinition("CastSpell", MethodAttributes.Public | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.HideBySig, module.TypeSystem.Void);
        forwarder.Parameters.Add(new ParameterDefinition("playerObj", ParameterAttributes.None, gameObject));
        forwarder.Parameters.Add(new ParameterDefinition("page", ParameterAttributes.None, page));
        forwarder.Parameters.Add(new ParameterDefinition("spawnPos", ParameterAttributes.None, vector3));
        forwarder.Parameters.Add(new ParameterDefinition("viewDirectionVector", ParameterAttributes.None, vector3));
        forwarder.Parameters.Add(new ParameterDefinition("castingLevel", ParameterAttributes.None, module.TypeSystem.Int32));
        // Argument 2, the page, is skipped: arguments 0, 1, 3, 4 and 5 go on to the four-parameter
        // overload. Parameters[3] and Parameters[4] are arguments 4 and 5 because argument 0 is
        // this.
        ILProcessor ilfw = forwarder.Body.GetILProcessor();
        ilfw.Append(ilfw.Create(OpCodes.Ldarg_0));
        ilfw.Append(ilfw.Create(OpCodes.Ldarg_1));
        ilfw.Append(ilfw.Create(OpCodes.Ldarg_3));
        ilfw.Append(ilfw.Create(OpCodes.Ldarg_S, forwarder.Parameters[3]));
        ilfw.Append(ilfw.Create(OpCodes.Ldarg_S, forwarder.Parameters[4]));
        // Callvirt lets an old mod's override of the four-parameter overload run even when the
        // page overload is the one called.
        ilfw.Append(ilfw.Create(OpCodes.Callvirt, shorthand));
        ilfw.Append(ilfw.Create(OpCodes.Ret));
        logic.Methods.Add(forwarder);

        // The 3.x CastSpell gets a body: call the old-style CastSpell with the player's GameObject,
        // then destroy the spell object after DisposeDelay seconds.
        playerCast.IsAbstract = false;
        playerCast.Body = new MethodBody(playerCast);
        ILProcessor ilcs = playerCast.Body.GetILProcessor();
        // Two branch targets are created first and appended later: noPlayer loads null for the
        // player object, and afterPage continues with the page argument.
        Instruction noPlayer = ilcs.Create(OpCodes.Ldnull);
        Instruction afterPage = ilcs.Create(OpCodes.Ldarg_2);
        // player != null ? player.gameObject : null
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_0));
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_1));
        ilcs.Append(ilcs.Create(OpCodes.Ldnull));
        ilcs.Append(ilcs.Create(OpCodes.Call, objectInequality));
        // The branch is taken when the player is null or destroyed, so get_gameObject is only
        // called on a live player.
        ilcs.Append(ilcs.Create(OpCodes.Brfalse_S, noPlayer));
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_1));
        ilcs.Append(ilcs.Create(OpCodes.Callvirt, componentGameObject));
        ilcs.Append(ilcs.Create(OpCodes.Br_S, afterPage));
        ilcs.Append(noPlayer);
        ilcs.Append(afterPage);
        // The remaining arguments pass through unchanged: the spawn position in argument 3 and the
        // last two parameters in arguments 4 and 5.
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_3));
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_S, playerCast.Parameters[3]));
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_S, playerCast.Parameters[4]));
        // Dispatch goes to the page overload, which a mod may override; by default it forwards to
        // the overload without the page.
        ilcs.Append(ilcs.Create(OpCodes.Callvirt, forwarder));
        ilcs.Append(ilcs.Create(OpCodes.Ldarg_0));
        // This reads this.gameObject, so the spell's own object is destroyed 120 seconds after the
        // cast.
        ilcs.Append(ilcs.Create(OpCodes.Call, componentGameObject));
        ilcs.Append(ilcs.Create(OpCodes.Ldc_R4, DisposeDelay));
        ilcs.Append(ilcs.Create(OpCodes.Call, objectDestroy));
        // Always returns 1 (true) to the 3.x caller, whatever the old-style overload did.
        ilcs.Append(ilcs.Create(OpCodes.Ldc_I4_1));
        ilcs.Append(ilcs.Create(OpCodes.Ret));

        // Which mod versions CheckCompatibility accepts
        MethodReference versionEquality = (MethodReference)opEquality.Operand;
        // This is get_Major of the type the equality operator is declared on, used to read a
        // version's major number.
        MethodReference versionMajor = module.ImportReference(versionEquality.DeclaringType.Resolve().Methods.Single(m => m.Name == "get_Major"));
        // The old body is replaced whole; the new one returns 1 for accepted and 0 for rejected.
        check.Body = new MethodBody(check);
        ILProcessor ilcc = check.Body.GetILProcessor();
        Instruction accepted = ilcc.Create(OpCodes.Ldc_I4_1);
        Instruction rejected = ilcc.Create(OpCodes.Ldc_I4_0);
        // version equal to the current one: accepted
        ilcc.Append(ilcc.Create(OpCodes.Ldarg_0));
        // The getter is called without an instance, so the stack holds argument 0 and the current
        // version for the two-argument equality call.
        ilcc.Append(ilcc.Create(OpCodes.Call, compatVersion));
        ilcc.Append(ilcc.Create(OpCodes.Call, versionEquality));
        ilcc.Append(ilcc.Create(OpCodes.Brtrue_S, accepted));
        // no version: rejected
        ilcc.Append(ilcc.Create(OpCodes.Ldarg_0));
        ilcc.Append(ilcc.Create(OpCodes.Ldnull));
        ilcc.Append(ilcc.Create(OpCodes.Call, versionEquality));
        // Checking for null first keeps the get_Major calls below from running on a missing
        // version.
        ilcc.Append(ilcc.Create(OpCodes.Brtrue_S, rejected));
        // major version below 1: rejected
        ilcc.Append(ilcc.Create(OpCodes.Ldarg_0));
        ilcc.Append(ilcc.Create(OpCodes.Callvirt, versionMajor));
        ilcc.Append(ilcc.Create(OpCodes.Ldc_I4_1));
        // The comparison is between signed integers: major 0 jumps to rejected.
        ilcc.Append(ilcc.Create(OpCodes.Blt_S, rejected));
        // major version not below the current one: rejected; older major versions: accepted
        ilcc.Append(ilcc.Create(OpCodes.Ldarg_0));
        ilcc.Append(ilcc.Create(OpCodes.Callvirt, versionMajor));
        ilcc.Append(ilcc.Create(OpCodes.Call, compatVersion));
        ilcc.Append(ilcc.Create(OpCodes.Callvirt, versionMajor));
        // Worked example with a current major of 3: a mod version with major 2 gives 2 >= 3, which
        // is false, and falls through to accepted; a different version with major 3, or any
        // version with major 4, is rejected.
        ilcc.Append(ilcc.Create(OpCodes.Bge_S, rejected));
        ilcc.Append(accepted);
        ilcc.Append(ilcc.Create(OpCodes.Ret));
        // Accepted and rejected each end in their own Ret, so both branch targets leave the method
        // directly.
        ilcc.Append(rejected);
        ilcc.Append(ilcc.Create(OpCodes.Ret));

        return null;
    }
}
}
