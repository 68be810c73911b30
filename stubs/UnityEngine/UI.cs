// Stand-in for the Unity engine (UnityEngine.UI): graphics and widgets holding their state.
using UnityEngine.Events;

namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : MonoBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public virtual Material material { get; set; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
}
public abstract class MaskableGraphic : Graphic { }
public class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
    public float fillAmount { get; set; } = 1;
}
public class Text : MaskableGraphic
{
    public virtual string text { get; set; } = "";
    public int fontSize { get; set; } = 14;
}
public class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
    public virtual void Select() { }
}
public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new();
}
