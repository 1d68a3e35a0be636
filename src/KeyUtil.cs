using UnityEngine;

namespace Quariza.Fixedheim
{
    // Keybind semantics, shared by the runtime key logic and the settings panel. Left and right
    // variants of a modifier are one and the same key (RightShift+U is equivalent to LeftShift+U),
    // but different modifier types are never equivalent.
    internal static class KeyUtil
    {
        // 1 = Shift, 2 = Ctrl, 3 = Alt, 4 = Command; 0 = not a modifier key at all.
        public static int ModifierGroup(KeyCode key)
        {
            // Left and right variants map to the same group number, which is what makes them
            // interchangeable everywhere else in this class.
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return 1;
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return 2;
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return 3;
                case KeyCode.LeftCommand:
                case KeyCode.RightCommand:
                    return 4;
                default:
                    return 0;
            }
        }

        // True in the macOS editor and in macOS player builds.
        public static bool IsMac
        {
            get
            {
                return Application.platform == RuntimePlatform.OSXEditor
                    || Application.platform == RuntimePlatform.OSXPlayer;
            }
        }

        // The platform-appropriate primary modifier for default bindings and UI labels:
        // LeftControl on Windows/Linux, LeftCommand on macOS.
        public static KeyCode PrimaryModifier
        {
            // Only the left variant is needed, since Pressed and Held expand it to both sides.
            get { return IsMac ? KeyCode.LeftCommand : KeyCode.LeftControl; }
        }

        // A modifier counts as pressed this frame for its exact key AND for its whole group (left/right
        // variants are equivalent).
        public static bool Pressed(KeyCode key)
        {
            // None never counts as pressed, even though it matches no modifier group.
            if (key == KeyCode.None)
            {
                return false;
            }

            switch (ModifierGroup(key))
            {
                case 1:
                    return Input.GetKeyDown(KeyCode.RightShift) || Input.GetKeyDown(KeyCode.LeftShift);
                case 2:
                    return Input.GetKeyDown(KeyCode.RightControl) || Input.GetKeyDown(KeyCode.LeftControl);
                case 3:
                    return Input.GetKeyDown(KeyCode.RightAlt) || Input.GetKeyDown(KeyCode.LeftAlt);
                case 4:
                    return Input.GetKeyDown(KeyCode.RightCommand) || Input.GetKeyDown(KeyCode.LeftCommand);
                default:
                    return Input.GetKeyDown(key);
            }
        }

        public static bool Held(KeyCode key)
        {
            // For None the group is 0, and the default branch then returns false.
            switch (ModifierGroup(key))
            {
                case 1:
                    return Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
                case 2:
                    return Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
                case 3:
                    return Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftAlt);
                case 4:
                    return Input.GetKey(KeyCode.RightCommand) || Input.GetKey(KeyCode.LeftCommand);
                default:
                    return key != KeyCode.None && Input.GetKey(key);
            }
        }

        // True when a modifier of any group other than the groups of `allowed` and `alsoAllowed` is
        // held. A non-modifier key allows no group.
        public static bool AnyModifierHeldExcept(KeyCode allowed)
        {
            return AnyModifierHeldExcept(allowed, KeyCode.None);
        }

        public static bool AnyModifierHeldExcept(KeyCode allowed, KeyCode alsoAllowed)
        {
            // Non-modifier keys (including None) give 0, which matches no group in 1..4 and so
            // allows nothing.
            int a = ModifierGroup(allowed);
            int b = ModifierGroup(alsoAllowed);
            for (int group = 1; group <= 4; group++)
            {
                if (group == a || group == b)
                {
                    continue;
                }

                KeyCode normalized;
                switch (group)
                {
                    case 1: normalized = KeyCode.LeftShift; break;
                    case 2: normalized = KeyCode.LeftControl; break;
                    case 3: normalized = KeyCode.LeftAlt; break;
                    default: normalized = KeyCode.LeftCommand; break;
                }

                if (Held(normalized))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
