using System;
using UnityEngine;

namespace Innangard
{
    // The Inn's own look, built once from GUI.skin and shared by every panel
    internal static class InnGuiSkin
    {
        /// <summary>
        /// Null until the first Get; every style below is built together with it, so a non-null
        /// skin means all of them exist.
        /// </summary>
        private static GUISkin _skin;
        // rebuilt when InnangardLocalization.Revision changes — the font is picked per language
        private static int _builtRevision = -1;

        // Parchment text on warm wood, with brass for labels and titles
        private static readonly Color Parchment      = new Color(0.93f, 0.90f, 0.84f);
        /// <summary>
        /// Brass used for window titles, section and card titles, and the hover and pressed text of
        /// buttons.
        /// </summary>
        private static readonly Color Gold           = new Color(0.98f, 0.89f, 0.66f);
        /// <summary>
        /// Nearly opaque, so the game scene barely shows through a panel.
        /// </summary>
        private static readonly Color PanelBg        = new Color(0.09f, 0.072f, 0.055f, 0.97f);
        private static readonly Color RowBg          = new Color(0.20f, 0.165f, 0.12f, 0.95f);
        private static readonly Color ButtonBg       = new Color(0.28f, 0.21f, 0.13f);
        private static readonly Color ButtonHover    = new Color(0.38f, 0.29f, 0.17f);
        private static readonly Color ButtonActive   = new Color(0.48f, 0.37f, 0.2f);

        private static GUIStyle _sectionTitle, _cardTitle, _mutedLabel, _cardButton;
        private static GUIStyle _tabButton, _selectedButton, _dangerButton, _centeredSmall;

        // The configured interface scale, applied as a matrix around the whole GUI pass
        internal static float Scale =>
            Mathf.Clamp(InnConfig.UiScale != null ? InnConfig.UiScale.Value : 1f, MinScale, MaxScale);

        // The size panels lay themselves out in — the real screen over the interface scale
        internal static float ViewWidth => Screen.width / Scale;

        /// <summary>
        /// Example: a 1080-pixel-high screen at scale 1.5 gives panels 720 units of height to lay
        /// out in.
        /// </summary>
        internal static float ViewHeight => Screen.height / Scale;

        /// <summary>
        /// The scale setting is clamped to this range, so a 0 or negative value can never reach the
        /// divisions in ViewWidth and ViewHeight.
        /// </summary>
        private const float MinScale = 0.75f;
        private const float MaxScale = 2.5f;

        // The matrix in effect when a scaled pass began — restored afterwards rather than
        // replaced with identity
        private static Matrix4x4 _unscaledMatrix;

        // Shared styles, for components that don't draw through Begin
        internal static GUIStyle SectionTitle
        {
            // Each style getter goes through Get first, so a style read after a language change
            // comes from the rebuilt skin.
            get { Get(); return _sectionTitle; }
        }

        internal static GUIStyle CardTitle
        {
            get { Get(); return _cardTitle; }
        }

        internal static GUIStyle MutedLabel
        {
            get { Get(); return _mutedLabel; }
        }

        internal static GUIStyle CardButton
        {
            get { Get(); return _cardButton; }
        }

        internal static GUIStyle TabButton
        {
            get { Get(); return _tabButton; }
        }

        internal static GUIStyle SelectedButton
        {
            get { Get(); return _selectedButton; }
        }

        internal static GUIStyle DangerButton
        {
            get { Get(); return _dangerButton; }
        }

        internal static GUIStyle CenteredSmall
        {
            get { Get(); return _centeredSmall; }
        }

        // Scales everything drawn until EndScaled
        internal static void BeginScaled()
        {
            // Not reentrant: a second BeginScaled before EndScaled overwrites the saved matrix,
            // and the outer EndScaled then restores the scaled one.
            _unscaledMatrix = GUI.matrix;
            float scale = Scale;
            // Scales only x and y, with no translation, so the scale is anchored at the screen's
            // top-left corner.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
        }

        // Restores the matrix saved by BeginScaled
        internal static void EndScaled()
        {
            GUI.matrix = _unscaledMatrix;
        }

        internal static GUISkin Get()
        {
            // rebuilt rather than cached once when the interface language changes — the game
            // fonts may not hold the script, and the font is only known once the language is
            if (_skin != null && _builtRevision == InnangardLocalization.Revision)
            {
                return _skin;
            }

            _builtRevision = InnangardLocalization.Revision;
            // Copies whatever skin is current when this is called, so Get should run inside OnGUI,
            // where GUI.skin can be read. The game's own skin is left untouched.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            // kept out of the scene and out of unused-asset cleanup
            _skin.hideFlags = HideFlags.HideAndDontSave;

            // languages the game font can't draw get a font the OS really has
            Font localized = NonLatinFont();
            // With no usable font, the copied skin's font stays as it is and the panels still
            // draw, in the game font.
            if (localized != null)
            {
                _skin.font = localized;
            }

            _skin.window.normal.background = Tex(PanelBg);
            // The on-state reuses the same texture, so a window looks the same whether or not it
            // is focused.
            _skin.window.onNormal.background = _skin.window.normal.background;
            _skin.window.normal.textColor = Gold;
            _skin.window.onNormal.textColor = Gold;
            _skin.window.fontSize = 18;
            _skin.window.fontStyle = FontStyle.Bold;
            _skin.window.padding = new RectOffset(14, 14, 26, 12);

            _skin.label.normal.textColor = Parchment;
            _skin.label.fontSize = 15;
            _skin.label.wordWrap = true;

            Texture2D normal = Tex(ButtonBg);
            _skin.button.normal.background = normal;
            _skin.button.onNormal.background = normal;
            _skin.button.hover.background = Tex(ButtonHover);
            _skin.button.active.background = Tex(ButtonActive);
            _skin.button.normal.textColor = Parchment;
            _skin.button.hover.textColor = Gold;
            _skin.button.active.textColor = Gold;
            _skin.button.fontSize = 14;
            _skin.button.padding = new RectOffset(11, 11, 7, 7);
            _skin.button.margin = new RectOffset(3, 3, 3, 3);

            _skin.box.normal.background = Tex(RowBg);
            _skin.box.normal.textColor = Parchment;
            _skin.box.padding = new RectOffset(11, 11, 9, 9);

            // A fixed width, so the scrollbar keeps the same size whatever the label font is.
            _skin.verticalScrollbar.fixedWidth = 12f;

            // Every derived style is cloned from the skin after its font is set, so the system
            // font carries into them too.
            _sectionTitle = new GUIStyle(_skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(2, 2, 8, 5)
            };
            _sectionTitle.normal.textColor = Gold;

            _cardTitle = new GUIStyle(_skin.label)
            {
                fontSize = 17,
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
            _cardTitle.normal.textColor = Gold;

            _mutedLabel = new GUIStyle(_skin.label)
            {
                fontSize = 13,
                wordWrap = true
            };
            _mutedLabel.normal.textColor = new Color(0.78f, 0.73f, 0.65f);

            // card rows: left aligned and allowed to wrap, so a long name doesn't run off
            _cardButton = new GUIStyle(_skin.button)
            {
                alignment = TextAnchor.UpperLeft,
                fontSize = 14,
                wordWrap = true,
                padding = new RectOffset(12, 12, 9, 9),
                margin = new RectOffset(2, 2, 3, 3)
            };

            _tabButton = new GUIStyle(_skin.button)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                fixedHeight = 36f
            };

            _selectedButton = new GUIStyle(_skin.button)
            {
                fontStyle = FontStyle.Bold
            };
            // Each Tex call makes a new texture. A rebuild after a language change makes fresh
            // ones and leaves the old ones in place, because they are flagged to survive cleanup.
            Texture2D selected = Tex(new Color(0.52f, 0.38f, 0.16f));
            _selectedButton.normal.background = selected;
            _selectedButton.onNormal.background = selected;
            _selectedButton.hover.background = Tex(new Color(0.62f, 0.46f, 0.19f));
            _selectedButton.active.background = Tex(new Color(0.7f, 0.52f, 0.22f));
            _selectedButton.normal.textColor = Gold;
            _selectedButton.onNormal.textColor = Gold;
            _selectedButton.hover.textColor = Gold;
            _selectedButton.active.textColor = Gold;

            // Only the backgrounds change; the text colours come from the base button style.
            _dangerButton = new GUIStyle(_skin.button);
            Texture2D danger = Tex(new Color(0.34f, 0.12f, 0.09f));
            _dangerButton.normal.background = danger;
            _dangerButton.onNormal.background = danger;
            _dangerButton.hover.background = Tex(new Color(0.48f, 0.16f, 0.1f));
            _dangerButton.active.background = Tex(new Color(0.58f, 0.2f, 0.11f));

            _centeredSmall = new GUIStyle(_skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };

            return _skin;
        }

        // A system font that actually holds the script — present on a player machine as long
        // as the related language is installed. Null when the font should be left as it is,
        // or when the machine has none; the caller keeps the game font then
        private static Font _nonLatinFont;
        /// <summary>
        /// The font is cached per language name, so switching back and forth between two languages
        /// creates a new font on each switch.
        /// </summary>
        private static string _nonLatinFontLanguage;

        private static Font NonLatinFont()
        {
            // Checked before the cache, so a Latin-script language always keeps the game font even
            // if a system font was made earlier.
            if (!InnangardLocalization.NeedsNonLatinFont)
            {
                return null;
            }

            string language = InnangardLocalization.Language;
            if (_nonLatinFont != null && _nonLatinFontLanguage == language)
            {
                return _nonLatinFont;
            }

            _nonLatinFontLanguage = language;
            // Cleared before the attempt, so if creation fails the cache still holds the failed
            // language and no stale font from another one.
            _nonLatinFont = null;
            try
            {
                // Unity uses the first name in the list that is installed on the machine. 16 is
                // the base size the dynamic font is created at.
                Font font = Font.CreateDynamicFontFromOSFont(FontCandidates(language), 16);
                if (font != null)
                {
                    font.hideFlags = HideFlags.HideAndDontSave;
                    _nonLatinFont = font;
                    Jotunn.Logger.LogInfo("Innangard[lang]: system font for " + language + ": " + font.name);
                }
                else
                {
                    Jotunn.Logger.LogWarning("Innangard[lang]: no system font found for " + language +
                                             "; the panels may be unreadable.");
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Innangard[lang]: system font not created: " + e.Message);
            }

            return _nonLatinFont;
        }

        // Installed wherever the matching language pack is
        private static string[] FontCandidates(string language)
        {
            switch (language)
            {
                case "Chinese":
                    return new[] { "Microsoft YaHei", "SimHei", "SimSun", "Noto Sans CJK SC",
                        "Source Han Sans SC", "PingFang SC", "Arial Unicode MS" };
                case "Chinese_Trad":
                    return new[] { "Microsoft JhengHei", "PMingLiU", "MingLiU", "Noto Sans CJK TC",
                        "Source Han Sans TC", "PingFang TC", "Arial Unicode MS" };
                case "Japanese":
                    return new[] { "Yu Gothic", "Meiryo", "MS Gothic", "Noto Sans CJK JP",
                        "Source Han Sans JP", "Hiragino Sans", "Arial Unicode MS" };
                case "Korean":
                    return new[] { "Malgun Gothic", "Gulim", "Batang", "Noto Sans CJK KR",
                        "Source Han Sans KR", "Apple SD Gothic Neo", "Arial Unicode MS" };
                // Any language without its own entry gets general Latin and Unicode faces.
                default:
                    return new[] { "Segoe UI", "Tahoma", "Verdana", "Arial", "DejaVu Sans",
                        "Liberation Sans", "Noto Sans", "Helvetica" };
            }
        }

        private static Texture2D Tex(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // A 1x1 texture stretched to fill the style's area, giving a solid colour.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
