using System;
using UnityEngine;

namespace Quariza.Fixedheim
{
    internal static class Hotkeys
    {
        // A key press with the given modifier held (None for no modifier) and no other modifier held,
        // ignored while the player is typing.
        public static bool Down(KeyCode key, KeyCode modifier)
        {
            // Modifiers are checked only after the press, so holding them alone never fires.
            if (key == KeyCode.None || !KeyUtil.Pressed(key) || Typing()) return false;
            if (modifier != KeyCode.None && !KeyUtil.Held(modifier)) return false;
            // A modifier of None means any held modifier blocks the press.
            return !KeyUtil.AnyModifierHeldExcept(modifier);
        }

        // A shortcut press: every configured modifier is held, and no modifier group outside the
        // shortcut is held.
        public static bool Down(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None || !KeyUtil.Pressed(main) || Typing()) return false;
            // the modifier groups the shortcut uses
            bool[] inShortcut = new bool[5];
            foreach (KeyCode mod in shortcut.Modifiers)
            {
                if (!KeyUtil.Held(mod)) return false;
                int group = KeyUtil.ModifierGroup(mod);
                if (group > 0) inShortcut[group] = true;
            }
            // a held modifier from any other group breaks the shortcut
            for (int g = 1; g <= 4; g++)
            {
                if (inShortcut[g]) continue;
                // Only the left key is passed; this relies on KeyUtil.Held counting either side of
                // the group.
                KeyCode either = g == 1 ? KeyCode.LeftShift : g == 2 ? KeyCode.LeftControl : g == 3 ? KeyCode.LeftAlt : KeyCode.LeftCommand;
                if (KeyUtil.Held(either)) return false;
            }
            return true;
        }

        /// <summary>
        /// Chat, console, text entry and menus all take keyboard input, so hotkeys must not fire
        /// while they are open.
        /// </summary>
        public static bool Typing()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return false;
        }
    }
}
