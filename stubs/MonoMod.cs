// Stand-in for MonoMod's IL editing and detours, and for the mod loader's generated hook events
// (namespaces On. and IL.), on Harmony: an IL edit is a transpiler, an On. hook a prefix.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using static MonoMod.RuntimeDetour.HookEndpointManager;
using CelestePlayer = Celeste.Player;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext(List<CodeInstruction> instrs)
    {
        public delegate void Manipulator(ILContext il);
        public readonly List<CodeInstruction> Instrs = instrs;
    }

    public class ILCursor(ILContext il)
    {
        private readonly List<CodeInstruction> instrs = il.Instrs;
        public int Index;

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates) =>
            Enumerable.Range(Index, instrs.Count - Index).Any(i => TryGoto(i, moveType, predicates));

        public bool TryGotoPrev(MoveType moveType, params Func<CodeInstruction, bool>[] predicates) =>
            Enumerable.Range(0, Index).Reverse().Any(i => TryGoto(i, moveType, predicates));

        private bool TryGoto(int i, MoveType moveType, Func<CodeInstruction, bool>[] predicates)
        {
            if (i + predicates.Length > instrs.Count || predicates.Where((match, j) => !match(instrs[i + j])).Any()) return false;
            Index = moveType == MoveType.After ? i + predicates.Length : i;
            return true;
        }

        public void Emit(Mono.Cecil.Cil.OpCode opCode) =>
            Emit(new CodeInstruction(typeof(OpCodes).GetFields().Select(field => (OpCode)field.GetValue(null)!).First(op => op.Value == opCode.Value)));
        public void EmitLdarg0() => Emit(new CodeInstruction(OpCodes.Ldarg_0));
        public void EmitLdarg1() => Emit(new CodeInstruction(OpCodes.Ldarg_1));
        /// <summary>
        /// Only a call to the delegate's method is emitted, so no target object or captured
        /// variables reach it; MonoMod's EmitDelegate also handles closures and instance delegates.
        /// </summary>
        public void EmitDelegate(Delegate staticMethod) => Emit(new CodeInstruction(OpCodes.Call, staticMethod.Method));
        private void Emit(CodeInstruction instr) => instrs.Insert(Index++, instr);
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall<T>(this CodeInstruction instr, string name) => instr.Is<T>(OpCodes.Call, name);
        public static bool MatchStfld<T>(this CodeInstruction instr, string name) => instr.Is<T>(OpCodes.Stfld, name);
        private static bool Is<T>(this CodeInstruction instr, OpCode opCode, string name) =>
            instr.opcode == opCode && instr.operand is MemberInfo member && member.DeclaringType == typeof(T) && member.Name == name;
        public static bool MatchRet(this CodeInstruction instr) => instr.opcode == OpCodes.Ret;
        public static bool MatchLdcI4(this CodeInstruction instr, int value) => instr.LoadsConstant(value);
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        internal static readonly Harmony Harmony = new("iceCreamMapPack.stubs");
        /// <summary>
        /// Keyed by method, so a second IL hook on a method replaces the first one's manipulator;
        /// MonoMod applies every IL hook added.
        /// </summary>
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        private readonly MethodBase method;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            manipulators[this.method = method] = manipulator;
            Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var il = new ILContext(instructions.ToList());
            manipulators[original](il);
            return il.Instrs;
        }

        public void Dispose() => Harmony.Unpatch(method, HarmonyPatchType.Transpiler, Harmony.Id);
    }

    // Adds and removes the hooks behind the On. and IL. events.
    public static class HookEndpointManager
    {
        /// <summary>
        /// One hook per method, the last one added; MonoMod chains every On. hook on a method.
        /// </summary>
        private static readonly Dictionary<MethodBase, Delegate> hooks = new();
        private static readonly HashSet<MethodBase> running = new();

        public static void Add<T>(string name, Delegate hook)
        {
            var method = AccessTools.Method(typeof(T), name);
            if (hook is ILContext.Manipulator manipulator) { new ILHook(method, manipulator); return; }
            hooks[method] = hook;
            ILHook.Harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
        }

        /// <summary>
        /// Takes no hook and unpatches everything this Harmony instance put on the method, IL edits
        /// included, leaving the stored hook; MonoMod removes only the given hook.
        /// </summary>
        public static void Remove<T>(string name) =>
            ILHook.Harmony.Unpatch(AccessTools.Method(typeof(T), name), HarmonyPatchType.All, ILHook.Harmony.Id);

        /// <summary>Runs the hook in place of the method; the call its orig makes meanwhile runs the method itself.</summary>
        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            // While a hook runs, any call to the same method runs the original body, not only the
            // call through orig; with MonoMod only orig does, and other calls reach the hook
            // again.
            if (!running.Add(__originalMethod)) return true;
            var hook = hooks[__originalMethod];
            var orig = Delegate.CreateDelegate(hook.Method.GetParameters()[0].ParameterType, (MethodInfo)__originalMethod);
            hook.DynamicInvoke(new object[] { orig, __instance }.Concat(__args).ToArray());
            running.Remove(__originalMethod);
            return false;
        }
    }
}

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_ClimbJump(CelestePlayer self);
        public delegate void hook_ClimbJump(orig_ClimbJump orig, CelestePlayer self);
        public delegate void orig_WallJump(CelestePlayer self, int dir);
        public delegate void hook_WallJump(orig_WallJump orig, CelestePlayer self, int dir);

        public static event hook_ClimbJump ClimbJump
        {
            add => Add<CelestePlayer>(nameof(ClimbJump), value);
            remove => Remove<CelestePlayer>(nameof(ClimbJump));
        }

        public static event hook_WallJump WallJump
        {
            add => Add<CelestePlayer>(nameof(WallJump), value);
            remove => Remove<CelestePlayer>(nameof(WallJump));
        }
    }
}

namespace On.Monocle
{
    public static class StateMachine
    {
        public delegate void orig_Update(global::Monocle.StateMachine self);
        public delegate void hook_Update(orig_Update orig, global::Monocle.StateMachine self);

        public static event hook_Update Update
        {
            add => Add<global::Monocle.StateMachine>(nameof(Update), value);
            remove => Remove<global::Monocle.StateMachine>(nameof(Update));
        }
    }
}

namespace IL.Celeste
{
    public static class Player
    {
        public static event ILContext.Manipulator OnCollideH
        {
            add => Add<CelestePlayer>(nameof(OnCollideH), value);
            remove => Remove<CelestePlayer>(nameof(OnCollideH));
        }

        public static event ILContext.Manipulator WallJumpCheck
        {
            add => Add<CelestePlayer>(nameof(WallJumpCheck), value);
            remove => Remove<CelestePlayer>(nameof(WallJumpCheck));
        }
    }
}
