/*
 * Adds a "Friend Lobby" button to the main menu by cloning an existing menu button, relabelling it
 * and rewiring its click to LobbyBrowserUI.Toggle. EnsureButton can be called repeatedly: it
 * creates or re-finds the button only when the stored reference is missing, then runs
 * EnsureTopPosition. That method puts the button above the others, either by sibling order under a
 * LayoutGroup or by computing an anchored position from the other buttons.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyBrowser
{
    internal static class MenuButtonInjector
    {
        private const string ButtonObjectName = "FriendLobbyButton";
        /// <summary>
        /// A destroyed button compares equal to null under Unity's overload, which makes
        /// EnsureButton run CreateButton again.
        /// </summary>
        private static GameObject _injectedButton;

        public static void EnsureButton(MenuUI menu)
        {
            if (menu == null || menu.mainUi == null || !menu.mainUi.activeInHierarchy)
                return;

            if (_injectedButton == null)
                CreateButton(menu);

            if (_injectedButton != null)
                EnsureTopPosition();
        }

        private static void CreateButton(MenuUI menu)
        {
            Button source = FindTemplateButton(menu.mainUi);
            if (source == null)
                return;

            // Reuses a sibling already carrying this name, so losing the reference does not
            // produce a second copy.
            Transform existing = source.transform.parent.Find(ButtonObjectName);
            if (existing != null)
            {
                _injectedButton = existing.gameObject;
                return;
            }

            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
            copy.name = ButtonObjectName;
            copy.SetActive(true);

            TMP_Text label = copy.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
                label.text = "Friend Lobby";

            Button button = copy.GetComponent<Button>();
            if (button != null)
            {
                // Replacing the whole event drops every listener copied from the template, so a
                // click only toggles the browser.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => LobbyBrowserUI.Toggle());
            }

            _injectedButton = copy;
            EnsureTopPosition();
        }

        /// <summary>
        /// Under a LayoutGroup, making the button the first sibling is enough to put it first in
        /// layout order. Otherwise the button is placed one gap above the highest active sibling
        /// button. The gap is the height of the spacing between the two highest buttons when that
        /// falls between 20 and 150. Failing that, it is the button's own height plus 8, or 62 if
        /// that height is 10 or less. Buttons at y 100, 30 and -40, for example, give a spacing of
        /// 70 and a target y of 170.
        /// </summary>
        private static void EnsureTopPosition()
        {
            if (_injectedButton == null || _injectedButton.transform.parent == null)
                return;

            Transform parent = _injectedButton.transform.parent;
            if (parent.GetComponent<LayoutGroup>() != null)
            {
                if (_injectedButton.transform.GetSiblingIndex() != 0)
                    _injectedButton.transform.SetAsFirstSibling();
                return;
            }

            List<float> buttonYs = new List<float>();
            RectTransform topmostRect = null;
            float topmostY = float.MinValue;

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform t = parent.GetChild(i);
                if (t.gameObject == _injectedButton || !t.gameObject.activeInHierarchy)
                    continue;
                if (t.GetComponent<Button>() == null)
                    continue;

                RectTransform rt = t as RectTransform;
                if (rt == null)
                    continue;

                buttonYs.Add(rt.anchoredPosition.y);
                if (rt.anchoredPosition.y > topmostY)
                {
                    topmostY = rt.anchoredPosition.y;
                    topmostRect = rt;
                }
            }

            RectTransform rect = _injectedButton.transform as RectTransform;
            if (rect == null || topmostRect == null)
                return;

            float gap = rect.rect.height > 10f ? rect.rect.height + 8f : 62f;
            
            if (buttonYs.Count >= 2)
            {
                buttonYs.Sort((a, b) => b.CompareTo(a));
                float spacing = buttonYs[0] - buttonYs[1];
                if (spacing > 20f && spacing < 150f)
                    gap = spacing;
            }

            float targetY = topmostY + gap;
            // The button is only moved when it is more than 1 px off in x or y. It copies anchors,
            // pivot and size from the top button so it lines up with that button.
            if (Mathf.Abs(rect.anchoredPosition.y - targetY) > 1f || Mathf.Abs(rect.anchoredPosition.x - topmostRect.anchoredPosition.x) > 1f)
            {
                rect.anchorMin = topmostRect.anchorMin;
                rect.anchorMax = topmostRect.anchorMax;
                rect.pivot = topmostRect.pivot;
                rect.sizeDelta = topmostRect.sizeDelta;
                rect.anchoredPosition = new Vector2(topmostRect.anchoredPosition.x, targetY);
            }
        }

        /// <summary>
        /// Searches inactive children too. It prefers the first button labelled "Host Lobby" or
        /// "Settings", trimmed and case-insensitive. Otherwise it takes the first button with a
        /// non-empty label and no input field, and returns null when there is none.
        /// </summary>
        private static Button FindTemplateButton(GameObject mainUi)
        {
            Button firstNormal = null;
            Button[] buttons = mainUi.GetComponentsInChildren<Button>(true);

            foreach (Button b in buttons)
            {
                if (b == null || b.gameObject.name == ButtonObjectName)
                    continue;

                TMP_Text txt = b.GetComponentInChildren<TMP_Text>(true);
                string label = txt != null ? txt.text.Trim() : string.Empty;

                if (string.Equals(label, "Host Lobby", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(label, "Settings", StringComparison.OrdinalIgnoreCase))
                    return b;

                if (firstNormal == null && !string.IsNullOrEmpty(label) &&
                    b.GetComponentInChildren<TMP_InputField>(true) == null)
                    firstNormal = b;
            }

            return firstNormal;
        }
    }
}
