/*
 * Each test gets a fresh level holding one block loaded from IceCreamMapPack/ConnerBoostCoreBlock
 * and a player moving toward it at 300 px/s, which is 5 px per frame, with the module loaded so
 * its hooks are in place. Update sets the static input and steps the level once. In each step the
 * player's state machine runs the jump checks before MoveH moves the player, and MoveH may then
 * call OnCollideH. xUnit builds the class anew for every test and calls Dispose, so Unload removes
 * the hooks each time.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.iceCreamMapPack;
using Celeste.Mod.iceCreamMapPack.Components;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using YamlDotNet.Serialization;

// One class: its tests don't run in parallel, as the hooks patch the whole process.
public class ModTests : IDisposable
{
    private readonly iceCreamMapPackModule module = new();
    private readonly Level level = new(new Rectangle(0, 0, 320, 180));
    // 5 px short of the block, beyond the normal 3 px reach.
    private readonly Player player = new(new(87, 100)) { Speed = new(300, 0) };
    private readonly Entity block;

    public ModTests()
    {
        module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType)!;
        module.Load();
        // Added before the player, so it is Entities[0], the slot EarlyReachRefused overwrites.
        block = level.LoadCustomEntity(Data("IceCreamMapPack/ConnerBoostCoreBlock"), Vector2.Zero);
        level.Add(player);
    }

    public void Dispose() => module.Unload();

    private static EntityData Data(string name) => new() { Name = name, Position = new(100, 80), Width = 16, Height = 32 };
    private bool Jumped => player.Speed.Y < 0;
    private bool Marked => block.Get<SolidModifierComponent>()!.HasBeenBufferJumpedOn;

    private void Update(bool jump = false, bool grab = false, int moveX = 1)
    {
        (Input.Jump, Input.Grab, Input.MoveX) = (jump, grab, moveX);
        level.Update();
    }

    [Fact]
    public void EarlyWallJumpMarksTheBlock()
    {
        Update(jump: true);
        Assert.Equal(new Vector2(-130, -105), player.Speed);
        Assert.True(Marked);
    }

    [Theory]
    [InlineData("plain block")]
    [InlineData("climb blocker")]
    [InlineData("level edge")]
    public void EarlyReachRefused(string reason)
    {
        if (reason == "plain block") level.Entities[0] = new BounceBlock(Data(""), Vector2.Zero) { Scene = level };
        if (reason == "climb blocker") block.Add(new ClimbBlocker());
        // The player's right edge is at 95, so ClimbBoundsCheck(1) fails: 95 + 2 is not below 96.
        if (reason == "level edge") level.Bounds.Width = 96;
        Update(jump: true);
        Assert.False(Jumped);
        Assert.False(Marked);
    }

    [Theory]
    [InlineData(1, 0, 340)]
    [InlineData(-1, 0, 300)]
    [InlineData(1, 1, 300)]
    public void CornerBoostOnClimbJumpInTheNextUpdate(int moveX, int updatesBetween, float retained)
    {
        // The right edge starts at 97, so the first update moves the player 3 px to 92 and hits
        // the block at 100 on the next step, keeping 300 in wallSpeedRetained. The expected 340 is
        // that 300 plus 40, while pressing away or waiting an extra update leaves it at 300.
        player.Position.X = 89;
        for (var i = 0; i <= updatesBetween; i++) Update();
        Update(jump: true, grab: true, moveX);
        Assert.True(Jumped);
        Assert.Equal(retained, player.wallSpeedRetained);
    }

    [Fact]
    public void CollisionInOtherStatesArmsNoBoost()
    {
        player.Position.X = 89;
        // State 1 has no update registered, so no jump check runs, but MoveH still collides.
        player.StateMachine.State = 1;
        Update();
        Assert.Equal(300, player.wallSpeedRetained);
        Assert.False(iceCreamMapPackModule.Session.safeCornerboostReady);
    }

    [Fact]
    public void UnloadRemovesTheHooks()
    {
        module.Unload();
        Update(jump: true);
        Assert.False(Jumped);
    }

    [Fact]
    public void ConsoleCommandFlipsMouseVisibility()
    {
        var command = typeof(CMD).GetMethods().Single(method => method.GetCustomAttribute<CommandAttribute>()?.Name == "togglw_mouse_vis");
        var visible = Engine.Instance.IsMouseVisible;
        foreach (var expected in new[] { !visible, visible })
        {
            command.Invoke(null, null);
            Assert.Equal(expected, Engine.Instance.IsMouseVisible);
        }
    }

    [Fact]
    public void SavedSessionHoldsNoRuntimeFields()
    {
        iceCreamMapPackModule.Session.safeCornerboostReady = true;
        Assert.Equal("{}", new SerializerBuilder().Build().Serialize(iceCreamMapPackModule.Session).Trim());
    }
}
