/*
 * Adds a console command that flips whether the mouse cursor is shown.
 */
using Monocle;

namespace Celeste.Mod.iceCreamMapPack;

public static class CMD
{
    [Command("togglw_mouse_vis", "")]
    public static void ToggleMouse() {
        Engine.Instance.IsMouseVisible = !Engine.Instance.IsMouseVisible;
        
    }
}
