/*
 * Builds and drives an on-screen menu in the two character-select scenes for choosing which
 * abilities the Random pool may draw from. LateUpdate runs Build lazily, once the game is in menus
 * and a live AbilityGrid exists, copying that grid's sprites and images so the menu matches the
 * native look; until Build succeeds, nothing else happens. Each later frame shows or hides the
 * canvas by scene, syncs the window with Settings.Opened and, while open, repaints a paged grid of
 * 18 cards from RandomLobbySettings.Catalog, skipping its first two entries. Card clicks toggle
 * catalog entries through RandomLobbySettings, and the next repaint shows the result.
 */
using System;
using System.Linq;
using HarmonyLib;
using BoplFixedMath;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BoplArsenal
{
	public sealed class RandomPoolMenu : MonoBehaviour
	{
		/// <summary>
		/// Cards per page, laid out as 6 columns by 3 rows; each array below holds one slot per
		/// card, and the slots are reused for every page.
		/// </summary>
		private const int PageSize = 18;
		internal RandomLobbySettings Settings;
		private Canvas canvas;
		private GameObject window;
		private Button opener;
		private Button[] choices = new Button[PageSize];
		private Image[] icons = new Image[PageSize];
		private Image[] rings = new Image[PageSize];
		private TextMeshProUGUI[] names = new TextMeshProUGUI[PageSize];
		private TextMeshProUGUI[] states = new TextMeshProUGUI[PageSize];
		private Button previous;
		private Button next;
		private Button close;
		private TextMeshProUGUI heading;
		private TextMeshProUGUI hint;
		private TextMeshProUGUI count;
		private TextMeshProUGUI footer;
		private TextMeshProUGUI openLabel;
		private Image fillSource;
		private Image borderSource;
		private Sprite circle;
		private TMP_FontAsset font;
		private Sprite slicedPanel;
		private float slicePixels;
		private readonly Color ink = new Color(0.14f, 0.36f, 0.46f);
		private readonly Color blue = new Color(0.125f, 0.59f, 0.89f);
		/// <summary>
		/// Zero-based page index, clamped each open frame to the catalog's page count.
		/// </summary>
		private int page;
		/// <summary>
		/// Language the current font was fetched for; LateUpdate compares it with the settings to
		/// notice a change.
		/// </summary>
		private Language language;

		/// <summary>
		/// SetParent with false keeps local layout, so size and position are given in the parent's
		/// space.
		/// </summary>
		private RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size)
		{
			RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
			rect.SetParent(parent, false);
			rect.sizeDelta = size;
			rect.anchoredPosition = position;
			return rect;
		}

		/// <summary>
		/// Decorative copies have raycasting turned off so they never catch clicks meant for the
		/// button underneath.
		/// </summary>
		private Image CopyImage(Transform parent, string name, Image source, Vector2 position, Vector2 size)
		{
			Image image = Rect(parent, name, position, size).gameObject.AddComponent<Image>();
			image.sprite = source.sprite;
			image.material = source.material;
			image.type = source.type;
			image.color = source.color;
			image.raycastTarget = false;
			return image;
		}

		/// <summary>
		/// Stacks a sliced ink border and a blue fill 12 units smaller, leaving a 6-unit rim. The
		/// multiplier fixes the corner radius: scale is min(64, height/2), so a 74-high card gets
		/// 37-unit border corners and 31-unit fill corners, which keeps them concentric. Only the
		/// border takes raycasts.
		/// </summary>
		private Image Card(Transform parent, string name, Vector2 position, Vector2 size)
		{
			float scale = Mathf.Min(64f, size.y * 0.5f);
			Image border = CopyImage(parent, name, fillSource, position, size);
			border.color = ink;
			border.sprite = slicedPanel;
			border.type = Image.Type.Sliced;
			border.pixelsPerUnitMultiplier = slicePixels / scale;
			Image fill = CopyImage(border.transform, "Native blue fill", fillSource, Vector2.zero, size - new Vector2(12f, 12f));
			fill.color = blue;
			fill.sprite = slicedPanel;
			fill.type = Image.Type.Sliced;
			fill.pixelsPerUnitMultiplier = slicePixels / Mathf.Max(1f, scale - 6f);
			border.raycastTarget = true;
			return border;
		}

		/// <summary>
		/// Auto-sizing lets text shrink to 75% of the requested size before it overflows, for
		/// example from 30 down to 22.5.
		/// </summary>
		private TextMeshProUGUI Text(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
		{
			TextMeshProUGUI label = Rect(parent, name, position, size).gameObject.AddComponent<TextMeshProUGUI>();
			label.font = font;
			label.text = text;
			label.fontSize = fontSize;
			label.color = ink;
			label.alignment = TextAlignmentOptions.Center;
			label.raycastTarget = false;
			label.enableWordWrapping = true;
			label.enableAutoSizing = true;
			label.fontSizeMin = fontSize * 0.75f;
			label.fontSizeMax = fontSize;
			return label;
		}

		/// <summary>
		/// Navigation is off so keyboard or gamepad focus never lands on these buttons. The label
		/// is inset 12 by 8 from the background.
		/// </summary>
		private Button Button(Transform parent, string name, string text, Vector2 position, Vector2 size)
		{
			Image background;
			// The page arrows are 90 by 72 and not square, so they are matched by name to still
			// get the round background.
			if (size.x == size.y || name == "Previous" || name == "Next")
			{
				background = Rect(parent, name, position, size).gameObject.AddComponent<Image>();
				background.sprite = circle;
				background.color = ink;
			}
			else
			{
				background = Card(parent, name, position, size);
			}
			Button button = background.gameObject.AddComponent<Button>();
			button.targetGraphic = background;
			button.navigation = new Navigation { mode = Navigation.Mode.None };
			ColorBlock colors = button.colors;
			colors.highlightedColor = new Color(0.5f, 1f, 1f);
			colors.pressedColor = Color.white;
			button.colors = colors;
			Text(background.transform, "Label", text, Vector2.zero, size - new Vector2(12f, 8f), 30f);
			return button;
		}

		/// <summary>
		/// Returns false before creating anything when no in-scene AbilityGrid with join visuals is
		/// found, which lets LateUpdate retry on the next frame.
		/// </summary>
		private bool Build()
		{
			// FindObjectsOfTypeAll also returns prefabs and assets; requiring a valid scene keeps
			// only live instances.
			AbilityGrid source = Resources.FindObjectsOfTypeAll<AbilityGrid>().FirstOrDefault((item) => item.gameObject.scene.IsValid() && item.csb != null);
			if (source == null || source.csb.joinColor == null || source.csb.joinBorder == null) return false;
			fillSource = source.csb.joinColor.GetComponent<Image>();
			borderSource = source.csb.joinBorder.GetComponent<Image>();
			if (fillSource == null || borderSource == null) return false;
			Sprite sourceSprite = fillSource.sprite;
			// Slice borders are 49% of the shorter side so the four corners nearly meet; a 100 by
			// 80 sprite gives 39.2-pixel borders. OnDestroy releases the sprite created here.
			slicePixels = Mathf.Min(sourceSprite.rect.width, sourceSprite.rect.height) * 0.49f;
			slicedPanel = Sprite.Create(sourceSprite.texture, sourceSprite.rect, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(slicePixels, slicePixels, slicePixels, slicePixels));
			// The circle sprite comes from a private field on the entry prefab, read through
			// reflection.
			circle = ((Image)AccessTools.Field(typeof(AbilityGridEntry), "borderRenderer").GetValue(source.entryPrefab)).sprite;
			language = global::Settings.Get().Language;
			font = LocalizedText.localizationTable.GetFont(language, false);

			canvas = new GameObject("Shift native Random menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)).GetComponent<Canvas>();
			canvas.transform.SetParent(transform, false);
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// A very high sorting order draws this overlay above the game's own menu canvases.
			canvas.sortingOrder = 20000;
			CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920f, 1080f);
			scaler.matchWidthOrHeight = 0.5f;

			opener = Button(canvas.transform, "Random pool", "", new Vector2(28f, 24f), new Vector2(340f, 74f));
			RectTransform openerRect = opener.transform as RectTransform;
			// Anchoring and pivot at the bottom-left keep the button 28 by 24 units from the
			// screen corner at any resolution.
			openerRect.anchorMin = openerRect.anchorMax = openerRect.pivot = Vector2.zero;
			openerRect.anchoredPosition = new Vector2(28f, 24f);
			// Only flips the flag; LateUpdate applies the window's visibility.
			opener.onClick.AddListener(delegate { Settings.Opened = !Settings.Opened; });
			openLabel = opener.GetComponentInChildren<TextMeshProUGUI>();
			openLabel.rectTransform.anchoredPosition = new Vector2(25f, 0f);
			openLabel.rectTransform.sizeDelta = new Vector2(250f, 55f);
			Image icon = Rect(opener.transform, "Native Random icon", new Vector2(-125f, 0f), new Vector2(54f, 54f)).gameObject.AddComponent<Image>();
			// Catalog entry 1 supplies the Random icon.
			icon.sprite = RandomLobbySettings.Catalog.sprites[1].sprite;
			icon.preserveAspect = true;
			icon.raycastTarget = false;

			// A full-reference-size window whose translucent shade covers the screen behind the
			// panel.
			window = Rect(canvas.transform, "Random settings window", Vector2.zero, new Vector2(1920f, 1080f)).gameObject;
			Image shade = window.AddComponent<Image>();
			shade.color = new Color(0.79f, 0.93f, 1f, 0.94f);
			Image panel = Card(window.transform, "Native rounded menu", Vector2.zero, new Vector2(1420f, 950f));
			heading = Text(panel.transform, "Title", "", new Vector2(0f, 377f), new Vector2(1130f, 76f), 48f);
			hint = Text(panel.transform, "Host hint", "", new Vector2(0f, 307f), new Vector2(1160f, 58f), 25f);
			close = Button(panel.transform, "Close", "X", new Vector2(594f, 361f), new Vector2(76f, 76f));
			close.onClick.AddListener(delegate { Settings.Opened = false; });

			for (int index = 0; index < PageSize; index++)
			{
				// A per-iteration copy, so each click handler captures its own cell and not the
				// shared loop variable.
				int cell = index;
				// Columns start at -500 and sit 200 apart, rows start at 174 and sit 175 apart;
				// index 7 is column 1, row 1, at (-300, -1).
				Vector2 position = new Vector2(-500 + index % 6 * 200, 174 - index / 6 * 175);
				RectTransform card = Rect(panel.transform, "Ability choice " + index, position, new Vector2(190f, 165f));
				Image background = card.gameObject.AddComponent<Image>();
				background.color = Color.clear;
				choices[index] = card.gameObject.AddComponent<Button>();
				choices[index].targetGraphic = background;
				choices[index].navigation = new Navigation { mode = Navigation.Mode.None };
				// The catalog index is computed at click time from the current page; page 1, cell
				// 3 gives 2 + 18 + 3 = 23.
				choices[index].onClick.AddListener(delegate { RandomLobbySettings.Toggle(2 + page * PageSize + cell); });
				Image iconCircle = Rect(card, "Native icon circle", new Vector2(0f, 22f), new Vector2(102f, 102f)).gameObject.AddComponent<Image>();
				iconCircle.sprite = circle;
				iconCircle.color = ink;
				iconCircle.raycastTarget = false;
				rings[index] = iconCircle;
				Image abilityIcon = Rect(card, "Ability icon", new Vector2(0f, 22f), new Vector2(96f, 96f)).gameObject.AddComponent<Image>();
				abilityIcon.preserveAspect = true;
				abilityIcon.raycastTarget = false;
				icons[index] = abilityIcon;
				names[index] = Text(card, "Ability name", "", new Vector2(0f, -57f), new Vector2(188f, 48f), 23f);
				states[index] = Text(card, "Included status", "", new Vector2(67f, 62f), new Vector2(52f, 30f), 20f);
			}
			previous = Button(panel.transform, "Previous", "<", new Vector2(-260f, -360f), new Vector2(90f, 72f));
			previous.onClick.AddListener(delegate { if (page > 0) page--; });
			next = Button(panel.transform, "Next", ">", new Vector2(260f, -360f), new Vector2(90f, 72f));
			// Advances only if the next page has entries; with 40 custom entries, page 1 checks 36
			// < 40 and moves on, while page 2 checks 54 and stops.
			next.onClick.AddListener(delegate { if ((page + 1) * PageSize < RandomLobbySettings.Catalog.sprites.Count - 2) page++; });
			count = Text(panel.transform, "Page count", "", new Vector2(0f, -360f), new Vector2(300f, 64f), 38f);
			footer = Text(panel.transform, "Selection count", "", new Vector2(0f, -421f), new Vector2(1120f, 42f), 23f);
			window.SetActive(false);
			return true;
		}

		private void LateUpdate()
		{
			// Waits for settings and a catalog, then builds only while in menus; a failed Build is
			// retried every frame.
			if (Settings == null || RandomLobbySettings.Catalog == null) return;
			if (canvas == null && (!GameSession.inMenus || !Build())) return;

			string sceneName = SceneManager.GetActiveScene().name;
			bool visible = GameSession.inMenus && (sceneName == "CharacterSelect" || sceneName == "ChSelect_online");
			canvas.gameObject.SetActive(visible);
			// Outside character select, the menu is also forced closed so it doesn't reappear open
			// on return.
			if (!visible)
			{
				Settings.Opened = false;
				return;
			}

			window.SetActive(Settings.Opened);
			bool portuguese = global::Settings.Get().Language == Language.Brazil;
			// On a language change, the font is fetched again and applied to every label,
			// including ones under the inactive window.
			if (language != global::Settings.Get().Language)
			{
				language = global::Settings.Get().Language;
				font = LocalizedText.localizationTable.GetFont(language, false);
				foreach (TextMeshProUGUI label in canvas.GetComponentsInChildren<TextMeshProUGUI>(true)) label.font = font;
			}
			openLabel.text = portuguese ? "ALEATÓRIO" : "RANDOM POOL";
			// A closed window needs only the opener label, so the grid repaint is skipped.
			if (!Settings.Opened) return;

			heading.text = portuguese ? "HABILIDADES DO ALEATÓRIO" : "RANDOM ABILITIES";
			hint.text = RandomLobbySettings.CanEdit ? (portuguese ? "ESCOLHA AS HABILIDADES PARA TODOS NO LOBBY" : "CHOOSE THE ABILITIES FOR EVERYONE IN THE LOBBY") : (portuguese ? "O HOST ESCOLHE AS HABILIDADES" : "THE HOST CHOOSES THE ABILITIES");
			NamedSpriteList sprites = RandomLobbySettings.Catalog;
			int customCount = sprites.sprites.Count - 2;
			// Ceiling division: 40 custom entries give 3 pages.
			int pageCount = (customCount + PageSize - 1) / PageSize;
			page = Mathf.Clamp(page, 0, pageCount - 1);
			for (int index = 0; index < PageSize; index++)
			{
				int catalogIndex = 2 + page * PageSize + index;
				bool occupied = catalogIndex < sprites.sprites.Count;
				choices[index].gameObject.SetActive(occupied);
				// Cells past the catalog's end on the last page are hidden.
				if (!occupied) continue;
				bool enabled = RandomLobbySettings.IsEnabled(catalogIndex);
				// Cards stay visible to players who can't edit but ignore their clicks.
				choices[index].interactable = RandomLobbySettings.CanEdit;
				icons[index].sprite = sprites.sprites[catalogIndex].sprite;
				icons[index].color = new Color(1f, 1f, 1f, enabled ? 1f : 0.22f);
				rings[index].color = enabled ? new Color(0f, 0.94f, 1f) : ink;
				// Catalog names serve as localization keys after lowercasing.
				names[index].text = LocalizedText.localizationTable.GetText(sprites.sprites[catalogIndex].name.ToLowerInvariant(), language);
				names[index].color = enabled ? ink : new Color(0.14f, 0.36f, 0.46f, 0.55f);
				states[index].text = enabled ? "+" : "-";
				states[index].color = enabled ? new Color(1f, 1f, 0.3f) : ink;
			}
			count.text = (page + 1) + " / " + pageCount;
			previous.interactable = page > 0;
			next.interactable = page + 1 < pageCount;
			// Counts enabled entries across all pages, not only the visible one.
			int included = Enumerable.Range(2, sprites.sprites.Count - 2).Count(RandomLobbySettings.IsEnabled);
			footer.text = included + " / " + (sprites.sprites.Count - 2) + (portuguese ? " HABILIDADES ATIVAS  •  CLIQUE NOS ÍCONES" : " ABILITIES ENABLED  •  CLICK THE ICONS");
		}

		/// <summary>
		/// The created sprite is destroyed here; its texture belongs to the game's own sprite.
		/// </summary>
		private void OnDestroy()
		{
			if (canvas != null) Destroy(canvas.gameObject);
			if (slicedPanel != null) Destroy(slicedPanel);
		}
	}
}
