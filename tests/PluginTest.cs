using System;
using System.IO;
using System.Linq;
using FendaRelExample;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaRel.Tests
{
    /// <summary>
    /// Loads the plug-in as the example does, with the made-up catalogs raised, and destroys it on
    /// Dispose. The config file starts empty unless a test reloads with its own text.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", FendaRelPlugin.GUID + ".cfg");
        protected MadeUpGame Game;

        protected PluginTest() => Reload(null);

        protected void Reload(string config)
        {
            Game?.Unload();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (config == null) File.Delete(ConfigPath);
            else File.WriteAllText(ConfigPath, config);
            Game = new MadeUpGame();
            Game.Load(typeof(FendaRelPlugin).Assembly);
            Game.LoadCatalogs();
            NetworkServer.active = NetworkClient.active = true;
        }

        /// <summary>
        /// Also destroys the bodies a test made, so that none carries over into the next test.
        /// </summary>
        public void Dispose()
        {
            Game.Unload();
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) UnityEngine.Object.Destroy(body.gameObject);
        }

        static readonly ModuleDefinition module = ModuleDefinition.CreateModule("GameShape", ModuleKind.Dll);

        protected static TypeReference Type(string fullName)
        {
            int dot = fullName.LastIndexOf('.');
            return new TypeReference(fullName.Substring(0, dot), fullName.Substring(dot + 1), module, module);
        }

        protected static FieldReference Field(string type, string name, Type fieldType) =>
            new FieldReference(name, module.ImportReference(fieldType), Type(type));

        protected static MethodReference Method(string type, string name, Type returnType, params Type[] parameters)
        {
            var method = new MethodReference(name, module.ImportReference(returnType), Type(type)) { HasThis = true };
            foreach (var parameter in parameters) method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter)));
            return method;
        }

        /// <summary>
        /// A method shaped as the game's: the given body, run through every manipulator that the
        /// plug-in recorded for the game method of that full name.
        /// </summary>
        protected static ILContext Patched(string gameMethod, params Instruction[] body)
        {
            var type = new TypeDefinition("GameShape", "T" + Guid.NewGuid().ToString("N"), TypeAttributes.Public, module.TypeSystem.Object);
            module.Types.Add(type);
            var method = new MethodDefinition("M", MethodAttributes.Public, module.TypeSystem.Void);
            type.Methods.Add(method);
            foreach (var instruction in body) method.Body.Instructions.Add(instruction);
            var context = new ILContext(method);
            var manipulators = ILHooks.For(gameMethod);
            Assert.NotEmpty(manipulators);
            foreach (var manipulator in manipulators) manipulator(context);
            return context;
        }

        protected static GameObject Make(string name, params Type[] types)
        {
            var o = new GameObject(name);
            Array.ForEach(types, type => o.AddComponent(type));
            return o;
        }

        /// <summary>
        /// The recorded manipulators throw on this changed layout before editing any instruction.
        /// </summary>
        protected static void Refuses(string gameMethod, params Instruction[] code)
        {
            var before = code.Select(i => (i.OpCode, i.Operand)).ToArray();
            Assert.Throws<InvalidOperationException>(() => Patched(gameMethod, code));
            Assert.Equal(before, code.Select(i => (i.OpCode, i.Operand)));
            Assert.Equal(code.Skip(1).Append(null), code.Select(i => i.Next));
        }

        protected static string[] OpCodes(ILContext context) => context.Body.Instructions.Select(i => i.OpCode.Name).ToArray();
    }
}
