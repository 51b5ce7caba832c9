/*
 * Runtime state shared by the SolidModifierComponent hooks; every field is YamlIgnore, so none of
 * it is saved with the session.
 */
using Celeste.Mod.iceCreamMapPack.Components;
using Microsoft.Xna.Framework;
using YamlDotNet.Serialization;

namespace Celeste.Mod.iceCreamMapPack;

public sealed class iceCreamMapPackSession : EverestModuleSession
{
    [YamlIgnore] public SolidModifierComponent? currentActiveSolidModifier = null;

    [YamlIgnore] public bool safeCornerboostReady = false;

    [YamlIgnore] public Vector2 lastWallPos = Vector2.Zero;
}
