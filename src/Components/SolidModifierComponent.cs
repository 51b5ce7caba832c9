/*
 * Lets solids carrying this component accept wall jumps and climb jumps from a little farther
 * away, and can add speed to climb jumps off them. The WallJumpCheck patch records the probed wall
 * position, looks for a modified solid and stores it in the session as the active modifier.
 * ClimbJump and WallJump consume that marker, and the state machine hook clears it after each
 * player state update. The OnCollideH and orig_Update patches set and clear the session's corner
 * boost flag, which ClimbJump reads.
 */
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod.iceCreamMapPack.Components;

/// <summary>
/// Tracked so that Tracker.GetComponents can tell whether a scene holds any of these before the
/// wider probe runs.
/// </summary>
[Tracked]
public class SolidModifierComponent : Component
{
    /// <summary>
    /// Set whenever the WallJumpCheck patch runs and reset by UnLoad; its earlier value is only
    /// logged.
    /// </summary>
    private static bool IL_Loaded;
    private static ILHook? IL_Celeste_Player_Orig_Update;
    private static ILHook? IL_Celeste_Player_WallJumpCheck;
    /// <summary>
    /// Set when a climb jump or wall jump is made while this component is the session's active
    /// modifier.
    /// </summary>
    public bool HasBeenBufferJumpedOn;

    public SolidModifierComponent() : base(true, false)
    {
    }



    public static void Load()
    {
        var flags = BindingFlags.Public | BindingFlags.Instance;

        IL_Celeste_Player_Orig_Update = new ILHook(typeof(Player).GetMethod("orig_Update", flags), Player_orig_Update);
        IL.Celeste.Player.OnCollideH += Player_OnCollideH;
        On.Monocle.StateMachine.Update += StateMachine_Update;
        On.Celeste.Player.ClimbJump += Player_ClimbJump;
        On.Celeste.Player.WallJump += Player_WallJump;
        IL.Celeste.Player.WallJumpCheck += Player_WallJumpCheck;
    }
    public static void UnLoad()
    {
        IL_Celeste_Player_Orig_Update!.Dispose();
        IL.Celeste.Player.OnCollideH -= Player_OnCollideH;
        On.Monocle.StateMachine.Update -= StateMachine_Update;
        On.Celeste.Player.ClimbJump -= Player_ClimbJump;
        On.Celeste.Player.WallJump -= Player_WallJump;
        IL.Celeste.Player.WallJumpCheck -= Player_WallJumpCheck;
        IL_Loaded = false;
    }

    /// <summary>
    /// Clearing after the update keeps a marker set during one player update from carrying into the
    /// next.
    /// </summary>
    private static void StateMachine_Update(On.Monocle.StateMachine.orig_Update orig, StateMachine self)
    {
        orig(self);
        if (self.Entity is Player) iceCreamMapPackModule.Session.currentActiveSolidModifier = null;
    }

    private static void Player_ClimbJump(On.Celeste.Player.orig_ClimbJump orig, Player self)
    {
        SolidModifierComponent? currentActiveSolidModifier = iceCreamMapPackModule.Session.currentActiveSolidModifier;
        if (currentActiveSolidModifier == null)
        {
            orig(self);
        }
        else
        {
            currentActiveSolidModifier.HasBeenBufferJumpedOn = true;
            orig(self);
            iceCreamMapPackModule.Session.currentActiveSolidModifier = null;
            // The boost needs the flag from a qualifying collision and adds 40 in the held
            // direction when it matches the sign of wallSpeedRetained, so 200 retained with right
            // held becomes 240.
            if (!iceCreamMapPackModule.Session.safeCornerboostReady) return;
            if ((int)Input.MoveX == Math.Sign(self.wallSpeedRetained))
                self.wallSpeedRetained += 40f * (int)Input.MoveX;
            iceCreamMapPackModule.Session.safeCornerboostReady = false;
        }
    }

    private static void Player_WallJump(On.Celeste.Player.orig_WallJump orig, Player self, int dir)
    {
        SolidModifierComponent? currentActiveSolidModifier = iceCreamMapPackModule.Session.currentActiveSolidModifier;
        if (currentActiveSolidModifier != null)
        {
            currentActiveSolidModifier.HasBeenBufferJumpedOn = true;
            iceCreamMapPackModule.Session.currentActiveSolidModifier = null;
        }

        orig(self, dir);
    }

    private static void Player_WallJumpCheck(ILContext il)
    {
        Logger.Info("ic_ILHook_Loaded", $"{IL_Loaded}");
        IL_Loaded = true;
        var cursor = new ILCursor(il);
        
        // Both searches start at the last instruction and walk backward, so each one finds the
        // last match in the method.
        cursor.Index = il.Instrs.Count - 1;
        
        var successPlayerPosition = cursor.TryGotoPrev(MoveType.After, instr => instr.MatchCall<Vector2>("op_Multiply"), instr => instr.MatchCall<Vector2>("op_Addition"));
        var indexPlayerPositionOPAddition = cursor.Index;
        
        cursor.Index = il.Instrs.Count - 1;
        
        // Matches a ret followed directly by ldc.i4.0; the cursor stops before that ret, so the
        // delegate receives the value it returns.
        var successReturnFalse = cursor.TryGotoPrev(MoveType.Before, instr => instr.MatchRet(), instr => instr.MatchLdcI4(0));
        var indexLdcI4 = cursor.Index;
        
        Logger.Info("ic_ILHook", $"{successPlayerPosition} {successReturnFalse}");
        // If either pattern is missing, the method stays unpatched.
        if (!successPlayerPosition || !successReturnFalse) return;
        Logger.Info("ic_ILHook", $"found");
        
        // The return site is patched first, so a position addition that lies earlier keeps its
        // saved index after these three instructions go in.
        cursor.Index = indexLdcI4;
        cursor.Emit(OpCodes.Ldarg_0);
        cursor.Emit(OpCodes.Ldarg_1);
        cursor.EmitDelegate(ModifyWallJumpCheck);
        
        cursor.Index = indexPlayerPositionOPAddition;
        // Placed right after the addition, it takes the computed Vector2 off the stack and pushes
        // it back.
        cursor.EmitDelegate(StoreLastWallPos);
    }
    private static Vector2 StoreLastWallPos(Vector2 pos)
    {
        iceCreamMapPackModule.Session.lastWallPos = pos;
        return pos;
    }
    private static bool ModifyWallJumpCheck(bool origResult, Player self, int dir)
    {
        var lastWallPos = iceCreamMapPackModule.Session.lastWallPos;

        if (origResult)
        {
            // A normal success only marks a modified solid found at the recorded position and
            // keeps the true result.
            var solid = self.CollideFirst<Solid>(lastWallPos);
            if (solid?.Get<SolidModifierComponent>() is { } component)
                iceCreamMapPackModule.Session.currentActiveSolidModifier = component;
            return true;
        }

        // Otherwise the wider probe runs only when climb bounds allow and the scene has at least
        // one modified solid.
        if (!self.ClimbBoundsCheck(dir)) return false;
        if (self.Scene.Tracker.GetComponents<SolidModifierComponent>().Count == 0) return false;
        
        var travel = Math.Abs(self.Speed.X) * Engine.DeltaTime;
        // The probe is one pixel wider than this frame's horizontal travel, with a minimum of 3:
        // speed 240 at 1/60 s gives travel 4 and width 5.
        var width = Math.Max(3f, (float)Math.Ceiling(travel) + 1f);
        // The strip sits flush against the collider's side facing dir and spans its height; the
        // int casts truncate.
        var xPos = dir > 0 ? self.Collider.AbsoluteRight : self.Collider.AbsoluteLeft - width;
        var probeRect = new Rectangle((int)xPos, (int)self.Collider.AbsoluteTop, (int)width, (int)self.Collider.Height);

        var minDistance = float.MaxValue;
        Solid? closestSolid = null;
        foreach (var solid in self.Scene.CollideAll<Solid>(probeRect))
        {
            float dist = dir > 0 ? solid.Left - self.Right : self.Left - solid.Right;
            if (dist < minDistance)
            {
                minDistance = dist;
                closestSolid = solid;
            }
        }
        // Only the nearest solid counts, so a modified solid behind a plain one gives no success.
        if (closestSolid?.Get<SolidModifierComponent>() is { } modifier)
        {
            // Success also needs ClimbBlocker.EdgeCheck to be false at the probe's full offset.
            if (!ClimbBlocker.EdgeCheck(self.SceneAs<Level>(), self, dir * (int)width))
            {
                iceCreamMapPackModule.Session.currentActiveSolidModifier = modifier;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When the base Actor.Update call is found, the corner boost flag is cleared right after it on
    /// every player update.
    /// </summary>
    private static void Player_orig_Update(ILContext il)
    {
        var cursor = new ILCursor(il);
        var success = cursor.TryGotoNext( MoveType.After, instr => instr.MatchCall<Actor>("Update"));

        if (success)
        {
            cursor.EmitLdarg0();
            cursor.EmitDelegate(DisableSafeCornerboostReady);
        }
    }

    private static void Player_OnCollideH(ILContext il)
    {
        var cursor = new ILCursor(il);
        // Runs EnableSafeCornerboostReady right after OnCollideH stores wallSpeedRetentionTimer.
        var success = cursor.TryGotoNext(MoveType.After,
            instr => instr.MatchStfld<Player>("wallSpeedRetentionTimer"));
        if (success)
        {
            cursor.EmitLdarg0();
            cursor.EmitLdarg1();
            cursor.EmitDelegate(EnableSafeCornerboostReady);
        }
    }

    private static void DisableSafeCornerboostReady(Player self)
    {
        iceCreamMapPackModule.Session.safeCornerboostReady = false;
    }

    /// <summary>
    /// Only collisions in the normal, dash or red dash states arm the boost; the collision data is
    /// not read.
    /// </summary>
    private static void EnableSafeCornerboostReady(Player self, CollisionData data)
    {
        if (self.StateMachine.State == Player.StNormal
            || self.StateMachine.State == Player.StDash
            || self.StateMachine.State == Player.StRedDash)
            iceCreamMapPackModule.Session.safeCornerboostReady = true;
    }
}
