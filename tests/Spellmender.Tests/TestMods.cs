/*
 * Test input, not project code: small plugin DLLs written with Mono.Cecil, as other players' mods
 * would be, and the ones the shared World gets before it starts.
 */
using System;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Spellmender.Tests
{
    public static class TestMods
    {
        /// <summary>The test-made mods of the shared World.</summary>
        public static void Install(string plugins)
        {
            RelayTests.MessageMod(plugins);
            OldSpellMods.Spell(plugins, "OldSpell");
        }

        /// <summary>Writes plugins/&lt;name&gt;/&lt;name&gt;.dll: a BepInEx plugin class with that GUID
        /// that does nothing; extra can add to its module before it is written. Returns the file's path.</summary>
        public static string Plugin(string plugins, string guid, string name, string version = "1.0.0", Action<ModuleDefinition, TypeDefinition> extra = null)
        {
            string dir = Path.Combine(plugins, name);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".dll");
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(AppContext.BaseDirectory);
            using (AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(
                new AssemblyNameDefinition(name, new Version(version)), name, new ModuleParameters { Kind = ModuleKind.Dll, AssemblyResolver = resolver }))
            {
                ModuleDefinition module = assembly.MainModule;
                TypeReference baseType = module.ImportReference(typeof(BepInEx.BaseUnityPlugin));
                TypeDefinition type = new TypeDefinition(name, "Plugin", TypeAttributes.Public | TypeAttributes.Class, baseType);
                MethodDefinition ctor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig
                    | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
                ILProcessor il = ctor.Body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(BepInEx.BaseUnityPlugin).GetConstructor(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)));
                il.Emit(OpCodes.Ret);
                type.Methods.Add(ctor);
                CustomAttribute plugin = new CustomAttribute(module.ImportReference(
                    typeof(BepInEx.BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) })));
                foreach (string value in new[] { guid, name, version })
                {
                    plugin.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
                }
                type.CustomAttributes.Add(plugin);
                module.Types.Add(type);
                extra?.Invoke(module, type);
                assembly.Write(path);
            }
            return path;
        }
    }
}
