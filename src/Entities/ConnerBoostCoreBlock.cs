/*
 * A bounce block placed from map data that also carries a SolidModifierComponent, so the wider
 * wall jump check applies to it.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.iceCreamMapPack.Components;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.iceCreamMapPack.Entities;

[CustomEntity("IceCreamMapPack/ConnerBoostCoreBlock")]
public class ConnerBoostCoreBlock : BounceBlock
{
    public ConnerBoostCoreBlock(EntityData data, Vector2 offset) : base(data, offset)
    {
        Add(new SolidModifierComponent());
    }
}
