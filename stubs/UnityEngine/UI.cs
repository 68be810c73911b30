// Stand-in for the Unity engine (UnityEngine.UI): graphics and widgets holding their state.
namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : MonoBehaviour
{
    public virtual Color color { get; set; } = Color.white;
    public RectTransform rectTransform => transform as RectTransform;
    public Canvas canvas => GetComponentInParent<Canvas>(true);
}
public abstract class MaskableGraphic : Graphic { }
public class Selectable : MonoBehaviour { }
