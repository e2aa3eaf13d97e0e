/*
 * Reworks the ability selection grid into pages of eighteen entries, laid out three across and six
 * down, with a footer of arrow buttons and a page label. Install attaches one AbilityPager to a
 * grid and sizes it; Harmony postfixes on the grid's Init, Update and DeInit then call Open,
 * Refresh and Close. Refresh places only the current page's entries and rescales them and the
 * selection circle, while AbilityPages holds the arithmetic that maps a selected index to a page
 * and back.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoplArsenal
{
    /// <summary>Expands normal selection icon placement to eighteen cells per page.</summary>
    public sealed class AbilityPager : MonoBehaviour
    {
        /// <summary>
        /// Private AbilityGrid fields read and written through reflection.
        /// </summary>
        private static readonly FieldInfo entrySize = AccessTools.Field(typeof(AbilityGrid), "entrySize");
        private static readonly FieldInfo rows = AccessTools.Field(typeof(AbilityGrid), "rows");

        private AbilityGrid owner;
        private AbilityGridEntry[] entries;
        private AbilityPages pages;
        private RectTransform panel;
        private RectTransform footer;
        private TextMeshProUGUI pageLabel;
        private Button previous;
        private Button next;
        private bool keyboardMouse;
        private Vector2 panelSize;
        /// <summary>
        /// Selection circle scale per unit of entry width, so the circle keeps its size relative to
        /// resized entries.
        /// </summary>
        private Vector3 circleScalePerUnit;
        /// <summary>
        /// Page last laid out; -1 before any layout.
        /// </summary>
        private int shownPage = -1;

        /// <summary>Current page, counted from zero.</summary>
        public int PageIndex
        {
            get { return pages.PageOf(owner.SelectedIcon); }
        }

        /// <summary>Total number of pages.</summary>
        public int PageCount
        {
            get { return pages.PageCount; }
        }

        internal static void Install(AbilityGrid grid, AbilityGridEntry[] icons)
        {
            // Empty icon arrays and grids that already have a pager are left alone, so a second
            // Install on the same grid does nothing.
            if (icons == null || icons.Length == 0
                || grid.GetComponent<AbilityPager>() != null) return;
            AbilityPager pager = grid.gameObject.AddComponent<AbilityPager>();
            pager.owner = grid;
            pager.entries = icons;
            pager.pages = new AbilityPages(icons.Length);
            pager.panel = grid.GetComponent<RectTransform>();
            float entryWidth = (float)entrySize.GetValue(grid);
            if (grid.selectionCircle != null && entryWidth > 0)
                pager.circleScalePerUnit = grid.selectionCircle.localScale / entryWidth;
            grid.columns = AbilityPages.Columns;
            // Rows cover every entry, rounding up: 40 icons at 3 columns give 14 rows.
            rows.SetValue(grid, (icons.Length + grid.columns - 1) / grid.columns);
            grid.nonSelectedScale = 1;
            grid.selectedScale = 1.18f;
            pager.CreateFooter();
            pager.Refresh(true);
            // The footer stays hidden until Open runs from the grid's Init.
            pager.footer.gameObject.SetActive(false);
        }

        private void CreateFooter()
        {
            GameObject child = new GameObject("Shift ability pages", typeof(RectTransform));
            footer = child.GetComponent<RectTransform>();
            footer.SetParent(panel, false);
            // Anchored to the bottom centre of the panel; Refresh sets its offset and size.
            footer.anchorMin = footer.anchorMax = new Vector2(0.5f, 0f);

            previous = CreateButton("Previous page", "<", -1);
            next = CreateButton("Next page", ">", 1);
            pageLabel = CreateText(footer, "Page count", 54);
            pageLabel.enableAutoSizing = true;
            pageLabel.fontSizeMin = 42;
            pageLabel.fontSizeMax = 54;
        }

        private Button CreateButton(string name, string arrow, int direction)
        {
            GameObject child = new GameObject(name,
                typeof(RectTransform), typeof(Image), typeof(Button));
            child.transform.SetParent(footer, false);
            // Buttons borrow the entry prefab's border sprite, read via reflection, falling back
            // to Plugin.FrameSprite.
            Image source = (Image)AccessTools.Field(typeof(AbilityGridEntry), "borderRenderer").GetValue(owner.entryPrefab);
            Image image = child.GetComponent<Image>();
            image.sprite = source == null ? Plugin.FrameSprite : source.sprite;
            image.color = owner.borderImage.color;
            Button button = child.GetComponent<Button>();
            button.targetGraphic = image;
            // Navigation is turned off so menu navigation does not move onto the arrows.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(0.7f, 1, 1);
            colors.pressedColor = new Color(0.45f, 0.85f, 1);
            colors.disabledColor = new Color(1, 1, 1, 0.3f);
            button.colors = colors;
            button.onClick.AddListener(() =>
            {
                // Clicks only turn pages while the grid is enabled and was opened for keyboard and
                // mouse.
                if (owner.enabled && keyboardMouse) TurnPage(direction);
            });
            TextMeshProUGUI label = CreateText(child.transform, name + " arrow", 64);
            label.text = arrow;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return button;
        }

        private TextMeshProUGUI CreateText(Transform parent, string name, float size)
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            child.transform.SetParent(parent, false);
            TextMeshProUGUI label = child.GetComponent<TextMeshProUGUI>();
            label.font = owner.text.font;
            label.fontSharedMaterial = owner.text.fontSharedMaterial;
            label.fontSize = size;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.color = owner.text.color;
            // Labels ignore raycasts, so the arrow text does not take clicks meant for its button.
            label.raycastTarget = false;
            return label;
        }

        internal void Open(bool useKeyboardMouse)
        {
            keyboardMouse = useKeyboardMouse;
            // Selection is clamped before the footer shows, so an index past the entries lands on
            // the last one.
            owner.SelectedIcon = pages.ClampSelection(owner.SelectedIcon);
            // A single page needs no footer.
            footer.gameObject.SetActive(pages.PageCount > 1);
            // As last sibling, the footer draws over the grid's entries.
            footer.SetAsLastSibling();
            Refresh(true);
        }

        internal void Close()
        {
            footer.gameObject.SetActive(false);
        }

        internal void TurnPage(int direction)
        {
            int selected = pages.ChangePage(owner.SelectedIcon, direction);
            // At the first or last page, ChangePage returns the same index and nothing else
            // happens, including the sound.
            if (selected == owner.SelectedIcon) return;
            owner.SelectedIcon = selected;
            Refresh(false);
            // The description text is looked up from the sprite at selected + 1 in the grid's
            // sprite list, lowercased as the localization key.
            owner.text.text = LocalizedText.localizationTable.GetText(
                owner.abilityIcons.sprites[selected + 1].name.ToLowerInvariant(),
                Settings.Get().Language);
            AudioManager.Get().Play("navigateMenu");
        }

        internal void Refresh(bool force)
        {
            owner.SelectedIcon = pages.ClampSelection(owner.SelectedIcon);
            int page = PageIndex;
            Vector2 size = panel.rect.size;
            // A panel with no size yet is skipped, leaving layout to a later call.
            if (size.x <= 0 || size.y <= 0) return;
            // Full layout runs only when forced, when the page changes or when the panel is
            // resized; otherwise only the label, the buttons and the selected entry update.
            if (force || shownPage != page || size != panelSize)
            {
                shownPage = page;
                panelSize = size;

                IconLayout layout = IconLayout.Page(
                    size.x, size.y, owner.selectedScale);
                entrySize.SetValue(owner, layout.EntrySize);
                for (int entry = 0; entry < entries.Length; entry++)
                {
                    bool visible = pages.Contains(page, entry);
                    entries[entry].gameObject.SetActive(visible);
                    if (!visible) continue;
                    RectTransform rect = entries[entry].rectTrans;
                    // Position within the page: entry 22 is page 1, cell 4, which is column 1, row
                    // 1, placed half a cell into that slot from Left and Top.
                    int cell = entry % AbilityPages.Capacity;
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = new Vector2(
                        layout.Left + (cell % AbilityPages.Columns + 0.5f) * layout.Cell,
                        layout.Top - (cell / AbilityPages.Columns + 0.5f) * layout.RowSpacing);
                    // Scale makes each entry EntrySize wide and high regardless of its own rect
                    // size.
                    rect.localScale = new Vector3(
                        layout.EntrySize / rect.rect.width,
                        layout.EntrySize / rect.rect.height, 1);
                }
                if (owner.selectionCircle != null)
                {
                    // Falls back to deriving the ratio from the circle's current scale when
                    // Install could not capture it.
                    if (circleScalePerUnit == Vector3.zero)
                        circleScalePerUnit = owner.selectionCircle.localScale / layout.EntrySize;
                    owner.selectionCircle.localScale = circleScalePerUnit * layout.EntrySize;
                }
                // The footer is 12% of the panel height, centred 8% up from the bottom; arrows sit
                // 31% of the width either side of centre, sized to the smaller of 22% of the width
                // and 10% of the height.
                footer.anchoredPosition = new Vector2(0, size.y * 0.08f);
                footer.sizeDelta = new Vector2(size.x, size.y * 0.12f);
                float arrowSize = Mathf.Min(size.x * 0.22f, size.y * 0.1f);
                RectTransform previousRect = previous.GetComponent<RectTransform>();
                RectTransform nextRect = next.GetComponent<RectTransform>();
                previousRect.anchoredPosition = new Vector2(-size.x * 0.31f, 0);
                nextRect.anchoredPosition = new Vector2(size.x * 0.31f, 0);
                previousRect.sizeDelta = nextRect.sizeDelta = Vector2.one * arrowSize;
                pageLabel.rectTransform.sizeDelta = new Vector2(size.x * 0.4f, arrowSize);
            }

            // Page numbers are shown counting from one, e.g. 2 / 3.
            pageLabel.text = (page + 1) + " / " + pages.PageCount;
            previous.interactable = page > 0;
            next.interactable = page < pages.PageCount - 1;

            // Applied on every call after layout, so the selected entry is enlarged by
            // selectedScale and the circle follows it.
            AbilityGridEntry selected = entries[owner.SelectedIcon];
            float entryWidth = (float)entrySize.GetValue(owner);
            selected.rectTrans.localScale = owner.selectedScale * new Vector3(
                entryWidth / selected.rectTrans.rect.width,
                entryWidth / selected.rectTrans.rect.height, 1);
            if (owner.selectionCircle != null)
                owner.selectionCircle.anchoredPosition = selected.rectTrans.anchoredPosition;
        }

        [HarmonyPatch(typeof(AbilityGrid), "Init")]
        private static class Begin
        {
            /// <summary>
            /// Runs after the grid's Init and passes on whether keyboard and mouse are in use.
            /// </summary>
            private static void Postfix(AbilityGrid __instance, bool usesKeyboardAndMouse)
            {
                AbilityPager pager = __instance.GetComponent<AbilityPager>();
                if (pager != null) pager.Open(usesKeyboardAndMouse);
            }
        }

        [HarmonyPatch(typeof(AbilityGrid), "Update")]
        private static class Navigate
        {
            /// <summary>
            /// Runs after every grid Update so the layout tracks selection moves and panel size.
            /// </summary>
            private static void Postfix(AbilityGrid __instance)
            {
                AbilityPager pager = __instance.GetComponent<AbilityPager>();
                if (pager != null) pager.Refresh(false);
            }
        }

        [HarmonyPatch(typeof(AbilityGrid), "DeInit")]
        private static class End
        {
            /// <summary>
            /// Hides the footer when the grid closes.
            /// </summary>
            private static void Postfix(AbilityGrid __instance)
            {
                AbilityPager pager = __instance.GetComponent<AbilityPager>();
                if (pager != null) pager.Close();
            }
        }
    }

    /// <summary>Page arithmetic for the expanded ability selection menu.</summary>
    public sealed class AbilityPages
    {
        /// <summary>Number of ability columns per page.</summary>
        public const int Columns = 3;

        /// <summary>Number of ability rows per page.</summary>
        public const int Rows = 6;

        /// <summary>Abilities this UI can show per page.</summary>
        public const int Capacity = 18;

        /// <summary>Total available abilities.</summary>
        public readonly int Count;

        /// <summary>Number of native 3x6 pages required.</summary>
        public int PageCount { get { return (Count + Capacity - 1) / Capacity; } }

        /// <summary>
        /// Count must be at least one, which keeps ClampSelection's upper bound non-negative.
        /// </summary>
        public AbilityPages(int count)
        {
            if (count < 1) throw new ArgumentOutOfRangeException("count");
            Count = count;
        }

        public int ClampSelection(int selection)
        {
            // Out-of-range selections snap to the nearest valid index, from 0 to Count - 1.
            return Math.Max(0, Math.Min(Count - 1, selection));
        }

        public int PageOf(int selection)
        {
            return ClampSelection(selection) / Capacity;
        }

        public bool Contains(int page, int selection)
        {
            // Unlike PageOf, which clamps, this treats out-of-range indices as being on no page.
            return selection >= 0 && selection < Count && selection / Capacity == page;
        }

        public int ChangePage(int selection, int direction)
        {
            selection = ClampSelection(selection);
            int page = Math.Max(0, Math.Min(PageCount - 1, PageOf(selection) + direction));
            // Keeps the same cell on the new page, capped at that page's last entry: with 40
            // abilities, selection 5 and direction 2 give page 2 with 4 entries, so the cell is
            // min(5, 3) = 3 and the index 39.
            return page * Capacity +
                Math.Min(selection % Capacity, Math.Min(Capacity, Count - page * Capacity) - 1);
        }
    }
}
