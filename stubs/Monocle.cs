// Stand-in for the game's engine (Monocle): entities, components and scenes with plain hitboxes.
using Microsoft.Xna.Framework;

namespace Monocle;

public class CommandAttribute(string name, string help) : Attribute
{
    public readonly string Name = name;
}

public class TrackedAttribute : Attribute { }

public class Engine
{
    public static readonly Engine Instance = new();
    /// <summary>
    /// Fixed here; the engine sets it each frame from the elapsed time and its time rate.
    /// </summary>
    public static float DeltaTime = 1 / 60f;
    public bool IsMouseVisible;
}

public class Component(bool active, bool visible)
{
    public Entity Entity = null!;
    public bool Active = active;
    public virtual void Update() { }
}

public class StateMachine : Component
{
    public int State;
    public readonly Dictionary<int, Func<int>> Updates = new();
    public StateMachine() : base(true, false) { }
    /// <summary>
    /// Only the update callback runs; the engine's state machine also runs end and begin callbacks
    /// and coroutines when the state changes.
    /// </summary>
    public override void Update() { if (Updates.TryGetValue(State, out var update)) State = update(); }
}

// A box whose top left corner is the entity's position.
public class Hitbox(float width, float height)
{
    public Entity Entity = null!;
    public float Width = width, Height = height;
    public float AbsoluteLeft => Entity.Position.X;
    public float AbsoluteRight => AbsoluteLeft + Width;
    public float AbsoluteTop => Entity.Position.Y;
    public Rectangle At(Vector2 position) => new((int)position.X, (int)position.Y, (int)Width, (int)Height);
}

public class Entity
{
    public Vector2 Position;
    public Scene Scene = null!;
    public readonly List<Component> Components = new();
    private Hitbox collider = null!;
    public Hitbox Collider { get => collider; set => (collider = value).Entity = this; }
    public float Left => Collider.AbsoluteLeft;
    public float Right => Collider.AbsoluteRight;

    public void Add(Component component) { Components.Add(component); component.Entity = this; }
    public T? Get<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    public T SceneAs<T>() where T : Scene => (T)Scene;
    public IEnumerable<T> CollideAll<T>(Vector2 at) where T : Entity => Scene.CollideAll<T>(Collider.At(at)).Where(entity => entity != this);
    public T? CollideFirst<T>(Vector2 at) where T : Entity => CollideAll<T>(at).FirstOrDefault();
    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

    public virtual void Update()
    {
        foreach (var component in Components.ToArray())
            if (component.Active) component.Update();
    }
}

public class Scene
{
    public readonly List<Entity> Entities = new();
    public Tracker Tracker => new(this);
    public void Add(Entity entity) { Entities.Add(entity); entity.Scene = this; }
    public void Update() { foreach (var entity in Entities.ToArray()) entity.Update(); }
    public List<T> CollideAll<T>(Rectangle rect) where T : Entity =>
        Entities.OfType<T>().Where(entity => entity.Collider.At(entity.Position).Intersects(rect)).ToList();
}

public class Tracker(Scene scene)
{
    // The scene's components of type T, when T is marked [Tracked].
    public List<Component> GetComponents<T>() where T : Component => scene.Entities.SelectMany(entity => entity.Components)
        .Where(component => component is T && typeof(T).IsDefined(typeof(TrackedAttribute), false)).ToList();
}
