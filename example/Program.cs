// Does the mod loader's part: loads the mod, plays two moments in a level, runs console commands, unloads.
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.iceCreamMapPack;
using Celeste.Mod.iceCreamMapPack.Components;
using Microsoft.Xna.Framework;
using Monocle;

// Loads the map pack module with a fresh session, replays two moments where a running player meets
// a block in a one-block level, runs console commands named in args, then unloads the module. Each
// moment builds its own level, and only the static Input state carries between them.
var module = new iceCreamMapPackModule();
// The session is built from the module's own SessionType, so it exists before Load runs.
module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType)!;
module.Load();

// A player running at 300 px/s, gap px short of the block built from map data.
Player Moment(int gap, bool jump)
{
    var level = new Level(new Rectangle(0, 0, 320, 180));
    var data = new EntityData { Name = "IceCreamMapPack/ConnerBoostCoreBlock", Position = new(100, 80), Width = 16, Height = 32 };
    level.LoadCustomEntity(data, Vector2.Zero);
    // The block is Entities[0] and the player Entities[1]; a gap of 5 puts the player at x = 87.
    level.Add(new Player(new(92 - gap, 100)) { Speed = new(300, 0) });
    (Input.Jump, Input.Grab, Input.MoveX) = (jump, false, 1);
    level.Update();
    return (Player)level.Entities[1];
}

var player = Moment(5, true);
var marked = player.Scene.Entities[0].Get<SolidModifierComponent>()!.HasBeenBufferJumpedOn;
Console.WriteLine($"Jump 5 px from the block: speed {player.Speed}, block HasBeenBufferJumpedOn {marked}");

player = Moment(3, false);
var retained = player.wallSpeedRetained;
Input.Jump = Input.Grab = true;
player.Scene.Update();
Console.WriteLine($"Climb jump after the collision: retained wall speed {retained} -> {player.wallSpeedRetained}");

foreach (var name in args)
{
    var command = typeof(CMD).Assembly.GetTypes().SelectMany(type => type.GetMethods())
        .FirstOrDefault(method => method.GetCustomAttribute<CommandAttribute>()?.Name == name);
    // Invoke with no target and no arguments suits only a static parameterless method; a name with
    // no match leaves command null.
    command?.Invoke(null, null);
    Console.WriteLine(command == null ? $"Unknown command: {name}" : $"{name}: IsMouseVisible {Engine.Instance.IsMouseVisible}");
}

module.Unload();
