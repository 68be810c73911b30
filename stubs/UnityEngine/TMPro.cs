// Stand-in for TextMesh Pro (TMPro): text components and the input field.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

public abstract class TMP_Asset : ScriptableObject { }
public class TMP_FontAsset : TMP_Asset { }

public abstract class TMP_Text : MaskableGraphic
{
    protected string m_text = "";
    /// <summary>
    /// This only stores the string, whereas TMP also marks the text for a layout and mesh rebuild.
    /// </summary>
    public virtual string text { get => m_text; set => m_text = value ?? ""; }
    public TMP_FontAsset font { get; set; }
    public float fontSize { get; set; } = 36;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
}
public class TextMeshProUGUI : TMP_Text { }

// Setting text raises onValueChanged when the value changes, as in TMP.
public class TMP_InputField : Selectable
{
    public class OnChangeEvent : UnityEvent<string> { }
    string m_Text = "";
    public string text { get => m_Text; set => SetText(value, true); }
    public OnChangeEvent onValueChanged { get; set; } = new();
    public TMP_Text textComponent { get; set; }
    public int characterLimit { get; set; }
    void SetText(string value, bool notify)
    {
        value ??= "";
        if (characterLimit > 0 && value.Length > characterLimit) value = value[..characterLimit];
        if (value == m_Text) return;
        m_Text = value;
        if (textComponent != null) textComponent.text = value;
        if (notify) onValueChanged.Invoke(value);
    }
}
