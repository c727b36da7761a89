/*
 * Stand-in for Jotunn's GUI manager: the root that mods put their GUI under, the game's fonts,
 * and CreateText, which builds a GameObject with a Text. Nothing is laid out here, so
 * CreateText's content size fitter is left out. The game's GUI doesn't load here, so the host
 * makes the root with the stand-in-only GUIManager.Instance.CreateCustomGUI().
 */
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Null until the game's GUI exists.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        /// <summary>Stand-in only: the game's GUI exists; makes CustomGUIFront.</summary>
        public void CreateCustomGUI()
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            var textObject = new GameObject("Text", typeof(RectTransform));
            var rect = textObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var label = textObject.AddComponent<Text>();
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            if (outline)
            {
                textObject.AddComponent<Outline>().effectColor = outlineColor;
            }
            return textObject;
        }
    }
}
