// Stand-in for TextMesh Pro (TMPro): text components and the input field.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

public abstract class TMP_Asset : ScriptableObject { }
public class TMP_FontAsset : TMP_Asset { }

public abstract class TMP_Text : MaskableGraphic
{
    protected string m_text = "";
    public virtual string text { get => m_text; set => m_text = value ?? ""; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public bool richText { get; set; } = true;
    public int maxVisibleCharacters { get; set; } = 99999;
    public void SetText(string sourceText) => text = sourceText;
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
}
public class TextMeshProUGUI : TMP_Text { }
public class TextMeshPro : TMP_Text { }

// Setting text raises onValueChanged when the value changes, as in TMP.
public class TMP_InputField : Selectable
{
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }
    string m_Text = "";
    public string text { get => m_Text; set => SetText(value, true); }
    public OnChangeEvent onValueChanged { get; set; } = new();
    public SubmitEvent onSubmit { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public TMP_Text textComponent { get; set; }
    public int characterLimit { get; set; }
    public int caretPosition { get; set; }
    public int stringPosition { get; set; }
    public bool isFocused { get; private set; }
    void SetText(string value, bool notify)
    {
        value ??= "";
        if (characterLimit > 0 && value.Length > characterLimit) value = value[..characterLimit];
        if (value == m_Text) return;
        m_Text = value;
        if (textComponent != null) textComponent.text = value;
        if (notify) onValueChanged.Invoke(value);
    }
    public void SetTextWithoutNotify(string input) => SetText(input, false);
    public void ActivateInputField() => isFocused = true;
    public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); }
    public void MoveTextEnd(bool shift) => caretPosition = stringPosition = m_Text.Length;
    public override void Select() => ActivateInputField();
}
