/*
 * Runs an in-match panel for moving gold to living teammates. OnUpdate ticks GoldTransfer, closes
 * the panel outside a match, keeps the cursor free while the panel is open, and toggles it on the
 * configured key when chat and the keybind hub aren't using input. Draw paints an opener button on
 * the inventory screen and the window. DrawWindow builds one row per teammate: GIVE goes through
 * Give, which takes coins, sends them via GoldTransfer and refunds on failure, and DROP goes
 * through DropFor, which takes coins and drops them on the ground. An even split reuses Give for
 * every reachable teammate. Status text from these paths and from GoldTransfer.Notice is shown for
 * 3 seconds.
 */
using System.Collections.Generic;
using System.Text;
using MuckModsShared;
using UnityEngine;

namespace LobbyBrowser;

internal static class GoldShare
{
    /// <summary>
    /// A fixed window id for GUI.Window, taken from a constant string's hash so it is the same on
    /// every call.
    /// </summary>
    private static readonly int WindowId = "LobbyBrowserGoldShare".GetHashCode();

    private static bool _open;
    /// <summary>
    /// Records that this class unlocked the cursor, so it only relocks a cursor it unlocked itself.
    /// </summary>
    private static bool _cursorForced;
    private static Rect _rect;
    private static string _amountText = "10";
    private static string _status;
    private static float _statusUntil;
    /// <summary>
    /// Copied from _status only during Repaint in Draw, so the expiry check is done there and
    /// DrawWindow just prints the copy.
    /// </summary>
    private static string _statusShown = string.Empty;

    private static GUIStyle _bigNumber;
    private static GUIStyle _coinCaption;
    private static GUIStyle _avatarLetter;
    private static GUIStyle _splitStyle;
    private static GUIStyle _quickActive;

    public static bool IsOpen => _open;

    /// <summary>
    /// Runs on first use of the class and routes GoldTransfer notices into the panel's status line.
    /// </summary>
    static GoldShare()
    {
        GoldTransfer.Notice += SetStatus;
    }

    private static readonly Color[] MateColors =
    {
        new Color32(0x57, 0xD4, 0xC1, 255),
        new Color32(0x7F, 0xA8, 0xFF, 255),
        new Color32(0xF5, 0x9E, 0x5B, 255),
        new Color32(0xF2, 0x7B, 0xB0, 255),
        new Color32(0x8B, 0xD4, 0x6A, 255),
        new Color32(0xB4, 0x8C, 0xFF, 255),
    };

    /// <summary>
    /// Needs all three singletons; a false result both closes the panel in OnUpdate and skips
    /// drawing in Draw.
    /// </summary>
    private static bool InGame() =>
        GameManager.instance != null && InventoryUI.Instance != null && PlayerMovement.Instance != null;

    /// <summary>
    /// The inventory counts as open only when its backdrop object is active in the hierarchy.
    /// </summary>
    private static bool InventoryOpen() =>
        InventoryUI.Instance != null && InventoryUI.Instance.backDrop != null &&
        InventoryUI.Instance.backDrop.activeInHierarchy;

    public static void Toggle()
    {
        // Every open places the panel again: 30 px from the right edge, vertically centred but at
        // least 20 px from the top. For example, on 1920×1080 this gives x = 1410 and y = 260.
        // Draw then replaces the height.
        _open = !_open;
        if (_open)
        {
            const float panelWidth = 480f;
            const float panelHeight = 560f;
            _rect = new Rect(Screen.width - panelWidth - 30f, Mathf.Max(20f, (Screen.height - panelHeight) * 0.5f),
                panelWidth, panelHeight);
        }
    }

    public static void Close()
    {
        _open = false;
        // Calls MaintainCursor right away so the cursor is handed back on the same call, not on
        // the next update.
        MaintainCursor();
    }

    public static void OnUpdate()
    {
        // Transfers are ticked every frame, whether or not a match is running or the panel is
        // open.
        GoldTransfer.Tick();

        if (!InGame())
        {
            _open = false;
        }

        MaintainCursor();

        // The hotkey is ignored while chat is being typed, so typing the key letter doesn't toggle
        // the panel.
        if (!InGame() || (ChatBox.Instance != null && ChatBox.Instance.typing))
        {
            return;
        }

        if (KeybindHub.IsOpen || KeybindHub.IsCapturing())
        {
            return;
        }

        // Setting the key to KeyCode.None turns the hotkey off; the inventory button still works.
        if (Plugin.GoldShareKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.GoldShareKey.Value))
        {
            Toggle();
        }
    }

    // When the panel closes, the cursor is only locked again if neither the inventory nor the hub
    // still needs the mouse.
    private static void MaintainCursor()
    {
        bool inventoryUp = InventoryUI.Instance != null;
        // While the panel is open, the cursor is freed and the camera locked again on every frame.
        if (_open && inventoryUp)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            OtherInput.lockCamera = true;
            _cursorForced = true;
        }
        else if (_cursorForced)
        {
            _cursorForced = false;
            // _cursorForced is cleared first, so this relock runs at most once per close.
            if (inventoryUp && !InventoryOpen() && !KeybindHub.IsOpen)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
                OtherInput.lockCamera = false;
            }
        }
    }

    /// <summary>
    /// Leaves out the local player and any teammate who is dead, disconnected or inactive. Returns
    /// an empty list, never null, when player data or the local client is missing.
    /// </summary>
    private static List<PlayerManager> AliveTeammates()
    {
        var list = new List<PlayerManager>();
        if (GameManager.players == null || LocalClient.instance == null)
        {
            return list;
        }

        var myId = LocalClient.instance.myId;
        foreach (var kvp in GameManager.players)
        {
            var pm = kvp.Value;
            if (pm != null && pm.id != myId && !pm.dead && !pm.disconnected && pm.gameObject.activeInHierarchy)
            {
                list.Add(pm);
            }
        }

        return list;
    }

    /// <summary>
    /// Reads 0 when there is no inventory, which makes every amount clamp to zero.
    /// </summary>
    private static int MyGold() => InventoryUI.Instance != null ? InventoryUI.Instance.GetMoney() : 0;

    /// <summary>
    /// Logs the reason, shows the player-facing text and returns Failed, so each check in Give
    /// fails with one line.
    /// </summary>
    private static SendResult Abort(string log, string status)
    {
        GoldTransfer.Warn($"give aborted: {log}");
        SetStatus(status);
        return SendResult.Failed;
    }

    /// <summary>
    /// The checks run in order: target present, coin item found, amount clamped to own gold, target
    /// reachable. Only after all of them are coins taken from the inventory and sent, so an earlier
    /// failure takes nothing.
    /// </summary>
    private static SendResult Give(PlayerManager pm, int amount, bool announce)
    {
        if (pm == null)
        {
            return Abort("teammate gone", "That teammate is gone.");
        }

        GoldTransfer.Log($"give {amount} -> {pm.username} (pid {pm.id}): host={GoldTransfer.IsHost} " +
                         $"route={GoldTransfer.Route(pm.id) ?? "none"} myGold={MyGold()} ItemManager " +
                         GoldTransfer.ItemManagerState());

        if (GoldTransfer.FindCoinItem() == null)
        {
            return Abort("coin item not found, ItemManager " + GoldTransfer.ItemManagerState(),
                "Gold Share can't find the coin item. See the BepInEx log.");
        }

        // For example, asking for 100 with 40 gold gives 40; with 0 gold it aborts.
        amount = Mathf.Min(amount, MyGold());
        if (amount <= 0)
        {
            return Abort("no gold", "You have no gold.");
        }

        if (!GoldTransfer.CanReach(pm.id))
        {
            return Abort("teammate not reachable",
                $"{pm.username} needs LobbyBrowser, or a host with it. Use DROP.");
        }

        // `error` holds text that goes into both the log and the status message when the coins
        // can't be removed.
        if (!GoldTransfer.TakeCoins(amount, out var error))
        {
            return Abort("couldn't take coins: " + error, "Couldn't take your gold: " + error + ".");
        }

        // Pending goes back to the caller unchanged; the panel's nameplate shows
        // GoldTransfer.PendingTo for that teammate while it lasts.
        var result = GoldTransfer.Send(pm, amount);
        if (result == SendResult.Failed)
        {
            // Nothing left our hands, so hold it rather than stranding it between inventories.
            GoldTransfer.RefundToMe(amount, "send to " + pm.username + " failed");
            SetStatus($"Couldn't send gold to {pm.username}. It was returned.");
            return result;
        }

        // For a remote teammate this is only a delivery report, not proof they have the gold.
        if (result == SendResult.Delivered)
        {
            GoldTransfer.SetResult(pm.id, $"Sent {amount} gold");
        }

        // Only single gives announce here; the split passes false and sends one summary message
        // instead.
        if (announce && Plugin.GoldShareAnnounce.Value)
        {
            ClientSend.SendChatMessage($"gave {amount} gold to {pm.username}");
        }

        return result;
    }

    private static void DropFor(PlayerManager pm, int amount)
    {
        // The coin item and a clamped amount are computed before the null check, so the abort
        // message can say which of player, coin or amount was missing.
        var coin = GoldTransfer.FindCoinItem();
        amount = Mathf.Min(amount, MyGold());
        if (pm == null || coin == null || amount <= 0)
        {
            Abort($"drop: player {(pm != null ? "ok" : "gone")}, coin {(coin != null ? "ok" : "missing")}, " +
                  $"amount {amount}",
                coin == null ? "Gold Share can't find the coin item. See the BepInEx log." : "Nothing to drop.");
            return;
        }

        if (!GoldTransfer.TakeCoins(amount, out var error))
        {
            Abort("drop: couldn't take coins: " + error, "Couldn't take your gold: " + error + ".");
            return;
        }

        try
        {
            // Drops the coin stack at the local player's position; the teammate only gets it by
            // picking it up.
            ClientSend.DropItem(coin.id, amount);
        }
        catch (System.Exception ex)
        {
            GoldTransfer.Error("drop threw: " + ex);
            GoldTransfer.RefundToMe(amount, "drop failed");
            SetStatus("Couldn't drop the gold. It was returned.");
            return;
        }

        GoldTransfer.Log($"dropped {amount} gold at my feet for {pm.username} (pid {pm.id})");
        // The teammate's row shows this result even though nothing reached their inventory.
        GoldTransfer.SetResult(pm.id, $"Dropped {amount} at your feet");
        SetStatus($"Dropped {amount} gold at your feet for {pm.username}.");
    }

    private static void SetStatus(string text)
    {
        _status = text;
        // The message shows for 3 s of unscaled time and appears at the next Repaint.
        _statusUntil = Time.unscaledTime + 3f;
    }

    public static void Draw()
    {
        if (!InGame())
        {
            return;
        }

        OakTheme.EnsureInitialized();

        // A button to open or close the panel while the inventory is open.
        if (InventoryOpen())
        {
            // When closed, the label includes the hotkey name in upper case.
            string label = _open
                ? "CLOSE GOLD SHARE"
                : "GOLD SHARE · " + Plugin.GoldShareKey.Value.ToString().ToUpperInvariant();
            // The button sits 178 px in from the right edge and about 10.5% of the screen height
            // plus 42 px from the top.
            if (GUI.Button(new Rect(Screen.width - 178f, Mathf.Round(Screen.height * 0.105f) + 42f, 158f, 34f),
                    label, MuckModsShared.Ob.Button))
            {
                Toggle();
            }
        }

        if (!_open)
        {
            return;
        }

        if (Event.current.type == EventType.Repaint)
        {
            _statusShown = Time.unscaledTime < _statusUntil ? _status ?? string.Empty : string.Empty;
            int rowCount = Mathf.Max(1, AliveTeammates().Count);
            // The height is 426 px plus 66 px per row, with at least one row, capped at the screen
            // height minus 40. For example, 3 teammates give 624, but a 600 px screen gives 560.
            _rect.height = Mathf.Min(Screen.height - 40f, 426f + rowCount * 66f);
        }

        // GUI.Window returns the dragged rect, so storing it keeps the panel where the player
        // moved it.
        _rect = GUI.Window(WindowId, _rect, DrawWindow, string.Empty, MuckModsShared.Ob.Window);
    }

    // ---- UI ----

    private static void EnsureLocalStyles()
    {
        // Styles are built once, on the first window draw; _bigNumber being set marks them all as
        // built.
        if (_bigNumber != null)
        {
            return;
        }

        _bigNumber = new GUIStyle(Ob.HudText(true, 32, TextAnchor.LowerLeft, FontStyle.Bold))
            { normal = { textColor = Ob.Text } };
        _coinCaption = new GUIStyle(Ob.Small) { normal = { textColor = Ob.Gold } };
        _avatarLetter = new GUIStyle(Ob.HudText(true, 17, TextAnchor.MiddleCenter, FontStyle.Bold));
        _quickActive = new GUIStyle(Ob.KeyCapActive) { fontSize = 14, margin = new RectOffset(3, 3, 0, 0) };
        _splitStyle = new GUIStyle(Ob.Ghost)
        {
            normal = { background = Ob.Outline(new Color(0f, 0f, 0f, 0f), Ob.Gold), textColor = Ob.Gold },
            hover = { background = Ob.Outline(new Color(0.91f, 0.70f, 0.29f, 0.12f), Ob.Gold), textColor = Ob.GoldBright },
            active = { background = Ob.Outline(new Color(0.91f, 0.70f, 0.29f, 0.20f), Ob.Gold), textColor = Ob.GoldBright },
            fontSize = 15
        };
    }

    // Stable per teammate, from a small palette.
    private static Color MateColor(string name)
    {
        // A multiply-by-31 hash over the characters, with the sign bit masked so the modulo is
        // never negative; the same name always gets the same colour. For example, "A" gives
        // 17·31+65 = 592, and 592 % 6 = 4, the fifth colour.
        int hash = 17;
        string text = name ?? string.Empty;
        for (int i = 0; i < text.Length; i++)
        {
            hash = hash * 31 + text[i];
        }

        return MateColors[(hash & 0x7FFFFFFF) % MateColors.Length];
    }

    // Drawn from a rect of its own, on whichever event happens, so the button paints on every repaint.
    private static bool ClickButton(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        var content = new GUIContent(text);
        var rect = GUILayoutUtility.GetRect(content, style, options);
        var ev = Event.current;
        // Hover requires GUI.enabled, so a disabled button neither highlights nor reacts to
        // clicks.
        bool hovering = GUI.enabled && rect.Contains(ev.mousePosition);

        if (ev.type == EventType.Repaint)
        {
            style.Draw(rect, content, hovering, hovering && Input.GetMouseButton(0), false, false);
            return false;
        }

        // Fires on mouse-down, not release, and consumes the event so no other control handles the
        // same click.
        if (hovering && ev.type == EventType.MouseDown && ev.button == 0)
        {
            ev.Use();
            GoldTransfer.Log("button clicked: " + text);
            return true;
        }

        return false;
    }

    private static void DrawWindow(int id)
    {
        EnsureLocalStyles();
        int gold = MyGold();
        var teammates = AliveTeammates();

        // A true result from the header closes the panel.
        if (Ob.Header("LobbyBrowser · " + Plugin.GoldShareKey.Value, "Gold Share",
                new System.Action[] { }))
        {
            _open = false;
        }

        GUILayout.BeginHorizontal();
        GUILayout.Space(22f);
        GUILayout.BeginVertical();
        GUILayout.Space(18f);

        // The card's rect is reserved on every event so the layout matches, but it is painted only
        // on Repaint.
        Rect coin = GUILayoutUtility.GetRect(10f, 66f, GUILayout.ExpandWidth(true), GUILayout.Height(66f));
        if (Event.current.type == EventType.Repaint)
        {
            GUI.DrawTexture(coin,
                Ob.Gradient(new Color(0.91f, 0.70f, 0.29f, 0.16f), new Color(0.91f, 0.70f, 0.29f, 0.03f)));
            Ob.Panel9(coin, Ob.Outline(new Color(0, 0, 0, 0), new Color(0.91f, 0.70f, 0.29f, 0.35f)));
            Rect marble = new Rect(coin.x + 16f, coin.y + 15f, 36f, 36f);
            Ob.Tint(marble, Ob.Ring(1f, 48), Ob.Gold);
            Ob.Tint(new Rect(marble.x + 7f, marble.y + 7f, 22f, 22f), Ob.Ring(1f, 3),
                new Color32(156, 116, 38, 255));
            GUI.Label(new Rect(coin.x + 66f, coin.y + 12f, 200f, 14f), "YOUR GOLD", _coinCaption);
            GUI.Label(new Rect(coin.x + 66f, coin.y + 26f, 260f, 34f), gold.ToString(), _bigNumber);
        }

        GUILayout.Space(16f);
        GUILayout.Label("AMOUNT", Ob.Small, GUILayout.Height(14f));
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal();
        // The field holds at most 6 characters and non-digits are stripped, so a parsed value is
        // at most 999999 and fits an int.
        _amountText = FilterDigits(GUILayout.TextField(_amountText, 6, Ob.Field,
            GUILayout.ExpandWidth(true), GUILayout.Height(44f)));
        foreach (int preset in new[] { 10, 50, 100 })
        {
            // A preset is highlighted only when the text matches it exactly, so "010" highlights
            // nothing.
            bool selected = _amountText == preset.ToString();
            if (GUILayout.Button(preset.ToString(), selected ? _quickActive : Ob.Button, GUILayout.Width(54f), GUILayout.Height(44f)))
            {
                _amountText = preset.ToString();
            }
        }

        bool allSelected = gold > 0 && _amountText == gold.ToString();
        if (GUILayout.Button("ALL", allSelected ? _quickActive : Ob.Button, GUILayout.Width(54f), GUILayout.Height(44f)))
        {
            // ALL copies the gold count at click time; if gold changes later, the text stays the
            // same.
            _amountText = gold.ToString();
        }

        GUILayout.EndHorizontal();

        // Empty or unparsable text gives 0, then the value is clamped to own gold. For example,
        // "100" with 40 gold gives 40, so the button labels show what will actually move.
        int amount = Mathf.Min(int.TryParse(_amountText, out int parsed) ? parsed : 0, gold);

        GUILayout.Space(16f);
        GUILayout.Label("TEAMMATES", Ob.Small, GUILayout.Height(14f));
        GUILayout.Space(8f);

        if (teammates.Count == 0)
        {
            GUILayout.BeginHorizontal(Ob.Row, GUILayout.Height(60f));
            GUILayout.Label("No teammates alive right now.", Ob.Muted, GUILayout.Height(40f));
            GUILayout.EndHorizontal();
        }

        Vector3 myPos = PlayerMovement.Instance.transform.position;
        var reachable = new List<PlayerManager>();
        foreach (var pm in teammates)
        {
            // A null route means the teammate can't receive gold and gets a DROP button. Route
            // "confirmed" shows only the distance; other route names are shown after it.
            string route = GoldTransfer.Route(pm.id);
            bool sendable = route != null;
            if (sendable)
            {
                reachable.Add(pm);
            }

            int pending = GoldTransfer.PendingTo(pm.id);
            string outcome = GoldTransfer.RecentResult(pm.id);
            int meters = Mathf.RoundToInt(Vector3.Distance(myPos, pm.transform.position));
            // Precedence: gold still pending, then the latest result, then the no-mod note, then
            // distance and route.
            string nameplate = pending > 0
                ? $"{meters} m · Sending {pending}…"
                : outcome.Length > 0 ? $"{meters} m · {outcome}"
                : !sendable ? "No mod on their side · DROP at your feet"
                : route == "confirmed" ? $"{meters} m" : $"{meters} m · {route}";

            var avatar = MateColor(pm.username);
            GUILayout.BeginHorizontal(Ob.Row, GUILayout.Height(60f));
            Rect avatarRect = GUILayoutUtility.GetRect(40f, 40f, GUILayout.Width(40f), GUILayout.Height(40f));
            if (Event.current.type == EventType.Repaint)
            {
                Ob.Panel9(avatarRect, Ob.Outline(new Color(avatar.r, avatar.g, avatar.b, 0.15f), avatar));
                _avatarLetter.normal.textColor = avatar;
                string initial = string.IsNullOrEmpty(pm.username) ? "?" : pm.username.Substring(0, 1).ToUpperInvariant();
                GUI.Label(avatarRect, initial, _avatarLetter);
            }

            GUILayout.Space(12f);
            GUILayout.BeginVertical();
            GUILayout.Label(pm.username, Ob.LabelStrong, GUILayout.Height(20f));
            GUILayout.Label(nameplate, sendable ? Ob.Small : Ob.Warning, GUILayout.Height(16f));
            GUILayout.EndVertical();

            GUILayout.FlexibleSpace();

            // GIVE and DROP are disabled while the amount is 0.
            GUI.enabled = amount > 0;
            if (sendable)
            {
                if (ClickButton(amount > 0 ? "GIVE " + amount : "GIVE", Ob.Primary,
                        GUILayout.Width(110f), GUILayout.Height(44f)))
                {
                    var result = Give(pm, amount, true);
                    // Give already records the per-teammate result; this sets the panel-wide
                    // status line.
                    if (result == SendResult.Delivered)
                    {
                        SetStatus($"Sent {amount} gold to {pm.username}.");
                    }
                    else if (result == SendResult.Pending)
                    {
                        SetStatus($"Sending {amount} gold to {pm.username}… waiting for them to confirm.");
                    }
                    // Failed: Give() has already reported it, and the gold is back in the backpack.
                }
            }
            else if (ClickButton(amount > 0 ? "DROP " + amount : "DROP", Ob.Ghost,
                         GUILayout.Width(110f), GUILayout.Height(44f)))
            {
                DropFor(pm, amount);
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        GUILayout.Space(10f);
        // The local player counts as one share and only reachable teammates are included; integer
        // division leaves the remainder with the giver. For example, 100 gold and 3 reachable
        // teammates give 25 each.
        int share = reachable.Count > 0 ? gold / (reachable.Count + 1) : 0;
        GUI.enabled = share > 0;
        if (ClickButton(share > 0 ? $"SPLIT EVENLY · {share} EACH" : "SPLIT EVENLY", _splitStyle,
                GUILayout.Height(48f)))
        {
            int delivered = 0;
            foreach (var pm in reachable)
            {
                // Each Give clamps again to the gold that is left. Pending counts as success here.
                if (Give(pm, share, false) != SendResult.Failed)
                {
                    delivered++;
                }
            }

            // If every give failed, no summary is shown and the last failing Give's status stays.
            if (delivered > 0)
            {
                if (Plugin.GoldShareAnnounce.Value)
                {
                    ClientSend.SendChatMessage($"split gold: {share} to each teammate");
                }

                SetStatus(
                    $"Split: {share} gold to {delivered} teammate{(delivered == 1 ? "" : "s")}.");
            }
        }

        GUI.enabled = true;

        GUILayout.Space(10f);
        GUILayout.Label("Gold goes straight into their inventory, or comes back to you.", Ob.Muted, GUILayout.Height(18f));
        GUILayout.Label(_statusShown, Ob.Status, GUILayout.Height(34f));

        GUILayout.Space(12f);
        GUILayout.EndVertical();
        GUILayout.Space(22f);
        GUILayout.EndHorizontal();

        // Only the top 72 px across the full width act as the drag handle, so dragging elsewhere
        // doesn't move the window.
        GUI.DragWindow(new Rect(0f, 0f, 10000f, 72f));
    }

    /// <summary>
    /// Keeps only characters for which char.IsDigit is true and treats null as empty; empty text
    /// later parses to an amount of 0.
    /// </summary>
    private static string FilterDigits(string s)
    {
        var sb = new StringBuilder();
        string src = s ?? string.Empty;
        for (int i = 0; i < src.Length; i++)
        {
            if (char.IsDigit(src[i]))
            {
                sb.Append(src[i]);
            }
        }

        return sb.ToString();
    }
}
