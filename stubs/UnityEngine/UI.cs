// Stand-in for the Unity engine's UI (Canvas, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and
// for TextMeshPro (TMPro). Plain: nothing is drawn and no pointer is raycast. What works: the setters of the
// controls fire their events as the engine's do, a root canvas takes the screen's rect, and LayoutRebuilder sizes
// a vertical layout group, with a content size fitter, from its children's LayoutElement heights.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        /// <summary>
        /// Does nothing here, whereas Unity brings every canvas's layout and geometry up to date;
        /// in this stub sizes change only through LayoutRebuilder.
        /// </summary>
        public static void ForceUpdateCanvases() { }

        /// <summary>A root canvas covers the screen, so its world space is screen space.</summary>
        void Awake()
        {
            if (transform is RectTransform rt && rt.parent == null)
            {
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.sizeDelta = new Vector2(Screen.width, Screen.height);
                rt.anchoredPosition = rt.sizeDelta / 2f;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class PointerEventData { }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic;

        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_isOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float m_value;
        public RectTransform fillRect, handleRect;
        /// <summary>
        /// These are plain fields, so a new range does not re-clamp the value. Unity's setters do
        /// re-clamp, and Unity also moves fillRect and handleRect from the value, which this stub
        /// never does.
        /// </summary>
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();

        /// <summary>Kept within its range (and whole when asked); a change fires onValueChanged.</summary>
        public float value
        {
            get => m_value;
            set
            {
                float v = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (v == m_value) return;
                m_value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => m_value = Mathf.Clamp(wholeNumbers ? Mathf.Round(input) : input, minValue, maxValue);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class ScrollEvent : UnityEvent<float> { }

        public RectTransform handleRect;
        public Direction direction;
        public ScrollEvent onValueChanged = new ScrollEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f, scrollSensitivity = 1f, verticalScrollbarSpacing;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;

        /// <summary>1 is the top and 0 the bottom of the content.</summary>
        public float verticalNormalizedPosition
        {
            set => content.anchoredPosition.y = (1f - value) * Mathf.Max(0f, content.rect.height - viewport.rect.height);
        }

        /// <summary>The content never moves by itself here, so there is nothing to stop.</summary>
        public void StopMovement() { }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : UIBehaviour { }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    /// <summary>Its children are not placed here; only the vertical group lays out.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        /// <summary>Stacks the active children from the top; returns the group's preferred height.</summary>
        internal float Arrange(RectTransform rt)
        {
            float y = padding.top, width = rt.rect.width - padding.left - padding.right;
            int n = 0;
            foreach (Transform t in rt.m_children)
            {
                if (!(t is RectTransform child) || !child.gameObject.activeSelf) continue;
                LayoutElement le = child.GetComponent<LayoutElement>();
                // Heights come only from a LayoutElement, as the larger of min and preferred, and
                // childAlignment, childForceExpand and flexible sizes are ignored. Unity also asks
                // other layout components, such as text, and shares extra space by flexible
                // weight. For example, top padding 4, children 10 and 20 and spacing 2 give y = 4,
                // 16, 38, and the method returns 36 plus the bottom padding.
                float h = le != null ? Mathf.Max(0f, Mathf.Max(le.minHeight, le.preferredHeight)) : 0f;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = new Vector2(childControlWidth ? width : child.sizeDelta.x, childControlHeight ? h : child.sizeDelta.y);
                child.anchoredPosition = new Vector2(padding.left + child.sizeDelta.x * child.pivot.x, -y - child.sizeDelta.y * (1f - child.pivot.y));
                y += child.sizeDelta.y + spacing;
                n++;
            }
            return (n > 0 ? y - spacing : y) + padding.bottom;
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (Transform child in layoutRoot.m_children.ToArray())
                if (child is RectTransform rt && child.gameObject.activeSelf) ForceRebuildLayoutImmediate(rt);
            VerticalLayoutGroup group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            // Only a vertical layout group is arranged, and only a PreferredSize vertical fit
            // resizes the root; a MinSize fit leaves the size as it is, unlike Unity's rebuild.
            if (group == null || !group.enabled) return;
            float height = group.Arrange(layoutRoot);
            ContentSizeFitter fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right }

    public enum FontStyles { Normal, Bold, Italic }

    public sealed class TMP_FontAsset : Object { }

    public abstract class TMP_Text : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
