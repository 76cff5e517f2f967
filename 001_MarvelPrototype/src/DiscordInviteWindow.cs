/*
 * Builds and runs a screen-space overlay card that invites the player to a Discord link, made
 * entirely in code with two drawn sprites. Create makes a persistent canvas holder, adds this
 * component and calls Build. Build lays out a header, text, a don't-show toggle, two buttons and a
 * corner cross, then fills the text with Refresh. Refresh picks strings and a font for the game's
 * current language, which it reads by reflection on a Localizer type whose members Reflect caches
 * in static fields. When registration succeeds, the game calls Refresh again on each language
 * change. Every exit goes through Close, which reports the toggle state to DiscordInvite once and
 * destroys the holder; OnDestroy then removes the language callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype
{
    /// <summary>A small floating window asking players to join the Marvel Prototype Discord.</summary>
    internal sealed class DiscordInviteWindow : MonoBehaviour
    {
        /// <summary>
        /// Both generated sprites are cached across windows and marked DontSave; each is built on
        /// its first request and reused while it still exists.
        /// </summary>
        static Sprite rounded, icon;

        RectTransform panel;
        /// <summary>
        /// Labels are kept so Refresh can retranslate and refont them in place.
        /// </summary>
        TextMeshProUGUI title, body, join, close, check, note;
        Button joinButton;
        Toggle toggle;
        string url;
        /// <summary>
        /// closing blocks Refresh and any repeated Close once the window starts going away.
        /// registered records that the language callback was accepted, so OnDestroy unregisters
        /// only in that case.
        /// </summary>
        bool closing, registered;
        /// <summary>
        /// The language code last warned about, so repeated Refresh calls for one unsupported code
        /// warn only once.
        /// </summary>
        string reportedCode;

        /// <summary>
        /// Reflection handles into the game's localizer, shared by all windows and filled by
        /// Reflect. Any of them may stay null when the member is absent, and each user checks for
        /// that.
        /// </summary>
        static Type localizer;
        static FieldInfo locale;
        static MethodInfo currentFont, register, unregister;

        /// <summary>
        /// False when the toggle is gone, so Close then reports no opt-out.
        /// </summary>
        internal bool DontShowChecked => toggle && toggle.isOn;

        /// <summary>
        /// The url is what the Join button opens; an invalid one leaves Join disabled and shows the
        /// note instead. dontShowAgain only sets the toggle's starting state.
        /// </summary>
        internal static DiscordInviteWindow Create(string url, bool dontShowAgain)
        {
            var holder = new GameObject("Marvel Prototype Discord invite", typeof(RectTransform));
            // Kept across scene loads; the window removes itself through Close instead, for
            // example when Update sees that the main menu was left.
            DontDestroyOnLoad(holder);

            var canvas = holder.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases with lower orders.
            canvas.sortingOrder = 30001;

            var scaler = holder.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 weighs width and height matching equally, so the 1920x1080-based layout scales
            // with both screen dimensions.
            scaler.matchWidthOrHeight = 0.5f;

            holder.AddComponent<GraphicRaycaster>();

            if (!UnityEngine.EventSystems.EventSystem.current)
            {
                // Buttons need an event system; create one if the scene has none.
                var eventObject = new GameObject("Marvel invite events");
                // Parented to the holder so that Close's Destroy removes it together with the
                // window.
                eventObject.transform.SetParent(holder.transform, false);
                eventObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
                eventObject.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            var window = holder.AddComponent<DiscordInviteWindow>();
            window.url = url;
            window.Build(dontShowAgain);
            return window;
        }

        /// <summary>A rounded-corner mask, generated so the tool ships no extra assets.</summary>
        static Sprite Rounded()
        {
            // Draws a 32-pixel white alpha mask with 10-pixel anti-aliased corners and slices it
            // with 10-pixel borders, so Box can stretch it to any size without distorting the
            // corners.
            if (rounded) return rounded;

            const int size = 32, radius = 10;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Marvel_Invite_Rounded", hideFlags = HideFlags.DontSave };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Distance of the pixel centre beyond the corner circle's centre on each axis,
                    // zero along the straight middle. Example: x = 0 gives max(9.5, -21.5, 0) =
                    // 9.5, while x = 16 gives 0.
                    float dx = Mathf.Max(radius - x - 0.5f, x + 0.5f - (size - radius), 0);
                    float dy = Mathf.Max(radius - y - 0.5f, y + 0.5f - (size - radius), 0);
                    // Coverage is 1 inside the radius and fades to 0 over one pixel at the edge.
                    // At pixel (0,0) the distance is about 13.4, so 10 - 13.4 + 0.5 clamps to 0
                    // and the pixel is transparent; at (16,16) the value is 10.5, which clamps to
                    // 1.
                    float coverage = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
                }
            texture.SetPixels32(pixels);
            // The second argument frees the CPU copy of the pixels after upload, so the texture is
            // no longer readable.
            texture.Apply(false, true);
            rounded = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
                                    0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            rounded.hideFlags = HideFlags.DontSave;
            return rounded;
        }

        /// <summary>A white speech bubble with two Discord-coloured eyes on a rounded square.</summary>
        static Sprite Icon()
        {
            // Draws a 96-pixel icon: a blurple rounded square with corner radius 22, a white
            // elliptical bubble with a tail, and two blurple eye discs inside the bubble.
            if (icon) return icon;

            const int size = 96;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Marvel_Invite_Icon", hideFlags = HideFlags.DontSave };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            var blurple = new Color32(88, 101, 242, 255);
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Uses the same corner-distance idea as Rounded, with integer pixel positions
                    // and a 22-pixel radius.
                    float dx = Mathf.Max(22 - x, x - (size - 1 - 22), 0);
                    float dy = Mathf.Max(22 - y, y - (size - 1 - 22), 0);
                    float background = Mathf.Clamp01(22f - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    var pixel = blurple;
                    pixel.a = (byte)(background * 255);

                    // Bubble: an ellipse with a small tail at the lower left.
                    float ex = (x - 48) / 30f;
                    float ey = (y - 52) / 22f;
                    bool bubble = ex * ex + ey * ey <= 1f;
                    // The tail is a triangle inside rows 22 to 36 and columns 30 to 46. At y = 36
                    // every column from 31 to 46 qualifies, but at y = 22 only column 46 does, so
                    // the tail narrows to a point at its lowest row.
                    bool tail = y >= 22 && y <= 36 && x >= 30 && x <= 46 && x - 30 > (36 - y) * 1.1f;
                    // Bubble pixels turn white only where the square has coverage, and they keep
                    // its alpha, so the rounded corners clip the bubble.
                    if (background > 0 && (bubble | tail))
                    {
                        pixel = new Color32(255, 255, 255, pixel.a);
                        float left = (x - 38) * (x - 38) + (y - 52) * (y - 52);
                        float right = (x - 58) * (x - 58) + (y - 52) * (y - 52);
                        // A squared distance under 30 marks the two eyes: discs of radius about
                        // 5.5, centred 10 pixels to either side of the bubble centre, painted back
                        // in blurple.
                        if (left < 30 || right < 30) pixel = new Color32(blurple.r, blurple.g, blurple.b, pixel.a);
                    }
                    pixels[y * size + x] = pixel;
                }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            icon = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            icon.hideFlags = HideFlags.DontSave;
            return icon;
        }

        /// <summary>
        /// Every UI element is created here as a RectTransform object, parented without keeping its
        /// world position, so it works in the parent's layout space.
        /// </summary>
        static RectTransform Child(string name, Transform parent)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            return (RectTransform)gameObject.transform;
        }

        /// <summary>
        /// Gives an element the shared rounded sprite as a sliced image; the colour tints the white
        /// mask.
        /// </summary>
        static Image Box(RectTransform transform, Color colour)
        {
            var image = transform.gameObject.AddComponent<Image>();
            image.sprite = Rounded();
            image.type = Image.Type.Sliced;
            image.color = colour;
            return image;
        }

        static TextMeshProUGUI Label(string name, Transform parent, float size, Color colour,
                                     FontStyles style, TextAlignmentOptions alignment)
        {
            // Labels wrap and may overflow their rect. raycastTarget is off so text does not take
            // clicks away from the buttons beneath, unless a caller turns it back on.
            var text = Child(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = colour;
            text.fontStyle = style;
            text.alignment = alignment;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Builds a rounded button and returns its label through label so Refresh can retranslate
        /// it later; click runs on each press.
        /// </summary>
        Button MakeButton(string name, Transform parent, Color colour, out TextMeshProUGUI label, Action click)
        {
            var holder = Child(name, parent);
            Image image = Box(holder, colour);

            var button = holder.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            // Transition colours multiply the image colour, so the normal state slightly dims the
            // button's own colour and highlighted shows it at full brightness.
            colors.normalColor = new Color(0.92f, 0.92f, 0.92f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.onClick.AddListener(() => click());

            var layout = holder.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 10, 10);
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var element = holder.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 46f;
            element.preferredWidth = 10f;
            // A tiny preferred width with flexible width 1 lets the buttons in one row split the
            // spare width equally instead of sizing to their text.
            element.flexibleWidth = 1f;

            label = Label("Label", holder, 20f, Color.white, FontStyles.Bold, TextAlignmentOptions.Center);
            return button;
        }

        void Build(bool dontShowAgain)
        {
            // Children of the card stack top to bottom in creation order, so header, description,
            // note, toggle row and buttons appear in that order; the cross is excluded from the
            // layout.
            panel = Child("Card", transform);
            panel.pivot = panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = new Vector2(0, -40);
            // The width stays 560, while the ContentSizeFitter below replaces the height with the
            // preferred height of the content.
            panel.sizeDelta = new Vector2(560, 200);
            Box(panel, new Color(0.10f, 0.11f, 0.13f, 0.97f));

            var border = panel.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(1f, 1f, 1f, 0.14f);
            border.effectDistance = new Vector2(1.5f, -1.5f);

            var shadow = panel.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.5f);
            shadow.effectDistance = new Vector2(0f, -6f);

            var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(26, 26, 22, 20);
            layout.spacing = 10;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Header: icon + title
            var header = Child("Header", panel);
            var headerLayout = header.gameObject.AddComponent<HorizontalLayoutGroup>();
            headerLayout.spacing = 14;
            headerLayout.childAlignment = TextAnchor.MiddleLeft;
            headerLayout.childControlWidth = headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = false;
            // Right padding of 34 matches the corner cross's width, so a long title does not run
            // under it.
            headerLayout.padding = new RectOffset(0, 34, 0, 0);

            var iconObject = Child("Icon", header);
            var image = iconObject.gameObject.AddComponent<Image>();
            image.sprite = Icon();
            image.preserveAspect = true;
            var iconElement = iconObject.gameObject.AddComponent<LayoutElement>();
            iconElement.minWidth = iconElement.minHeight = iconElement.preferredHeight = iconElement.preferredWidth = 48;

            title = Label("Title", header, 26f, Color.white, FontStyles.Bold, TextAlignmentOptions.Left);
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            body = Label("Description", panel, 19f, new Color(0.86f, 0.88f, 0.92f), FontStyles.Normal, TextAlignmentOptions.Left);
            note = Label("Note", panel, 15f, new Color(1f, 0.72f, 0.55f), FontStyles.Italic, TextAlignmentOptions.Left);

            // "Don't show again"
            var toggleHolder = Child("DontShow", panel);
            var toggleLayout = toggleHolder.gameObject.AddComponent<HorizontalLayoutGroup>();
            toggleLayout.spacing = 10;
            toggleLayout.childAlignment = TextAnchor.MiddleLeft;
            toggleLayout.childControlWidth = toggleLayout.childControlHeight = true;
            toggleLayout.childForceExpandWidth = false;
            toggleLayout.childForceExpandHeight = false;

            var boxRect = Child("Box", toggleHolder);
            Image boxBackground = Box(boxRect, new Color(0.22f, 0.24f, 0.28f));
            var boxElement = boxRect.gameObject.AddComponent<LayoutElement>();
            boxElement.minWidth = boxElement.preferredWidth = 22;
            boxElement.minHeight = boxElement.preferredHeight = 22;

            var checkRect = Child("Check", boxRect);
            checkRect.anchorMin = new Vector2(0.2f, 0.2f);
            checkRect.anchorMax = new Vector2(0.8f, 0.8f);
            checkRect.offsetMin = checkRect.offsetMax = Vector2.zero;
            // The check mark is a smaller rounded box covering the middle 60 percent of the box;
            // the Toggle shows or hides it through isOn.
            Image checkMark = Box(checkRect, new Color32(0x58, 0x65, 0xF2, 255));

            toggle = toggleHolder.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = boxBackground;
            toggle.graphic = checkMark;
            toggle.isOn = dontShowAgain;

            check = Label("Label", toggleHolder, 16f, new Color(0.74f, 0.77f, 0.82f), FontStyles.Normal, TextAlignmentOptions.Left);
            // Turned back on so clicks on the label text reach the Toggle on its parent object,
            // which lets the whole row toggle.
            check.raycastTarget = true;

            // Buttons
            var buttonRow = Child("Buttons", panel);
            var buttonLayout = buttonRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            buttonLayout.spacing = 12;
            buttonLayout.padding = new RectOffset(0, 0, 4, 0);
            buttonLayout.childControlWidth = buttonLayout.childControlHeight = true;
            buttonLayout.childForceExpandWidth = buttonLayout.childForceExpandHeight = true;

            joinButton = MakeButton("Join Discord", buttonRow, new Color32(0x58, 0x65, 0xF2, 255), out join,
                                    () => OpenDiscord());
            MakeButton("Close", buttonRow, new Color(0.26f, 0.28f, 0.32f), out close, () => Close());
            // Join is disabled when InviteStrings.ValidUrl rejects the url; OpenDiscord checks
            // again before opening.
            joinButton.interactable = InviteStrings.ValidUrl(url);

            // X in the corner
            var corner = Child("Close cross", panel);
            // Ignoring layout lets the cross sit at a fixed size in the card's top right corner
            // instead of becoming another stacked row.
            corner.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            corner.pivot = corner.anchorMax = corner.anchorMin = new Vector2(1f, 1f);
            corner.anchoredPosition = new Vector2(-10, -10);
            corner.sizeDelta = new Vector2(34, 34);
            Image cornerBackground = Box(corner, new Color(1f, 1f, 1f, 0f));
            var cornerButton = corner.gameObject.AddComponent<Button>();
            cornerButton.targetGraphic = cornerBackground;
            var cornerColors = cornerButton.colors;
            cornerColors.normalColor = new Color(1f, 1f, 1f, 0f);
            cornerColors.highlightedColor = new Color(1f, 1f, 1f, 0.14f);
            cornerColors.pressedColor = new Color(1f, 1f, 1f, 0.24f);
            cornerColors.selectedColor = cornerColors.normalColor;
            cornerButton.colors = cornerColors;
            cornerButton.onClick.AddListener(Close);
            // Two thin bars rotated by plus and minus 45 degrees form the X. They ignore raycasts,
            // so the transparent box behind them takes the click.
            foreach (float angle in new[] { 45f, -45f })
            {
                var stroke = Child("Line", corner);
                stroke.sizeDelta = new Vector2(18f, 2.5f);
                stroke.localRotation = Quaternion.Euler(0, 0, angle);
                var line = stroke.gameObject.AddComponent<Image>();
                line.color = new Color(0.80f, 0.82f, 0.86f);
                line.raycastTarget = false;
            }

            // Refresh fills the text before the callback is registered, so the card shows correct
            // strings even when registration fails.
            Refresh();
            RegisterLanguageCallback();
        }

        // -------- language follows the game's language setting ----------

        static void Reflect()
        {
            // Returns early only once the Localizer type has been found. If it is missing, every
            // call looks it up again and the other handles stay null.
            if (localizer != null) return;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            localizer = R.Type("Localizer");
            if (localizer == null) return;
            locale = localizer.GetField("m_locale", all);
            // Takes the first public static GetCurrentFont of any overload; Refresh adapts to its
            // parameter count.
            currentFont = localizer.GetMethods(BindingFlags.Public | BindingFlags.Static)
                                   .FirstOrDefault(m => m.Name == "GetCurrentFont");
            register = localizer.GetMethod("RegisterCallback", BindingFlags.Public | BindingFlags.Static);
            unregister = localizer.GetMethod("UnregisterCallback", BindingFlags.Public | BindingFlags.Static);
        }

        void RegisterLanguageCallback()
        {
            Reflect();
            if (register == null) return;
            try
            {
                // The delegate type comes from RegisterCallback's second parameter and is bound to
                // this window's private Refresh. If the signatures don't match, CreateDelegate
                // throws and the warning below is issued instead.
                var action = Delegate.CreateDelegate(
                    register.GetParameters()[1].ParameterType, this,
                    typeof(DiscordInviteWindow).GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Instance));
                // The window itself is passed as the first argument, the same object OnDestroy
                // hands to UnregisterCallback.
                register.Invoke(null, new object[] { this, action });
                registered = true;
            }
            catch (Exception error)
            {
                // Without the callback, the text stays in whatever language was current during
                // Build.
                Launcher.WarnOnce("invite_lang_cb", "Discord invitation: live language switching unavailable (" + error.GetBaseException().Message + ").");
            }
        }

        internal static string CurrentLanguage()
        {
            Reflect();
            object value = locale != null ? locale.GetValue(null) : null;
            // Without the field, or when it holds null, English US is assumed.
            return value != null ? value.ToString() : "LANG_EN_US";
        }

        void Refresh()
        {
            // The callback may still fire after Close has started or after the card was destroyed;
            // both cases stop here.
            if (closing || !panel) return;
            Reflect();
            string code = CurrentLanguage();

            // The game's own font for this language.
            TMP_FontAsset font = null;
            try
            {
                if (currentFont != null)
                {
                    var parameters = currentFont.GetParameters();
                    // A one-parameter overload is called with 0 and any other with no arguments; a
                    // result that is not a font becomes null through as.
                    font = currentFont.Invoke(null, parameters.Length == 1 ? new object[] { 0 } : new object[0])
                               as TMP_FontAsset;
                }
            }
            catch { /* fall back to the default font */ }
            // The font is chosen in this order: the game's font, TextMeshPro's default font, then
            // any loaded font asset. It may still end up null.
            if (!font) font = TMP_Settings.defaultFontAsset ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();

            // With no font, every character counts as available, so the chosen language is never
            // rejected.
            Func<char, bool> has = c => !font || font.HasCharacter(c, true, true);
            InviteStrings text = InviteStrings.For(code).Fit(has);
            if (text == null)
            {
                // When the language's strings don't fit the font, English is tried the same way,
                // and it is used unchanged if that also fails.
                text = InviteStrings.English.Fit(has) ?? InviteStrings.English;
                // reportedCode stops repeat warnings for the same code across refreshes.
                if (reportedCode != code)
                {
                    reportedCode = code;
                    Launcher.WarnOnce("invite_font_" + code, "Discord invitation: the game font lacks glyphs for " + code + "; English is shown.");
                }
            }

            foreach (var label in new[] { title, body, join, close, check, note })
                if (font) label.font = font;

            title.text = text.Title;
            body.text = text.Body;
            join.text = text.Join;
            close.text = text.Close;
            check.text = text.DontShow;

            bool linkValid = InviteStrings.ValidUrl(url);
            note.text = linkValid ? "" : text.NoLink;
            // When the link is valid, the note row is hidden rather than just emptied, so it takes
            // no space in the layout.
            note.gameObject.SetActive(!linkValid);
            // Rebuilds now so the card's height matches the new text in this frame rather than the
            // next.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        }

        void Update()
        {
            // Escape closes the window just like the Close button.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Leaving the main menu for a game closes it, so it never hangs over play.
            if (Time.unscaledTime >= nextBattleCheck)
            {
                // Polled every 0.25 s of unscaled time so it keeps working when the time scale is
                // 0. nextBattleCheck starts at 0, so the first frame checks at once.
                nextBattleCheck = Time.unscaledTime + 0.25f;
                if (!DiscordInvite.InMainMenu()) Close();
            }
        }

        float nextBattleCheck;

        void OpenDiscord()
        {
            // Checked again because the url is trimmed only here; the window closes after opening
            // the link.
            if (!InviteStrings.ValidUrl(url)) return;
            Application.OpenURL(url.Trim());
            Close();
        }

        internal void Close()
        {
            // closing makes Close idempotent, so Escape, the buttons and the menu check together
            // report to DiscordInvite.Closed only once.
            if (closing) return;
            closing = true;
            DiscordInvite.Closed(DontShowChecked);
            // Free the selection and remove the window.
            var events = UnityEngine.EventSystems.EventSystem.current;
            // Clears the selection only when it lies inside this window, so the event system keeps
            // no reference to an object about to be destroyed.
            if (events && events.currentSelectedGameObject && events.currentSelectedGameObject.transform.IsChildOf(transform))
                events.SetSelectedGameObject(null);
            // Destroys the holder along with its canvas, the card and any event system Create
            // made; OnDestroy runs as part of this.
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Set again here for destruction that does not pass through Close, so a late language
            // callback does nothing.
            closing = true;
            if (registered && unregister != null)
            {
                // Errors from unregistering are ignored, and registered is cleared either way.
                try { unregister.Invoke(null, new object[] { this }); } catch { }
                registered = false;
            }
        }
    }
}
