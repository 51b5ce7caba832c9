// Stand-in for the game (Celeste): a player that moves, hits walls and wall jumps, and the blocks it meets.
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

/// <summary>
/// Carries nothing here, whereas the game's collision data describes the hit.
/// </summary>
public struct CollisionData { }

public class Actor : Entity
{
    public override void Update() => base.Update();

    // Moves pixel by pixel and stops at a Solid, calling back with the collision.
    public void MoveH(float moveH, Action<CollisionData> onCollide)
    {
        // Moves the whole amount in one go, fraction included; the game's MoveH keeps the fraction
        // for later frames and moves only whole pixels.
        for (var left = moveH; left != 0; left -= Math.Clamp(left, -1, 1))
        {
            var at = Position + Vector2.UnitX * Math.Clamp(left, -1, 1);
            if (CollideCheck<Solid>(at)) { onCollide(new CollisionData()); return; }
            Position = at;
        }
    }
}

public class Solid : Entity
{
    public Solid(Vector2 position, float width, float height) { Position = position; Collider = new Hitbox(width, height); }
}

public class BounceBlock(EntityData data, Vector2 offset) : Solid(data.Position + offset, data.Width, data.Height);

public class EntityData
{
    public string Name = "";
    public Vector2 Position;
    public int Width, Height;
}

public class Level(Rectangle bounds) : Scene
{
    public Rectangle Bounds = bounds;

    // Builds and adds the entity whose class a mod registered with [CustomEntity] under the data's name.
    public Entity LoadCustomEntity(EntityData data, Vector2 offset)
    {
        var type = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).SelectMany(assembly => assembly.GetTypes())
            .First(type => type.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(data.Name) == true);
        var entity = (Entity)Activator.CreateInstance(type, data, offset)!;
        Add(entity);
        return entity;
    }
}

public class ClimbBlocker() : Component(false, false)
{
    /// <summary>
    /// Ignores the level argument and counts any entity that carries a ClimbBlocker, whatever its
    /// settings; the game's version searches the given scene's tracked blockers.
    /// </summary>
    public static bool EdgeCheck(Level level, Entity actor, int dir) =>
        actor.CollideAll<Entity>(actor.Position + Vector2.UnitX * dir).Any(entity => entity.Get<ClimbBlocker>() != null);
}

public static class Input
{
    public static int MoveX;
    public static bool Jump, Grab;
}

public class Player : Actor
{
    public const int StNormal = 0, StDash = 2, StRedDash = 5;
    public Vector2 Speed;
    public readonly StateMachine StateMachine = new();
    public float wallSpeedRetained, wallSpeedRetentionTimer;

    public Player(Vector2 position)
    {
        Position = position;
        Collider = new Hitbox(8, 11);
        StateMachine.Updates[StNormal] = NormalUpdate;
        Add(StateMachine);
    }

    public override void Update() => orig_Update();

    public void orig_Update()
    {
        base.Update();
        MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
    }

    private int NormalUpdate()
    {
        if (Input.Jump)
        {
            var dir = WallJumpCheck(1) ? 1 : WallJumpCheck(-1) ? -1 : 0;
            if (dir != 0 && Input.Grab) ClimbJump();
            else if (dir != 0) WallJump(-dir);
        }
        return StNormal;
    }

    private void OnCollideH(CollisionData data)
    {
        wallSpeedRetained = Speed.X;
        wallSpeedRetentionTimer = 0.06f;
        Speed.X = 0;
    }

    private bool WallJumpCheck(int dir)
    {
        if (ClimbBoundsCheck(dir) && !ClimbBlocker.EdgeCheck(SceneAs<Level>(), this, dir * 3))
            return CollideCheck<Solid>(Position + Vector2.UnitX * dir * 3f);
        return false;
    }

    public bool ClimbBoundsCheck(int dir)
    {
        var bounds = SceneAs<Level>().Bounds;
        return Left + dir * 2 >= bounds.Left && Right + dir * 2 < bounds.Right;
    }

    private void ClimbJump() => Speed.Y = -105;

    private void WallJump(int dir) => Speed = new Vector2(130 * dir, -105);
}
