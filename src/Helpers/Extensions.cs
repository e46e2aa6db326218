/*
 * Lets callers light or query a keyboard key by its ShortcutKey, using App.Config.MapKey to find
 * its position; unmapped keys are skipped by SetBacklight and reported as not pressed.
 */
using System.Drawing;
using static CalveRio.Helpers.SelrafenPlant;

namespace CalveRio.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Unpacks a color and flash pair so a stored state can be passed as one value.
        /// </summary>
        public static void SetBacklight(this Xbe24Keyboard k, ShortcutKey key, (Color color, bool flash) state)
        {
            (var color, var flash) = state;
            k.SetBacklight(key, color, flash);
        }

        public static void SetBacklight(this Xbe24Keyboard k, ShortcutKey key, Color color, bool flashing = false)
        {
            if (App.Config.MapKey(key) is int n)
            {
                k.SetBacklight(n, color, flashing);
            }
        }

        public static bool IsKeyPressed(this Xbe24Keyboard k, ShortcutKey key)
        {
            if (App.Config.MapKey(key) is int n)
            {
                return k.IsKeyPressed(n);
            }
            return false;
        }
    }
}
