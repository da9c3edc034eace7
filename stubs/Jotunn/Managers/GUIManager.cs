// Stand-in for Jotunn.Managers.GUIManager: the mods' GUI canvases and builders of plain UI objects (placeholder fonts, colours, no sprites).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        private static int _inputBlocks;

        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        public static GameObject CustomGUIFront { get; private set; }

        public static GameObject CustomGUIBack { get; private set; }

        // The host raises this through CreateCustomGUI whenever a scene's GUI is set up.
        public static event Action OnCustomGUIAvailable;

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        public Color ValheimBeige { get; } = new Color(0.996f, 0.878f, 0.659f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.926f, 0.645f, 0.34f, 1f),
            highlightedColor = new Color(1f, 0.786f, 0.088f, 1f),
            pressedColor = new Color(0.838f, 0.647f, 0.031f, 1f),
            selectedColor = new Color(1f, 0.786f, 0.088f, 1f),
            disabledColor = new Color(0.784f, 0.784f, 0.784f, 0.502f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        public Font AveriaSerifBold { get; } = Font.CreateDynamicFontFromOSFont(new[] { "AveriaSerifLibre-Bold" }, 16);

        // Game input stays blocked while any window that asked for it is open.
        public static void BlockInput(bool block)
        {
            _inputBlocks = Math.Max(0, _inputBlocks + (block ? 1 : -1));
        }

        // Makes fresh front and back canvases under the game's GUI root and tells the mods.
        public void CreateCustomGUI(Transform guiRoot)
        {
            if (CustomGUIFront != null)
            {
                UnityEngine.Object.Destroy(CustomGUIFront);
            }
            if (CustomGUIBack != null)
            {
                UnityEngine.Object.Destroy(CustomGUIBack);
            }
            CustomGUIBack = MakeCanvas("CustomGUIBack", guiRoot, 0);
            CustomGUIFront = MakeCanvas("CustomGUIFront", guiRoot, 1);
            OnCustomGUIAvailable?.Invoke();
        }

        // The game's sprite atlas is not there in the stand-in, so no sprite is found.
        public Sprite GetSprite(string spriteName) => null;

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored here and the image has no sprite. Jotunn gives the
            // panel the game's wood sprite and, when draggable is true, a drag handler.
            GameObject panel = Place("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject button = Place("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = button.AddComponent<Image>();
            button.AddComponent<Button>().targetGraphic = image;
            Text label = Label("Text", button.transform, text, AveriaSerifBold, 16, ValheimOrange);
            label.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "text",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject field = Place("InputField", parent, anchorMin, anchorMax, position, width, height);
            Image image = field.AddComponent<Image>();
            InputField input = field.AddComponent<InputField>();
            input.targetGraphic = image;
            Text placeholder = Label("Placeholder", field.transform, placeholderText, AveriaSerifBold, fontSize, new Color(0.5f, 0.5f, 0.5f, 1f));
            Text typed = Label("Text", field.transform, string.Empty, AveriaSerifBold, fontSize, Color.white);
            typed.supportRichText = false;
            input.placeholder = placeholder;
            input.textComponent = typed;
            input.contentType = contentType;
            return field;
        }

        // Only a vertical scrollbar is made (no caller asks for a horizontal one).
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            GameObject view = Place("Scroll View", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            ScrollRect scroll = view.AddComponent<ScrollRect>();
            GameObject viewport = Place("Viewport", view.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            viewport.AddComponent<Image>();
            viewport.AddComponent<Mask>();
            GameObject content = Place("Content", viewport.transform, new Vector2(0f, 1f), Vector2.one, Vector2.zero, 0f, height);
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            if (showVerticalScrollbar)
            {
                float barWidth = handleSize + 2f * handleDistanceToBorder;
                GameObject bar = Place("Scrollbar Vertical", view.transform, new Vector2(1f, 0f), Vector2.one,
                    new Vector2(-barWidth / 2f, 0f), barWidth, 0f);
                bar.AddComponent<Image>().color = slidingAreaBackgroundColor;
                GameObject handle = Place("Handle", bar.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
                Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                scrollbar.targetGraphic = handle.AddComponent<Image>();
                scrollbar.colors = handleColors;
                scroll.verticalScrollbar = scrollbar;
            }
            return view;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            GameObject made = Place("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = made.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            // The outline and outlineColor arguments are ignored here. Jotunn adds an Outline
            // component in that colour when outline is true.
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = made.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return made;
        }

        private static GameObject MakeCanvas(string name, Transform guiRoot, int sortingOrder)
        {
            GameObject made = Place(name, guiRoot, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            made.AddComponent<Canvas>().sortingOrder = sortingOrder;
            return made;
        }

        private static GameObject Place(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var made = new GameObject(name, typeof(RectTransform));
            made.transform.SetParent(parent, false);
            var rect = (RectTransform)made.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return made;
        }

        // A text child filling its parent.
        private static Text Label(string name, Transform parent, string text, Font font, int fontSize, Color color)
        {
            GameObject made = Place(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            Text label = made.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return label;
        }
    }
}
