/*
 * Adds a "Friend Lobby" button to the game's main menu by cloning one of the menu's own buttons,
 * so the new button matches their look, and wires its click to toggle the lobby browser window.
 * EnsureButton is safe to call repeatedly. It creates or reuses the clone once, then on each call
 * keeps it at the top of the button column. In a layout group this means making it the first
 * sibling. Otherwise it is placed one button-spacing above the highest active button, using that
 * button's anchors and size.
 */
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
        /// Unity's null check treats a destroyed object as null, so a rebuilt menu leads to a new
        /// clone or to reuse of an existing one found by name.
        /// </summary>
        private static GameObject _injectedButton;

        /// <summary>
        /// Does nothing unless the main menu panel is active, so a clone is never made from a
        /// hidden menu.
        /// </summary>
        public static void EnsureButton(MenuUI menu)
        {
            if (menu == null || menu.mainUi == null || !menu.mainUi.activeInHierarchy)
            {
                return;
            }

            if (_injectedButton == null)
            {
                CreateButton(menu);
            }

            if (_injectedButton != null)
            {
                EnsureTopPosition();
            }
        }

        private static void CreateButton(MenuUI menu)
        {
            Button template = FindTemplateButton(menu.mainUi);
            if (template == null)
            {
                return;
            }

            Transform parent = template.transform.parent;
            // Reuses a button with the same name that is already under the parent, so repeated
            // calls never add a duplicate.
            Transform existing = parent.Find(ButtonObjectName);
            if (existing != null)
            {
                _injectedButton = existing.gameObject;
                return;
            }

            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
            clone.name = ButtonObjectName;
            clone.SetActive(true);

            TMP_Text label = clone.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = "Friend Lobby";
            }

            Button button = clone.GetComponent<Button>();
            if (button != null)
            {
                // Replacing the click event removes every listener copied from the template, so
                // the clone only toggles the browser window.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => LobbyBrowserUI.Toggle());
            }

            _injectedButton = clone;
            EnsureTopPosition();
        }

        private static void EnsureTopPosition()
        {
            if (_injectedButton == null || _injectedButton.transform.parent == null)
            {
                return;
            }

            Transform parent = _injectedButton.transform.parent;
            // Inside a layout group only the sibling order is changed, because the layout controls
            // the position.
            if (parent.GetComponent<LayoutGroup>() != null)
            {
                if (_injectedButton.transform.GetSiblingIndex() != 0)
                {
                    _injectedButton.transform.SetAsFirstSibling();
                }

                return;
            }

            var buttonYPositions = new List<float>();
            RectTransform topChildRect = null;
            float topChildY = float.MinValue;

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.gameObject == _injectedButton
                    || !child.gameObject.activeInHierarchy
                    || child.GetComponent<Button>() == null)
                {
                    continue;
                }

                RectTransform childRect = child as RectTransform;
                if (childRect == null)
                {
                    continue;
                }

                buttonYPositions.Add(childRect.anchoredPosition.y);
                if (childRect.anchoredPosition.y > topChildY)
                {
                    topChildY = childRect.anchoredPosition.y;
                    topChildRect = childRect;
                }
            }

            var injectedRect = _injectedButton.transform as RectTransform;
            if (injectedRect == null || topChildRect == null)
            {
                return;
            }

            // Default step: the button's own height plus 8, or 62 when the rect is not yet sized
            // (10 pixels or less).
            float buttonHeight = injectedRect.rect.height > 10f ? injectedRect.rect.height + 8f : 62f;

            if (buttonYPositions.Count >= 2)
            {
                buttonYPositions.Sort((a, b) => b.CompareTo(a));
                // Uses the gap between the two highest buttons when it is between 20 and 150. For
                // example, buttons at y = 100, 30 and -40 give a spacing of 70, so the clone goes
                // to y = 170.
                float spacing = buttonYPositions[0] - buttonYPositions[1];
                if (spacing > 20f && spacing < 150f)
                {
                    buttonHeight = spacing;
                }
            }

            float newY = topChildY + buttonHeight;
            // Writes the rect only when the clone is more than 1 pixel off in x or y, so settled
            // frames change nothing.
            if (Mathf.Abs(injectedRect.anchoredPosition.y - newY) > 1f
                || Mathf.Abs(injectedRect.anchoredPosition.x - topChildRect.anchoredPosition.x) > 1f)
            {
                // Copying anchors, pivot and size from the top button makes its anchoredPosition
                // values comparable with the clone's.
                injectedRect.anchorMin = topChildRect.anchorMin;
                injectedRect.anchorMax = topChildRect.anchorMax;
                injectedRect.pivot = topChildRect.pivot;
                injectedRect.sizeDelta = topChildRect.sizeDelta;
                injectedRect.anchoredPosition = new Vector2(topChildRect.anchoredPosition.x, newY);
            }
        }

        /// <summary>
        /// Prefers a button labelled "Host Lobby" or "Settings", ignoring case. Otherwise it
        /// returns the first button with a non-empty label and no input field inside. It skips the
        /// injected button so the clone is never used as its own template, and it returns null when
        /// nothing qualifies.
        /// </summary>
        private static Button FindTemplateButton(GameObject mainUi)
        {
            Button fallback = null;
            Button[] buttons = mainUi.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || button.gameObject.name == ButtonObjectName)
                {
                    continue;
                }

                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                string text = label != null ? label.text.Trim() : string.Empty;
                if (string.Equals(text, "Host Lobby", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "Settings", System.StringComparison.OrdinalIgnoreCase))
                {
                    return button;
                }

                if (fallback == null && !string.IsNullOrEmpty(text) && button.GetComponentInChildren<TMP_InputField>(true) == null)
                {
                    fallback = button;
                }
            }

            return fallback;
        }
    }
}
