/*
 * Keeps the score and lobby screens laid out for eight players by re-applying sizes every
 * LateUpdate, because other layout code can change them between frames. ScoreRecapLayoutGuard
 * divides its own height among its direct child labels and passes each one a row height through
 * ScoreRecapLabelState.Fit. A label state must be bound before Fit is called, since Bind sets the
 * label and layout that Fit writes to, and Restore puts back everything Bind saved. The score grid
 * is forced into four columns by two rows, and the lobby and cursor guards pass their stored
 * references to EightPlayerModePlugin each frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UI;
using UnityEngine.UI;


namespace LanleVo.EightPlayers
{
    sealed class ScoreRecapLayoutGuard : MonoBehaviour
    {
        /// <summary>
        /// Set by other code; nothing in this class reads it.
        /// </summary>
        internal bool longSequence;
        /// <summary>
        /// The largest label count seen, so rows do not grow taller when a label drops out. It
        /// resets only when no labels are left.
        /// </summary>
        int peakCount;

        void LateUpdate() { Refresh(); }

        internal void Refresh()
        {
            // Only direct, active children that have been bound count. Unbound labels have no
            // layout or label to fit.
            ScoreRecapLabelState[] labels = GetComponentsInChildren<ScoreRecapLabelState>()
                .Where(state => state.gameObject.activeInHierarchy
                    && state.transform.parent == transform
                    && state.bound)
                .ToArray();
            if (labels.Length == 0) { peakCount = 0; return; }

            peakCount = Mathf.Max(peakCount, labels.Length);
            // Example: a 500-unit-tall rect with 8 labels gives (500 - 6*7) / 8 = 57.25, with 6
            // units of spacing between rows, and the clamp leaves that unchanged.
            float height = (((RectTransform)transform).rect.height - 6f * (peakCount - 1)) / peakCount;
            height = Mathf.Clamp(height, 20f, 60f);
            var changed = false;
            foreach (ScoreRecapLabelState label in labels)
                changed |= label.Fit(height);
            // The layout is rebuilt only when some label's height or font size changed, which
            // avoids a forced rebuild every frame.
            if (changed) LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
        }
    }

    /// <summary>
    /// Saves a score label's layout and text sizing, then stretches it to fill a fixed row height.
    /// Restore reverses these changes.
    /// </summary>
    sealed class ScoreRecapLabelState : MonoBehaviour
    {
        internal bool bound;
        FloatingTextLabel label;
        LayoutElement layout;
        readonly List<LabelRectSnapshot> rects = new List<LabelRectSnapshot>();
        float minHeight;
        float preferredHeight;
        float flexibleHeight;
        float fontSize;
        float fontMin;
        float fontMax;
        bool autoSize;

        struct LabelRectSnapshot
        {
            internal RectTransform rect;
            internal Vector2 anchorMin;
            internal Vector2 anchorMax;
            internal Vector2 offsetMin;
            internal Vector2 offsetMax;
        }

        internal void Bind(FloatingTextLabel value)
        {
            // Restoring first means the saved values are the label's own values and not the
            // stretched values from an earlier Bind.
            if (bound) Restore(); label = value; layout = GetComponent<LayoutElement>();
            if (layout == null) layout = gameObject.AddComponent<LayoutElement>();
            minHeight = layout.minHeight; preferredHeight = layout.preferredHeight;
            flexibleHeight = layout.flexibleHeight;
            TMP_Text text = label.label; fontSize = text.fontSize; fontMin = text.fontSizeMin;
            fontMax = text.fontSizeMax; autoSize = text.enableAutoSizing;
            rects.Clear();
            // Inactive children are included, so rects that are hidden now are also stretched and
            // later restored.
            foreach (RectTransform rect in label.mainContainer.GetComponentsInChildren<RectTransform>(true))
            {
                if (rect == label.mainContainer) continue;
                rects.Add(new LabelRectSnapshot { rect = rect, anchorMin = rect.anchorMin,
                    anchorMax = rect.anchorMax, offsetMin = rect.offsetMin, offsetMax = rect.offsetMax });
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                // Every descendant fills the container, and the text rect is inset by 8 units on
                // the left and right.
                rect.offsetMin = rect == text.rectTransform ? new Vector2(8, 0) : Vector2.zero;
                rect.offsetMax = rect == text.rectTransform ? new Vector2(-8, 0) : Vector2.zero;
            }
            // Auto-sizing is turned on so Fit can limit the text by setting fontSizeMax alone.
            text.enableAutoSizing = true; text.fontSizeMin = 16f; bound = true;
        }

        internal bool Fit(float height)
        {
            // Example: for a height of 57.25, the value 49.25 is clamped to a maximum font size of
            // 34.
            float max = Mathf.Clamp(height - 8f, 16f, 34f);
            // A change is reported only when it is larger than 0.1, so small float drift does not
            // trigger a layout rebuild.
            var changed = Mathf.Abs(layout.preferredHeight - height) > .1f ||
                Mathf.Abs(label.label.fontSizeMax - max) > .1f;
            layout.minHeight = height; layout.preferredHeight = height;
            layout.flexibleHeight = 0; label.label.fontSizeMax = max; return changed;
        }

        internal void Restore()
        {
            if (!bound || label == null) return; layout.minHeight = minHeight;
            layout.preferredHeight = preferredHeight; layout.flexibleHeight = flexibleHeight;
            TMP_Text text = label.label; text.enableAutoSizing = autoSize;
            text.fontSizeMin = fontMin; text.fontSizeMax = fontMax; text.fontSize = fontSize;
            foreach (LabelRectSnapshot snapshot in rects)
            {
                // Rects destroyed since Bind compare equal to null in Unity and are skipped.
                if (snapshot.rect == null) continue;
                snapshot.rect.anchorMin = snapshot.anchorMin; snapshot.rect.anchorMax = snapshot.anchorMax;
                snapshot.rect.offsetMin = snapshot.offsetMin; snapshot.rect.offsetMax = snapshot.offsetMax;
            }
            rects.Clear();
            bound = false;
        }
    }

    sealed class ScoreGridGuard : MonoBehaviour
    {
        internal GridLayoutGroup grid;

        void LateUpdate()
        {
            if (grid == null) return;
            Rect rect = ((RectTransform)grid.transform).rect;
            // The cell size is computed for four columns and two rows. Example: a width of 1000,
            // horizontal padding of 20 and an x spacing of 10 give (1000 - 20 - 30) / 4 = 237.5.
            // Both sizes are at least 1, so a collapsed rect never yields a zero or negative cell.
            Vector2 measured = new Vector2(Mathf.Max(1f,
                    rect.width - grid.padding.horizontal - grid.spacing.x * 3f) / 4f,
                Mathf.Max(1f, rect.height - grid.padding.vertical - grid.spacing.y) / 2f);
            // The size is written and the layout rebuilt only when the measured size has moved,
            // which avoids a rebuild every frame.
            if ((measured - grid.cellSize).sqrMagnitude > .01f)
            {
                grid.cellSize = measured;
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)grid.transform);
            }
        }
    }

    sealed class LobbyGridGuard : MonoBehaviour
    {
        internal HorizontalLayoutGroup horizontal;
        internal RectTransform parent;
        internal RectTransform gridRoot;
        internal GridLayoutGroup grid;
        internal RectTransform[] contents;
        internal Vector2 nativeSeatSize;

        void LateUpdate()
        {
            // Each frame, the horizontal group is switched off and the grid switched on, so only
            // the grid arranges the seats even if other code toggles them.
            if (horizontal != null && horizontal.enabled) horizontal.enabled = false;
            if (grid != null && !grid.enabled) grid.enabled = true;
            EightPlayerModePlugin.MaintainLobbyGrid(parent, gridRoot, grid,
                contents, nativeSeatSize);
        }
    }

    sealed class CursorColumnsGuard : MonoBehaviour
    {
        internal RectTransform mainContainer;
        internal RectTransform[] cursorSpawns;

        void LateUpdate()
        {
            EightPlayerModePlugin.ConfigureCursorColumns(
                mainContainer, cursorSpawns);
        }
    }

}
