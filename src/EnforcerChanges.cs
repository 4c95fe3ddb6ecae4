/*
 * Gives Enforcer a change set with the same constructor, Enable and Dispose as the others, but
 * every member has an empty body, so enabling or disposing it installs or removes no hooks.
 */
using BepInEx.Logging;
using EntityStates;
using IL.RoR2;
using MonoMod.Cil;
using On.RoR2;
using On.RoR2.Projectile;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using System;
using UnityEngine;
using Mono.Cecil.Cil;
using MethodReference = Mono.Cecil.MethodReference;
using OpCode = Mono.Cecil.Cil.OpCode;
using Object = UnityEngine.Object;

namespace FendaRel
{
    internal sealed class EnforcerChanges : IDisposable
    {
        internal EnforcerChanges(ManualLogSource log) { }
        internal void Enable() { }
        public void Dispose() { }
    }
}
