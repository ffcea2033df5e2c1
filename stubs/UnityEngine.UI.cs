// Stand-in for the engine's UI packages (UnityEngine.UI, UnityEngine.EventSystems, TMPro):
// data-holding graphics, texts and layout components; only a GridLayoutGroup places its
// children, in its cells, when a layout is rebuilt. Nothing is drawn.
using System.Linq;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Axis { Horizontal, Vertical }
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Axis startAxis { get; set; }
        public Corner startCorner { get; set; }

        /// <summary>Puts the laid-out children in cells, row by row from the upper left.</summary>
        internal void PlaceChildren()
        {
            RectTransform area = transform as RectTransform;
            RectTransform[] children = Enumerable.Range(0, transform.childCount)
                .Select(index => transform.GetChild(index) as RectTransform)
                .Where(child => child != null && child.gameObject.activeSelf &&
                    (child.GetComponent<LayoutElement>() == null || !child.GetComponent<LayoutElement>().ignoreLayout))
                .ToArray();
            // Only FixedColumnCount fixes the column count here. FixedRowCount is handled like
            // Flexible, and startCorner, startAxis and childAlignment are never read, whereas
            // Unity's GridLayoutGroup honours all of them.
            int columns = constraint == Constraint.FixedColumnCount ? constraintCount
                : Mathf.Max(1, (int)((area.rect.width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x)));
            for (int index = 0; index < children.Length; index++)
            {
                RectTransform child = children[index];
                int column = index % columns;
                int row = index / columns;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = cellSize;
                child.anchoredPosition = new Vector2(
                    padding.left + column * (cellSize.x + spacing.x) + cellSize.x * child.pivot.x,
                    -(padding.top + row * (cellSize.y + spacing.y) + cellSize.y * (1f - child.pivot.y)));
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Only grid groups are laid out. Unity's rebuild also runs the horizontal and vertical
            // groups and the other layout controllers under the root, which this stub leaves where
            // they are.
            foreach (GridLayoutGroup grid in layoutRoot.GetComponentsInChildren<GridLayoutGroup>(false))
            {
                if (grid.enabled) grid.PlaceChildren();
            }
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void Awake() { current = this; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
    }
}
