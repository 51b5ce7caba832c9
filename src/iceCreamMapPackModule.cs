/*
 * Everest module entry point: Load stores the instance and installs the solid modifier hooks,
 * Unload removes them, and Session returns the current session cast to this mod's type.
 */
using Celeste.Mod.iceCreamMapPack.Components;

namespace Celeste.Mod.iceCreamMapPack;

public sealed class iceCreamMapPackModule : EverestModule
{
    public static iceCreamMapPackModule Instance { get; private set; }

    public override Type SessionType => typeof(iceCreamMapPackSession);
    public static iceCreamMapPackSession Session => (iceCreamMapPackSession)Instance._Session;

    public override void Load()
    {
        Instance = this;
        SolidModifierComponent.Load();
        Logger.Info("ic", "load");
    }

    public override void Unload()
    {
        SolidModifierComponent.UnLoad();
        Logger.Info("ic", "unload");
    }

}
