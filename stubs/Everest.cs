// Stand-in for the game's mod loader (Celeste.Mod): the module and session base classes, its log and [CustomEntity].
namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public virtual Type SessionType => typeof(EverestModuleSession);
        public EverestModuleSession _Session = null!;
        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSession { }

    public static class Logger
    {
        public static void Info(string tag, string message) => Console.WriteLine($"[{tag}] {message}");
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute(params string[] ids) : Attribute
    {
        public readonly string[] IDs = ids;
    }
}
