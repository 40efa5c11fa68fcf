using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MuckModsShared;

namespace LobbyBrowser
{
    // Gift gold to anyone in the lobby.
    //
    // Gifts travel through Steam lobby member data. Every client running this mod
    // publishes the gifts it still waits on, plus the acks and nacks it owes; every
    // client reads every member and acts on the gifts addressed to it. A host spawns
    // coins for any player directly; a guest either posts to a target that runs the
    // mod, or has a host running the mod relay the gift.
    //
    // A gift unanswered for 25s is marked cancelled, so its target won't take it
    // late. The sender refunds on a nack, 5s after cancelling once the handler has
    // left the lobby, and 30s after cancelling in any case.
    [HarmonyPatch]
    internal static class GoldSharePatches
    {
        // Escape goes to the shared keybind popup first, then closes the panel,
        // and only pauses the game when neither is open.
        [HarmonyPatch(typeof(OtherInput), "Pause")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool PausePrefix()
        {
            if (KeybindHub.TryConsumeEscape()) return false;
            if (GoldShare.IsOpen)
            {
                GoldShare.Close();
                return false;
            }
            return true;
        }

        // While the panel or the keybind popup is open, hotbar input is ignored.
        [HarmonyPatch(typeof(Hotbar), "Update")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool HotbarUpdatePrefix()
        {
            return !GoldShare.IsOpen && !KeybindHub.IsOpen;
        }

        // UpdateHotbar only runs then when the mouse wheel isn't being scrolled.
        [HarmonyPatch(typeof(Hotbar), nameof(Hotbar.UpdateHotbar))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool HotbarUpdateHotbarPrefix()
        {
            return (!GoldShare.IsOpen && !KeybindHub.IsOpen)
                || Mathf.Abs(Input.mouseScrollDelta.y) <= 0.001f;
        }

        // While the panel is open a click must not also land in the world behind it.
        [HarmonyPatch(typeof(UseInventory), nameof(UseInventory.Use))]
        [HarmonyPrefix]
        private static bool UsePrefix()
        {
            return !GoldShare.IsOpen && !KeybindHub.IsOpen;
        }

        // The keybind popup and the panel both block building the same way.
        [HarmonyPatch(typeof(BuildManager), "RequestBuildItem")]
        [HarmonyPrefix]
        private static bool BuildPrefix()
        {
            return !GoldShare.IsOpen && !KeybindHub.IsOpen;
        }
    }

    internal static class GoldTransfer
    {
        // Only the gifts still in the outbox are published, together with the
        // most recent answers.
        private const string Key = "lb.gold";
        private const string CoinName = "Coin";
        private const float CancelAfter = 25f;
        private const float RefundIfGoneAfter = 5f;
        private const float RefundAnywayAfter = 30f;
        private const int MaxAnswers = 40;

        private static float _nextPublish;
        private static float _nextPoll;
        private static ulong _lastLobby;
        private static GameManager _lastGame;
        private static bool _selfTestDone;
        private static bool _dirty = true;
        private static int _hostPid = -1;

        private sealed class Gift
        {
            public int Seq;
            public int Target;      // pid the gold is for
            public int Handler;     // pid of the lobby member who spawns it
            public int Amount;
            public string Name;
            public float SentAt;
            public bool Cancelled;
            public float CancelledAt;
        }

        private static readonly List<Gift> Outbox = new List<Gift>();
        private static readonly List<string> Acks = new List<string>();
        private static readonly List<string> Nacks = new List<string>();
        // "senderPid:seq" gifts already acted on once, so one that stays in the
        // lobby for a while afterwards is ignored.
        private static readonly HashSet<string> Processed = new HashSet<string>();
        // Seeded from the clock, so a restarted game doesn't reuse ids that other
        // clients have already processed.
        private static int _seq = (int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) % 100000) * 100;
        private static readonly HashSet<int> ModdedPlayers = new HashSet<int>();

        private sealed class Result { public string Text; public float Until; }

        private static readonly List<int> Owed = new List<int>();
        private static readonly Dictionary<int, Result> Results = new Dictionary<int, Result>();

        public static event Action<string> Notice;
        private static int MyPid => LocalClient.instance != null ? LocalClient.instance.myId : -1;

        // True if this player was seen publishing gift data in the current lobby.
        public static bool HasMod(int playerId) { return ModdedPlayers.Contains(playerId); }

        // Whether this client hosts the game (the host spawns items itself)
        public static bool IsHost { get { return LocalClient.serverOwner; } }

        // Pid of the host running this mod, as seen from a guest; -1 otherwise.
        public static int HostPid { get { return _hostPid; } }

        public static bool CanReach(int playerId) { return Route(playerId) != null; }

        // How a gift to this player travels: "confirmed" (they run the mod), "direct" (this
        // client is the host and spawns the coins), or "via host" (the host's mod relays);
        // null when nothing connects.
        public static string Route(int playerId)
        {
            bool inLobby = TryGetLobby(out _);
            if (HasMod(playerId) && inLobby) return "confirmed";
            if (IsHost) return "direct";
            if (_hostPid >= 0 && _hostPid != playerId && inLobby) return "via host";
            return null;
        }

        public static int PendingTo(int playerId)
        {
            int n = 0;
            foreach (Gift g in Outbox) if (g.Target == playerId) n += g.Amount;
            return n;
        }

        // What finally happened to a send, for the row to show for a while.
        public static string RecentResult(int playerId)
        {
            Result r;
            return Results.TryGetValue(playerId, out r) && Time.unscaledTime < r.Until ? r.Text : string.Empty;
        }

        internal static void SetResult(int playerId, string text)
        {
            Results[playerId] = new Result { Text = text, Until = Time.unscaledTime + 6f };
        }

        internal static ItemManager Items
        {
            get
            {
                // A destroyed instance is still used, like the game does, as long as
                // its item list is filled.
                ItemManager im = ItemManager.Instance;
                return !ReferenceEquals(im, null) && im.allItems != null && im.allItems.Count > 0 ? im : null;
            }
        }

        internal static string ItemManagerState()
        {
            ItemManager im = ItemManager.Instance;
            if (ReferenceEquals(im, null)) return "missing";
            // A destroyed object compares equal to null through Unity's overload.
            if (im == null) return Items != null ? "stale (destroyed menu copy, used like vanilla)" : "stale and empty";
            return Items != null ? "alive" : "alive but empty";
        }

        internal static InventoryItem FindCoinItem()
        {
            ItemManager im = Items;
            return im != null ? im.GetItemByName(CoinName) : null;
        }

        internal static void Log(string msg) { if (Plugin.LogSource != null) Plugin.LogSource.LogInfo("[GoldShare] " + msg); }
        internal static void Warn(string msg) { if (Plugin.LogSource != null) Plugin.LogSource.LogWarning("[GoldShare] " + msg); }
        internal static void Error(string msg) { if (Plugin.LogSource != null) Plugin.LogSource.LogError("[GoldShare] " + msg); }

        // Remove the coins stack by stack. If the money count doesn't drop by
        // exactly that amount, whatever was taken is handed back.
        internal static bool TakeCoins(int amount, out string error)
        {
            error = null;
            InventoryUI ui = InventoryUI.Instance;
            if (ui == null || ui.cells == null) { error = "inventory not ready"; return false; }

            int before = ui.GetMoney();
            if (amount <= 0 || before < amount)
            {
                error = string.Format("not enough gold (have {0}, need {1})", before, amount);
                return false;
            }

            int toTake = amount;
            try
            {
                foreach (InventoryCell cell in ui.cells)
                {
                    InventoryItem it = cell != null ? cell.currentItem : null;
                    if (it == null || it.name != CoinName || it.amount <= 0) continue;
                    int take = Mathf.Min(toTake, it.amount);
                    if (take >= it.amount) cell.RemoveItem();
                    else { it.amount -= take; cell.UpdateCell(); }
                    toTake -= take;
                    if (toTake <= 0) break;
                }
            }
            catch (Exception e) { Error("taking coins threw: " + e); }
            RefreshInventory();

            int taken = before - ui.GetMoney();
            if (taken == amount) return true;
            // An inventory change we can't explain: hand back what's missing.
            error = string.Format("took {0} instead of {1}", taken, amount);
            Error(string.Format("TakeCoins mismatch: {0}; putting {1} back", error, Mathf.Max(0, taken)));
            if (taken > 0) RefundToMe(taken, "TakeCoins mismatch");
            return false;
        }

        // Returns how many coins ended up with this player. What doesn't fit in
        // the inventory is dropped at the player's feet.
        public static int AddCoinsToMe(int amount, string why)
        {
            if (amount <= 0) return 0;
            InventoryUI ui = InventoryUI.Instance;
            if (ui == null) { Warn(string.Format("can't add {0} coins ({1}): inventory not ready", amount, why)); return 0; }
            InventoryItem coin = FindCoinItem();
            if (coin == null) { Warn(string.Format("can't add {0} coins ({1}): coin item not found, ItemManager {2}", amount, why, ItemManagerState())); return 0; }

            int before = ui.GetMoney();
            int inInventory = 0;
            try
            {
                InventoryItem stack = ScriptableObject.CreateInstance<InventoryItem>();
                stack.Copy(coin, amount);
                ui.AddItemToInventory(stack);
            }
            catch (Exception e) { Error(string.Format("adding {0} coins ({1}) threw: {2}", amount, why, e)); }

            try
            {
                inInventory = Mathf.Clamp(ui.GetMoney() - before, 0, amount);
                int overflow = amount - inInventory;
                if (overflow > 0)
                {
                    ClientSend.DropItem(coin.id, overflow);
                    Log(string.Format("inventory full: dropped {0} coins at my feet ({1})", overflow, why));
                    inInventory += overflow;
                }
                RefreshInventory();
            }
            catch (Exception e) { Error(string.Format("finishing coin add ({0}) threw: {1}", why, e)); }

            Log(string.Format("added {0}/{1} coins ({2})", inInventory, amount, why));
            return inInventory;
        }

        internal static void RefundToMe(int amount, string why)
        {
            int added = AddCoinsToMe(amount, "refund: " + why);
            if (added < amount)
            {
                Owed.Add(amount - added);
                Error(string.Format("refund of {0} coins failed ({1}); will retry", amount - added, why));
            }
        }

        private static void RefreshInventory()
        {
            if (InventoryUI.Instance != null) InventoryUI.Instance.UpdateAllCells();
            if (Hotbar.Instance != null) Hotbar.Instance.UpdateHotbar();
        }

        public static SendResult Send(PlayerManager pm, int amount)
        {
            if (pm == null || amount <= 0) { Warn("send aborted: no player or amount"); return SendResult.Failed; }
            bool inLobby = TryGetLobby(out _);

            // Their mod sees the gift and adds the coins itself.
            if (HasMod(pm.id) && inLobby) { Post(pm, amount, pm.id); return SendResult.Pending; }

            // As host, spawn the coins for them directly.
            if (IsHost)
            {
                if (!HostDeliver(pm, amount, "me")) return SendResult.Failed;
                return SendResult.Delivered;
            }

            // Otherwise a host running the mod relays the gift.
            if (_hostPid >= 0 && _hostPid != pm.id && inLobby) { Post(pm, amount, _hostPid); return SendResult.Pending; }

            Warn(string.Format("send to {0} (pid {1}) failed: host={2} hasMod={3} hostWithMod={4} lobby={5}",
                pm.username, pm.id, IsHost, HasMod(pm.id), _hostPid, inLobby));
            return SendResult.Failed;
        }

        // Queue a gift for publishing; the handler is the player who spawns it.
        private static void Post(PlayerManager pm, int amount, int handler)
        {
            Gift g = new Gift { Seq = ++_seq, Target = pm.id, Handler = handler, Amount = amount, Name = pm.username, SentAt = Time.unscaledTime };
            Outbox.Add(g);
            _dirty = true; _nextPublish = 0f;
            Log(handler == pm.id
                ? string.Format("lobby send {0} -> {1} (pid {2}), seq {3}", amount, pm.username, pm.id, g.Seq)
                : string.Format("lobby send {0} -> {1} (pid {2}) via host pid {3}, seq {4}", amount, pm.username, pm.id, handler, g.Seq));
        }

        // Host only: drop the coins on the target and have them picked up at once.
        private static bool HostDeliver(PlayerManager pm, int amount, string from)
        {
            ItemManager im = Items;
            InventoryItem coin = FindCoinItem();
            if (im == null || coin == null) { Warn("host delivery to " + (!ReferenceEquals(pm, null) ? pm.username : null) + " failed: ItemManager " + ItemManagerState() + ", coin " + (coin != null ? "ok" : "missing")); return false; }
            if (pm == null || pm.disconnected) { Warn("host delivery failed: target gone"); return false; }

            bool packetsWent = false;
            try
            {
                Vector3 pos = pm.transform.position + Vector3.up;
                int id = im.GetNextId();
                im.DropItemAtPosition(coin.id, amount, pos, id);
                ServerSend.DropItemAtPosition(coin.id, amount, id, pos);
                ServerSend.PickupItem(pm.id, id);
                packetsWent = true;
                im.PickupItem(id);
                Log(string.Format("host delivered {0} -> {1} (pid {2}) as object {3}, from {4}", amount, pm.username, pm.id, id, from));
                return true;
            }
            catch (Exception e) { Error(string.Format("host delivery to {0} threw (packets sent: {1}): {2}", pm.username, packetsWent, e)); return packetsWent; }
        }

        private static bool TryGetLobby(out Steamworks.Data.Lobby lobby)
        {
            lobby = default(Steamworks.Data.Lobby);
            try
            {
                if (SteamManager.Instance == null || !Steamworks.SteamClient.IsValid) return false;
                lobby = SteamManager.Instance.currentLobby;
                return lobby.Id.Value != 0UL;
            }
            catch (Exception) { return false; }
        }

        public static void Tick()
        {
            GameManager gm = GameManager.instance;
            if (gm == null) { ModdedPlayers.Clear(); _hostPid = -1; return; }

            // A new game drops every gift and debt left over from the previous one.
            if (gm != _lastGame) NewRun(gm);

            if (!_selfTestDone && InventoryUI.Instance != null && MyPid >= 0)
            {
                _selfTestDone = true;
                InventoryItem coinItem = FindCoinItem();
                Log("self-test: ItemManager " + ItemManagerState() + ", coin " + (coinItem != null ? ("id " + coinItem.id) : "MISSING")
                    + ", " + string.Format("lobby {0}, me {1}, host {2}", TryGetLobby(out _) ? "ok" : "none", MyPid, IsHost));
            }

            float now = Time.unscaledTime;
            int me = MyPid;
            Steamworks.Data.Lobby lobby;
            if (me < 0 || !TryGetLobby(out lobby))
            {
                ModdedPlayers.Clear();
                _hostPid = -1;
                if (now >= _nextPoll) { _nextPoll = now + 0.4f; RetryOwed(); }
                return;
            }
            if (lobby.Id.Value != _lastLobby)
            {
                _lastLobby = lobby.Id.Value;
                ModdedPlayers.Clear();
                Acks.Clear(); Nacks.Clear();
                _hostPid = -1;
                _dirty = true;
            }

            if (now >= _nextPoll)
            {
                _nextPoll = now + 0.4f;
                RetryOwed();
                try { Poll(lobby, me); }
                catch (Exception e) { Error("poll threw: " + e); }
                CheckTimeouts(now);
            }

            if (_dirty && now >= _nextPublish)
            {
                _dirty = false;
                _nextPublish = now + 0.3f;
                try { lobby.SetMemberData(Key, Serialize(me)); }
                catch (Exception e) { Warn("publish failed: " + e.Message); _dirty = true; }
            }
        }

        // Forget everything from the previous game, logging what is lost.
        private static void NewRun(GameManager gm)
        {
            _lastGame = gm;
            _selfTestDone = false;
            foreach (Gift g in Outbox)
                Warn(string.Format("new game: dropping unanswered gift {0} ({1} gold to {2}) from the previous game", g.Seq, g.Amount, g.Name));
            foreach (int n in Owed)
                Warn(string.Format("new game: dropping {0} coins owed from the previous game", n));
            Outbox.Clear(); Owed.Clear();
            Acks.Clear(); Nacks.Clear();
            Results.Clear();
            _dirty = true;
        }

        private static void RetryOwed()
        {
            for (int i = Owed.Count - 1; i >= 0; i--)
            {
                int n = Owed[i];
                int added = AddCoinsToMe(n, "retry owed");
                if (added >= n) { Owed.RemoveAt(i); Log(string.Format("owed {0} coins delivered on retry", n)); }
                else Owed[i] = n - added;
            }
        }

        private static string Serialize(int me)
        {
            // "seq:target:amount[:handler]", the handler only when it isn't the target.
            List<string> gs = new List<string>(Outbox.Count);
            List<string> cancelled = new List<string>();
            foreach (Gift g in Outbox)
            {
                gs.Add(g.Handler == g.Target
                    ? g.Seq + ":" + g.Target + ":" + g.Amount
                    : g.Seq + ":" + g.Target + ":" + g.Amount + ":" + g.Handler);
                // Cancelled gifts are listed by seq so their handler won't take them late.
                if (g.Cancelled) cancelled.Add(g.Seq.ToString());
            }
            return "1|" + me + "|" + string.Join(",", gs.ToArray())
                + "|" + string.Join(",", Acks.ToArray()) + "|" + string.Join(",", Nacks.ToArray())
                + "|" + string.Join(",", cancelled.ToArray()) + "|" + (IsHost ? "1" : "0");
        }

        private static void Answer(List<string> list, string id)
        {
            list.Add(id);
            if (list.Count > MaxAnswers) list.RemoveAt(0);
            _dirty = true;
        }

        private static HashSet<string> Field(string[] parts, int index)
        {
            return parts.Length > index
                ? new HashSet<string>(parts[index].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                : new HashSet<string>();
        }

        private static void Poll(Steamworks.Data.Lobby lobby, int me)
        {
            HashSet<int> moddedHere = new HashSet<int>();
            int hostPid = -1;
            ulong self = Steamworks.SteamClient.SteamId.Value;

            foreach (Steamworks.Friend member in lobby.Members)
            {
                if (member.Id.Value == self) continue;
                string raw;
                try { raw = lobby.GetMemberData(member, Key); }
                catch (Exception) { continue; }

                string[] parts = (raw ?? string.Empty).Split('|');
                if (parts.Length < 4 || parts[0] != "1") continue;
                int pid;
                if (!int.TryParse(parts[1], out pid) || pid == me) continue;

                moddedHere.Add(pid);
                if (parts.Length > 6 && parts[6] == "1") hostPid = pid;
                HashSet<string> cancelled = Field(parts, 5);

                // Gifts that need this client to act.
                foreach (string giftText in parts[2].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] f = giftText.Split(':');
                    // 3 fields: a gift for its target; 4: a gift for the host to relay.
                    if (f.Length != 3 && f.Length != 4) continue;
                    int seq, target, amount;
                    if (!int.TryParse(f[0], out seq) || !int.TryParse(f[1], out target)
                        || !int.TryParse(f[2], out amount) || amount <= 0) continue;

                    bool isRelay = f.Length == 4;
                    int handler;
                    if (isRelay ? (!int.TryParse(f[3], out handler) || handler != me || !IsHost) : target != me) continue;

                    string key = pid + ":" + seq;
                    if (!Processed.Add(key)) continue;

                    if (cancelled.Contains(f[0]))
                    {
                        Log("gift " + key + " was cancelled by " + member.Name + " before I got it: not delivered");
                        Answer(Nacks, key);
                        continue;
                    }

                    if (isRelay) { Relay(key, member.Name, target, amount); continue; }

                    Log(string.Format("gift {0}: {1} gold from {2}", key, amount, member.Name));
                    int added = AddCoinsToMe(amount, "gift " + key);
                    if (added <= 0)
                    {
                        Error(string.Format("gift {0}: couldn't add {1} coins, telling {2} to take them back", key, amount, member.Name));
                        Answer(Nacks, key);
                        continue;
                    }
                    if (added < amount)
                    {
                        Owed.Add(amount - added);
                        Warn(string.Format("gift {0}: only {1}/{2} added, retrying the rest", key, added, amount));
                    }
                    Answer(Acks, key);
                    if (Notice != null) Notice(member.Name + " gave you " + amount + " gold.");
                }

                // Confirmations from this member's client.
                HashSet<string> delivered = Field(parts, 3);
                HashSet<string> failed = Field(parts, 4);
                for (int i = Outbox.Count - 1; i >= 0; i--)
                {
                    Gift g = Outbox[i];
                    if (g.Handler != pid) continue;
                    string key = me + ":" + g.Seq;
                    if (delivered.Contains(key))
                    {
                        Outbox.RemoveAt(i); _dirty = true;
                        Log(string.Format("gift {0} confirmed: {1} got {2}", key, g.Name, g.Amount));
                        SetResult(g.Target, "Delivered " + g.Amount + " gold");
                        if (Notice != null) Notice(g.Name + " received " + g.Amount + " gold.");
                    }
                    else if (failed.Contains(key))
                    {
                        Outbox.RemoveAt(i); _dirty = true;
                        Warn(string.Format("gift {0} to {1} not delivered, refunding {2}", key, g.Name, g.Amount));
                        RefundToMe(g.Amount, "gift " + key + " not delivered");
                        SetResult(g.Target, "Returned " + g.Amount + " gold");
                        if (Notice != null) Notice(g.Name + " couldn't take the gold. " + g.Amount + " returned to you.");
                    }
                }
            }

            if (!moddedHere.SetEquals(ModdedPlayers) || hostPid != _hostPid)
                Log("players with Gold Share: [" + string.Join(",", new List<int>(moddedHere).ConvertAll(x => x.ToString()).ToArray())
                    + "], me " + me + ", host with Gold Share " + hostPid);
            ModdedPlayers.Clear();
            ModdedPlayers.UnionWith(moddedHere);
            _hostPid = IsHost ? -1 : hostPid;
        }

        private static void Relay(string id, string senderName, int target, int amount)
        {
            PlayerManager pm = null;
            if (GameManager.players != null) GameManager.players.TryGetValue(target, out pm);
            if (pm != null && HostDeliver(pm, amount, senderName))
            {
                Log(string.Format("relayed gift {0}: {1} gold from {2} to {3}", id, amount, senderName, pm.username));
                Answer(Acks, id);
                return;
            }
            Warn(string.Format("relay of gift {0} to pid {1} failed, telling {2} to take it back", id, target, senderName));
            Answer(Nacks, id);
        }

        private static void CheckTimeouts(float now)
        {
            for (int i = Outbox.Count - 1; i >= 0; i--)
            {
                Gift g = Outbox[i];
                if (!g.Cancelled)
                {
                    if (now - g.SentAt >= CancelAfter)
                    {
                        g.Cancelled = true;
                        g.CancelledAt = now;
                        _dirty = true;
                        Warn(string.Format("gift {0} to {1} unanswered after {2}s, cancelling", g.Seq, g.Name, CancelAfter));
                    }
                    continue;
                }

                bool gone = !ModdedPlayers.Contains(g.Handler);
                float since = now - g.CancelledAt;
                if ((gone && since >= RefundIfGoneAfter) || since >= RefundAnywayAfter)
                {
                    Outbox.RemoveAt(i);
                    _dirty = true;
                    Warn(gone
                        ? string.Format("gift {0}: {1} is gone, refunding {2}", g.Seq, g.Name, g.Amount)
                        : string.Format("gift {0}: no answer from {1} (old Gold Share version?), refunding {2}", g.Seq, g.Name, g.Amount));
                    RefundToMe(g.Amount, "gift " + g.Seq + " unanswered");
                    SetResult(g.Target, "Returned " + g.Amount + " gold");
                    if (Notice != null) Notice("Couldn't reach " + g.Name + ". " + g.Amount + " gold returned to you.");
                }
            }
        }
    }
}
