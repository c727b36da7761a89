/*
 * Keeps a single text label on the front custom GUI layer, placed 70 units below the screen
 * centre. Show builds the label through Ensure on first use, then updates its text and activates
 * it. Hide only deactivates the label, while Destroy removes it and clears both references so that
 * the next Show builds a fresh one.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterHoe.UI;

internal sealed class Readout
{
    private static readonly Vector2 Offset = new Vector2(0f, -70f);

    private GameObject _object;
    private Text _text;

    public void Show(string text)
    {
        // If the GUI layer or manager does not exist yet, Show does nothing and a later call tries
        // again.
        if (!Ensure())
        {
            return;
        }

        // Text and active state are assigned only when they change, which avoids needless UI
        // updates on repeated calls.
        if (_text.text != text)
        {
            _text.text = text;
        }

        if (!_object.activeSelf)
        {
            _object.SetActive(true);
        }
    }

    public void Hide()
    {
        if (_object != null && _object.activeSelf)
        {
            _object.SetActive(false);
        }
    }

    public void Destroy()
    {
        if (_object != null)
        {
            Object.Destroy(_object);
        }

        _object = null;
        _text = null;
    }

    private bool Ensure()
    {
        if (_object != null)
        {
            return true;
        }

        if (GUIManager.CustomGUIFront == null || GUIManager.Instance == null)
        {
            return false;
        }

        _object = GUIManager.Instance.CreateText(
            text:          "",
            parent:        GUIManager.CustomGUIFront.transform,
            anchorMin:     new Vector2(0.5f, 0.5f),
            anchorMax:     new Vector2(0.5f, 0.5f),
            position:      Offset,
            font:          GUIManager.Instance.AveriaSerifBold,
            fontSize:      18,
            color:         Color.white,
            outline:       true,
            outlineColor:  new Color(0f, 0f, 0f, 0.9f),
            width:         500f,
            height:        90f,
            addContentSizeFitter: false);
        _object.name = "BetterHoe_Readout";
        _text = _object.GetComponent<Text>();
        _text.alignment = TextAnchor.UpperCenter;
        // Rich text is enabled so callers can pass markup tags inside the string.
        _text.supportRichText = true;
        _text.raycastTarget = false;
        // The label starts hidden, and Show activates it only after its text has been set.
        _object.SetActive(false);
        return true;
    }
}
