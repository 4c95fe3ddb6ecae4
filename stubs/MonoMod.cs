// Stand-in for MonoMod (MonoMod.Cil, MonoMod.RuntimeDetour), which no registry serves here. ILCursor
// edits a Mono.Cecil body for real; HookDispatch runs the On.* hooks and MonoMod Hooks of the
// stand-in game, the last added outermost; ILHooks records the IL.* manipulators by method name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.RuntimeDetour
{
    public static class HookDispatch
    {
        static readonly Dictionary<object, List<Delegate>> hooks = new Dictionary<object, List<Delegate>>();

        public static void Add(object key, Delegate hook)
        {
            if (hook == null) return;
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Delegate>();
            list.Add(hook);
        }

        public static void Remove(object key, Delegate hook)
        {
            if (hook != null && hooks.TryGetValue(key, out var list))
            {
                int index = list.LastIndexOf(hook);
                if (index >= 0) list.RemoveAt(index);
            }
        }

        public static T Chain<T>(T body) where T : Delegate => Chain(typeof(T), body);

        /// Wraps body in every hook added under key: each hook gets the next one (finally body) as
        /// its orig.
        public static T Chain<T>(object key, T body) where T : Delegate
        {
            if (!hooks.TryGetValue(key, out var list)) return body;
            Delegate next = body;
            foreach (var hook in list.ToArray()) next = Wrap(hook, next, typeof(T));
            return (T)next;
        }

        static Delegate Wrap(Delegate hook, Delegate next, Type type)
        {
            var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            if (next.GetType() != origType) next = Delegate.CreateDelegate(origType, next, "Invoke");
            var parameters = type.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var call = Expression.Invoke(Expression.Constant(hook),
                new Expression[] { Expression.Constant(next) }.Concat(parameters));
            return Expression.Lambda(type, call, parameters).Compile();
        }
    }

    public class Hook : IDisposable
    {
        readonly MethodBase method;
        Delegate hook;

        public Hook(MethodBase from, Delegate to)
        {
            method = from;
            hook = to;
            HookDispatch.Add(from, to);
        }

        public void Dispose()
        {
            HookDispatch.Remove(method, hook);
            hook = null;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(MethodDefinition method) { Method = method; }
        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        public ILProcessor IL => Body.GetILProcessor();
        /// The delegates that EmitDelegate placed, keyed by their Invoke call.
        public Dictionary<Instruction, Delegate> Delegates { get; } = new Dictionary<Instruction, Delegate>();
    }

    public class ILCursor
    {
        readonly ILContext context;
        bool retargetLabels;

        public ILCursor(ILContext context) { this.context = context; Next = context.Body.Instructions.FirstOrDefault(); }

        public Instruction Next { get; private set; }
        public Instruction Prev => Next == null ? context.Body.Instructions.LastOrDefault() : Next.Previous;

        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before)
        {
            Next = moveType == MoveType.After ? instruction.Next : instruction;
            retargetLabels = moveType == MoveType.AfterLabel;
            return this;
        }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instructions = context.Body.Instructions;
            int start = Next == null ? instructions.Count : instructions.IndexOf(Next);
            for (int i = start; i + predicates.Length <= instructions.Count; i++)
            {
                if (!predicates.Select((match, offset) => match(instructions[i + offset])).All(m => m)) continue;
                Goto(moveType == MoveType.After ? instructions[i + predicates.Length - 1] : instructions[i], moveType);
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(OpCode opcode, float value) => Insert(Instruction.Create(opcode, value));
        public ILCursor Emit(OpCode opcode, int value) => Insert(Instruction.Create(opcode, value));
        public ILCursor Emit(OpCode opcode, FieldReference field) => Insert(Instruction.Create(opcode, field));
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));

        /// Emits a call of the delegate's Invoke, which takes the values on the stack as its
        /// arguments; the delegate itself is kept in the context.
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            // Unlike MonoMod's EmitDelegate, which emits IL that reaches the delegate by itself,
            // this pushes no delegate instance before the Invoke call, so the edited body can run
            // the callback only through the context's Delegates map.
            var invoke = context.Module.ImportReference(typeof(T).GetMethod("Invoke"));
            var call = Instruction.Create(OpCodes.Callvirt, invoke);
            context.Delegates[call] = callback;
            return Insert(call);
        }

        public ILCursor Remove()
        {
            var removed = Next;
            Next = removed.Next;
            Retarget(removed, Next);
            context.Body.Instructions.Remove(removed);
            return this;
        }

        ILCursor Insert(Instruction instruction)
        {
            var processor = context.Body.GetILProcessor();
            if (Next == null) processor.Append(instruction);
            else processor.InsertBefore(Next, instruction);
            if (retargetLabels && Next != null) Retarget(Next, instruction);
            retargetLabels = false;
            return this;
        }

        void Retarget(Instruction from, Instruction to)
        {
            foreach (var instruction in context.Body.Instructions)
            {
                if (instruction.Operand == from) instruction.Operand = to;
                if (instruction.Operand is Instruction[] targets)
                    for (int i = 0; i < targets.Length; i++) if (targets[i] == from) targets[i] = to;
            }
            foreach (var handler in context.Body.ExceptionHandlers)
            {
                if (handler.TryStart == from) handler.TryStart = to;
                if (handler.HandlerStart == from) handler.HandlerStart = to;
                if (handler.FilterStart == from) handler.FilterStart = to;
            }
        }
    }

    /// Records the IL.* manipulators by the full name of the method they edit, for instance
    /// "RoR2.HealthComponent.TakeDamageProcess"; a host's part runs them on a Cecil method.
    public static class ILHooks
    {
        static readonly Dictionary<string, List<ILContext.Manipulator>> manipulators = new Dictionary<string, List<ILContext.Manipulator>>();

        public static void Add(string method, ILContext.Manipulator manipulator)
        {
            if (!manipulators.TryGetValue(method, out var list)) manipulators[method] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
        }

        public static void Remove(string method, ILContext.Manipulator manipulator)
        {
            if (manipulators.TryGetValue(method, out var list)) list.Remove(manipulator);
        }

        public static ILContext.Manipulator[] For(string method) =>
            manipulators.TryGetValue(method, out var list) ? list.ToArray() : new ILContext.Manipulator[0];
    }
}
