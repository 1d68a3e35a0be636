// Stand-in for the game's popups: a stack of yes/no and text entry popups that the host answers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public delegate void PopupButtonCallback();
public delegate bool ValidateTextEntry(string text);
public delegate void TextEntryCallback(string text);

public abstract class PopupBase
{
    public string m_header;
    public string m_text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback m_yes, m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showBackground = false)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public class TextEntryPopup : PopupBase
{
    public PopupButtonCallback cancelCallback;
    public ValidateTextEntry validationCallback;
    public TextEntryCallback textEntryCallback;
    public string m_defaultText;
    public GUIFramework.GuiInputField m_field;

    public TextEntryPopup(string header, string text, string defaultText, PopupButtonCallback cancelCallback, ValidateTextEntry validationCallback, TextEntryCallback textEntryCallback, bool localizeText)
    {
        m_header = header;
        m_text = text;
        m_defaultText = defaultText;
        this.cancelCallback = cancelCallback;
        this.validationCallback = validationCallback;
        this.textEntryCallback = textEntryCallback;
    }

    /// <summary>
    /// NoInlining stops the JIT from inlining this setter into Push, so a Harmony patch on it still
    /// runs on every call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInputFieldReference(GUIFramework.GuiInputField field) => m_field = field;

    /// <summary>Return: hands the text on when it is valid.</summary>
    public void Submit()
    {
        if (validationCallback == null || validationCallback(m_field.text)) textEntryCallback(m_field.text);
    }
}

/// <summary>Shows one popup at a time, the last pushed on top; Return and Escape answer it.</summary>
public class UnifiedPopup : MonoBehaviour
{
    private static readonly List<PopupBase> s_stack = new List<PopupBase>();
    private static int s_answeredFrame = -1;

    /// <summary>True in the frame a key answered the top popup, so the key does nothing else.</summary>
    public static bool AnsweredThisFrame() => s_answeredFrame == Time.frameCount;

    public static bool IsVisible() => s_stack.Count > 0;
    public static PopupBase Top() => s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null;
    public static void SetFocus() { }

    public static void Push(PopupBase popup)
    {
        s_stack.Add(popup);
        GameWorld.Print(System.Text.RegularExpressions.Regex.Replace("[popup] " + Localization.instance.Localize(popup.m_header) + ": " + Localization.instance.Localize(popup.m_text), "<[^>]*>", ""));
        if (popup is TextEntryPopup entry)
        {
            var field = new GUIFramework.GuiInputField { characterLimit = 20, text = entry.m_defaultText ?? "" };
            entry.SetInputFieldReference(field);
        }
    }

    public static void Pop()
    {
        if (s_stack.Count > 0) s_stack.RemoveAt(s_stack.Count - 1);
    }

    private void Update()
    {
        PopupBase top = Top();
        if (top == null) return;
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.Escape)) s_answeredFrame = Time.frameCount;
        if (ZInput.GetKeyDown(KeyCode.Return) && top is TextEntryPopup entry) entry.Submit();
        else if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (top is TextEntryPopup e) e.cancelCallback(); else if (top is YesNoPopup yn) yn.m_no();
        }
    }
}

namespace GUIFramework
{
    /// <summary>A text field; a character limit of 0 means none.</summary>
    public class GuiInputField
    {
        public int characterLimit;
        public string text = "";

        public void Type(string value) => text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
    }
}
