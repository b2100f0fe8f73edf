/*
 * Test input, not project code: spell mods built against BlackMagicAPI 2.x, written with
 * Mono.Cecil as other players' old mods would be, and a small library named BlackMagicAPI with
 * hidden members for the patcher's access rules.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using M = Mono.Cecil.MethodAttributes;

namespace Spellmender.Tests
{
    /// <summary>
    /// Builds assemblies with Mono.Cecil for the old-spell tests. Mod wraps TestMods.Plugin, adding
    /// a BlackMagicAPI reference at a chosen version and handing it to a callback that writes code
    /// against it; Spell and UsingHidden are two such callbacks, while HiddenLibrary writes a
    /// library of its own for PatchFile. Method adds an empty void method and returns its IL
    /// processor, so callers add parameters and emit every instruction, Ret included.
    /// </summary>
    public static class OldSpellMods
    {
        /// <summary>A plugin (GUID test.&lt;name&gt;) built against BlackMagicAPI 2.0 whose &lt;name&gt;.Spell
        /// overrides the old CastSpell(GameObject, Vector3, Vector3, int), keeping the arguments in
        /// its static field Args.</summary>
        public static string Spell(string plugins, string name)
        {
            return Mod(plugins, name, new Version(2, 0, 0, 0), (module, api) =>
            {
                // Scoped to the BlackMagicAPI reference rather than imported, so the name is
                // resolved against whichever BlackMagicAPI.dll is loaded at run time.
                TypeReference logic = new TypeReference("BlackMagicAPI.Modules.Spells", "SpellLogic", module, api);
                TypeDefinition spell = new TypeDefinition(name, "Spell", TypeAttributes.Public, logic);
                module.Types.Add(spell);
                ILProcessor il = Method(spell, ".ctor", M.Public | M.SpecialName | M.RTSpecialName);
                il.Emit(OpCodes.Ldarg_0);
                // The constructor only calls SpellLogic's parameterless base constructor.
                il.Emit(OpCodes.Call, new MethodReference(".ctor", module.TypeSystem.Void, logic) { HasThis = true });
                il.Emit(OpCodes.Ret);
                FieldDefinition args = new FieldDefinition("Args", FieldAttributes.Public | FieldAttributes.Static, module.ImportReference(typeof(object[])));
                spell.Fields.Add(args);
                // Public virtual with no new slot, so it overrides the base CastSpell by matching
                // name and the signature the loop below builds; like every Method result it
                // returns void.
                il = Method(spell, "CastSpell", M.Public | M.Virtual);
                il.Emit(OpCodes.Ldc_I4_4);
                il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
                Type[] types = { typeof(GameObject), typeof(Vector3), typeof(Vector3), typeof(int) };
                // Each pass adds parameter i and stores it into element i; Dup keeps the array on
                // the stack for the next pass and finally for Stsfld.
                for (int i = 0; i < 4; i++)
                {
                    ParameterDefinition p = new ParameterDefinition(module.ImportReference(types[i]));
                    il.Body.Method.Parameters.Add(p);
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, p);
                    // Argument 0, the GameObject, is a reference; the two Vector3s and the int
                    // must be boxed to fit object[].
                    if (i > 0)
                    {
                        il.Emit(OpCodes.Box, p.ParameterType);
                    }
                    il.Emit(OpCodes.Stelem_Ref);
                }
                // Only the last call's arguments are kept, so tests read Args right after each
                // cast.
                il.Emit(OpCodes.Stsfld, args);
                il.Emit(OpCodes.Ret);
            });
        }

        /// <summary>A plugin built against BlackMagicAPI "version" whose method Use reaches Hidden.Run,
        /// Hidden.Spin, Hidden.count and Outer/Inner of HiddenLibrary.</summary>
        public static string UsingHidden(string plugins, string name, Version version)
        {
            return Mod(plugins, name, version, (module, api) =>
            {
                TypeReference hidden = new TypeReference("BlackMagicAPI", "Hidden", module, api);
                ILProcessor il = Method(module.GetType(name, "Plugin"), "Use", M.Public | M.Static);
                il.Emit(OpCodes.Call, new MethodReference("Run", module.TypeSystem.Void, hidden));
                // Use is never run in these tests; calling Spin on null only puts a reference to
                // Spin into the IL for the patcher to find.
                il.Emit(OpCodes.Ldnull);
                il.Emit(OpCodes.Callvirt, new MethodReference("Spin", module.TypeSystem.Void, hidden) { HasThis = true });
                il.Emit(OpCodes.Ldsfld, new FieldReference("count", module.TypeSystem.Int32, hidden));
                // A token for the nested Inner names Outer as its declaring type, so reaching
                // Inner also reaches Outer.
                il.Emit(OpCodes.Ldtoken, new TypeReference("", "Inner", module, api) { DeclaringType = new TypeReference("BlackMagicAPI", "Outer", module, api) });
                il.Emit(OpCodes.Pop);
                // The two pops clear count and the token, leaving the stack empty for Ret.
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
            });
        }

        /// <summary>A library named BlackMagicAPI 3.0.2 without the spell API: internal Hidden with
        /// internal Run, Unused and virtual Spin and a private field count, and internal Outer with a
        /// public nested Inner.</summary>
        public static string HiddenLibrary(string path)
        {
            using (AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(
                new AssemblyNameDefinition("BlackMagicAPI", new Version(3, 0, 2, 0)), "BlackMagicAPI", ModuleKind.Dll))
            {
                ModuleDefinition module = assembly.MainModule;
                // NotPublic and Assembly make the types and methods internal, and Inner, though
                // NestedPublic, cannot be reached from outside while Outer is internal.
                TypeDefinition hidden = new TypeDefinition("BlackMagicAPI", "Hidden", TypeAttributes.NotPublic, module.TypeSystem.Object);
                module.Types.Add(hidden);
                Method(hidden, "Run", M.Assembly | M.Static).Emit(OpCodes.Ret);
                Method(hidden, "Unused", M.Assembly | M.Static).Emit(OpCodes.Ret);
                Method(hidden, "Spin", M.Assembly | M.Virtual).Emit(OpCodes.Ret);
                hidden.Fields.Add(new FieldDefinition("count", FieldAttributes.Private | FieldAttributes.Static, module.TypeSystem.Int32));
                TypeDefinition outer = new TypeDefinition("BlackMagicAPI", "Outer", TypeAttributes.NotPublic, module.TypeSystem.Object);
                outer.NestedTypes.Add(new TypeDefinition("", "Inner", TypeAttributes.NestedPublic, module.TypeSystem.Object));
                module.Types.Add(outer);
                assembly.Write(path);
            }
            return path;
        }

        private static string Mod(string plugins, string name, Version api, Action<ModuleDefinition, AssemblyNameReference> extra)
        {
            // The plugin's GUID is test. plus the lowercased name, at version 1.0.0.
            return TestMods.Plugin(plugins, "test." + name.ToLowerInvariant(), name, "1.0.0", (module, plugin) =>
            {
                AssemblyNameReference reference = new AssemblyNameReference("BlackMagicAPI", api);
                // Added to the module so references built on it point to BlackMagicAPI at exactly
                // this version.
                module.AssemblyReferences.Add(reference);
                extra(module, reference);
            });
        }

        private static ILProcessor Method(TypeDefinition type, string name, M attributes)
        {
            MethodDefinition method = new MethodDefinition(name, attributes, type.Module.TypeSystem.Void);
            type.Methods.Add(method);
            return method.Body.GetILProcessor();
        }
    }
}
