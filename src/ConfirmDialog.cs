using System;
using UnityEngine;

namespace Quariza.Fixedheim
{
    // Yes/No confirmation shown through the game's own UnifiedPopup, so it looks native. When the
    // popup cannot be shown, the action runs without asking.
    internal static class ConfirmDialog
    {
        private static bool _open;

        // the color for mod-owned confirm questions
        internal const string ConfirmColor = "#D5BA8E";

        /// <summary>
        /// Text that already carries a color tag is left alone so the caller's color wins; null or
        /// empty comes back as is.
        /// </summary>
        internal static string Tint(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (text.IndexOf("<color", StringComparison.OrdinalIgnoreCase) >= 0) return text;
            return "<color=" + ConfirmColor + ">" + text + "</color>";
        }

        public static bool IsOpen
        {
            get
            {
                // the callbacks only run on Yes/No, so a popup closed for another reason
                // would otherwise leave this set
                if (_open && !UnifiedPopup.IsVisible()) _open = false;
                return _open;
            }
        }

        public static void Show(string message, Action onYes)
        {
            bool ran = false;
            try
            {
                // Only one confirmation at a time; a second request while one is open is dropped
                // without running its action. IsOpen clears a flag left by a popup closed another way.
                if (IsOpen) return;

                UnifiedPopup.Push(new YesNoPopup("Please confirm", Tint(message), delegate ()
                {
                    _open = false;
                    UnifiedPopup.Pop();
                    if (onYes != null) onYes();
                }, delegate ()
                {
                    _open = false;
                    UnifiedPopup.Pop();
                }, false, false));
                // Checked right after pushing because Push gives no result; a popup that did not
                // appear counts as not shown.
                _open = UnifiedPopup.IsVisible();

                if (!_open)
                {
                    Plugin.Log.LogWarning(
                        "The game's popup is not available; running the confirmed action without asking.");
                    // With no popup, the action runs at once, so callers must accept it running
                    // unconfirmed.
                    ran = true;
                    if (onYes != null) onYes();
                }
            }
            catch (Exception e)
            {
                _open = false;
                Plugin.Log.LogError("Could not show the confirmation popup, running the action without asking: " + e);
                // An action that already ran and threw is not run again.
                if (!ran && onYes != null) onYes();
            }
        }
    }
}
