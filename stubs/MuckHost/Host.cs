/*
 * Stand-in for the game and its loader around the plug-in: the host program. It loads the plug-in
 * as BepInEx would (a GameObject with the plug-in component, Awake called once, its config file
 * under the folder given), runs frames (Update on every behaviour, then OnGUI for a Layout event, a
 * MouseDown event when a click is queued, and a Repaint event) and sets up the game's scenes: the
 * main menu, a match with players and coins, Steam friends and lobbies. Commands arrive one a line;
 * Run executes one and returns what it printed. All behaviour shown comes from the plug-in's code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class Host
{
    private const float Step = 0.1f;
    private const int HostReturnFrames = 30;

    private readonly string _configFile;
    private readonly List<KeyCode> _keys = new List<KeyCode>();
    private readonly Dictionary<int, ulong> _playerUsers = new Dictionary<int, ulong>();
    private readonly StringWriter _out = new StringWriter();
    private string _typed;
    private Vector2? _click;
    private Button _uiClick;
    private GameObject _steam, _menu, _match;
    private InventoryItem _coin;
    private ulong _returningHost;
    private int _returnIn;

    public Host(string configDir)
    {
        Paths.ConfigPath = configDir;
        _configFile = Path.Combine(configDir, "com.lobbybrowser.muck.cfg");
        LocalSteam.Users[LocalSteam.Me] = new LocalSteam.User { Name = "You", PlayingThisGame = true };
        _steam = new GameObject("SteamManager");
        _steam.AddComponent<SteamManager>();
        ShowMenu();
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LobbyBrowser.dll"));
        // Each plug-in type gets its own BepInEx_Manager GameObject in this host. The BepInEx
        // chainloader adds every plug-in to one shared manager object and checks their declared
        // dependencies before loading them.
        foreach (Type t in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject("BepInEx_Manager").AddComponent(t);
    }

    public string Run(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (line.Trim().StartsWith("#")) return "";
        string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
        try
        {
            switch (w.Length > 0 ? w[0] : "")
            {
                case "": break;
                case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Frame(); break;
                case "key": _keys.Add(Enum.Parse<KeyCode>(w[1], true)); break;
                case "click": Click(rest); break;
                case "type": TypeText(rest); break;
                case "screen": Screen(); break;
                case "menu": if (_match != null) EndMatch(); else ShowMenu(); break;
                case "friend": AddFriend(w); break;
                case "lobby": AddPublicLobby(w[1], w[2]); break;
                case "steam": SetSteam(w[1]); break;
                case "match": StartMatch(w[1] == "host", w[2]); break;
                case "player": AddPlayer(w[1], LocalSteam.AddUser(w[1], false), w.Contains("dead")); break;
                case "gold": SetGold(int.Parse(w[1])); break;
                case "inventory": InventoryUI.Instance.backDrop.SetActive(!InventoryUI.Instance.backDrop.activeSelf); break;
                case "chat": ChatBox.Instance.typing = w[1] == "on"; break;
                case "member": SetMemberData(int.Parse(w[1]), w.Length > 2 ? w[2] : ""); break;
                case "data": Print("my lb.gold: " + SteamManager.Instance.currentLobby.GetMemberData(new Friend(LocalSteam.Me), "lb.gold")); break;
                case "endmatch": EndMatch(); break;
                case "state": State(); break;
                default: Print("unknown command: " + w[0]); break;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Print("error: " + (e is TargetInvocationException ? e.InnerException : e));
        }
        string printed = _out.ToString();
        _out.GetStringBuilder().Clear();
        return printed;
    }

    private void Print(string text) => _out.WriteLine(text);

    private static IEnumerable<MonoBehaviour> Behaviours() =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(b => b.enabled).ToList();

    private void Frame()
    {
        // Time moves by a fixed 0.1 seconds each frame, so 10 frames are one second of unscaled
        // time; Unity measures the real time that passed between frames.
        Time.unscaledDeltaTime = Step;
        Time.unscaledTime += Step;
        Input.KeysDown.Clear();
        Input.KeysDown.UnionWith(_keys);
        _keys.Clear();
        GUI.TypedText = _typed;
        _typed = null;
        LocalSteam.RunCallbacks();
        if (_returnIn > 0 && --_returnIn == 0) LocalSteam.CreateLobby(_returningHost, 4, false);

        foreach (MonoBehaviour b in Behaviours()) if (b != null) b.SendMessage("Update");
        if (_uiClick != null) { _uiClick.onClick.Invoke(); _uiClick = null; }
        // One Layout pass here serves both the queued MouseDown and the Repaint. Unity sends a
        // Layout event to OnGUI before each other event it delivers, so GUILayout code normally
        // sees a fresh layout for every event.
        Gui(EventType.Layout, new Vector2(-1f, -1f));
        // A queued click arrives only as this single MouseDown, with no MouseUp after it. In
        // Unity, GUI.Button returns true on the MouseUp that follows a MouseDown over the button,
        // not on the MouseDown itself.
        if (_click.HasValue) Gui(EventType.MouseDown, _click.Value);
        _click = null;
        GUI.Drawn.Clear();
        Gui(EventType.Repaint, new Vector2(-1f, -1f));
    }

    private static void Gui(EventType type, Vector2 mouse)
    {
        foreach (MonoBehaviour b in Behaviours())
        {
            Event.current = new Event { type = type, mousePosition = mouse };
            b.SendMessage("OnGUI");
        }
    }

    private IEnumerable<(string Label, Button Button)> MenuButtons() =>
        _menu == null ? Enumerable.Empty<(string, Button)>() :
            _menu.GetComponent<MenuUI>().mainUi.GetComponentsInChildren<Button>(true)
                .Select(b => (b.GetComponentInChildren<TMP_Text>(true)?.text ?? "", b));

    private void Click(string text)
    {
        int hash = text.LastIndexOf(" #"), nth = 1;
        if (hash > 0 && int.TryParse(text.Substring(hash + 2), out int n)) { text = text.Substring(0, hash); nth = n; }
        DrawnControl c = GUI.Drawn.Where(d => d.Text == text && d.Kind != "label").Skip(nth - 1).FirstOrDefault();
        if (c != null) { _click = c.Rect.center; return; }
        Button ui = MenuButtons().FirstOrDefault(m => m.Label == text && m.Button.gameObject.activeInHierarchy).Button;
        if (ui != null) _uiClick = ui;
        else Print($"error: no control \"{text}\" was drawn");
    }

    private void TypeText(string text)
    {
        if (GUI.Drawn.Any(d => d.Kind == "field")) _typed = text;
        else Print("error: no text field was drawn");
    }

    private void Screen()
    {
        foreach (DrawnControl d in GUI.Drawn) Print(d.ToString());
        foreach (var (label, button) in MenuButtons())
            Print($"ui-button \"{label}\" at {((RectTransform)button.transform).anchoredPosition}{(button.gameObject.activeInHierarchy ? "" : " inactive")}");
    }

    private void ShowMenu()
    {
        if (_menu != null) return;
        _menu = new GameObject("MenuUI");
        MenuUI menu = _menu.AddComponent<MenuUI>();
        menu.mainUi = new GameObject("MainUI", typeof(RectTransform));
        menu.mainUi.transform.SetParent(_menu.transform);
        float y = 100f;
        foreach (string label in new[] { "Host Lobby", "Join Lobby", "Settings", "Quit" })
        {
            var go = new GameObject(label.Replace(" ", "") + "Button", typeof(RectTransform));
            go.transform.SetParent(menu.mainUi.transform);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(300f, 60f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            y -= 70f;
            Button button = go.AddComponent<Button>();
            if (label == "Host Lobby") button.onClick.AddListener(menu.StartLobby);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(go.transform);
            text.AddComponent<TMP_Text>().text = label;
        }
    }

    private ulong Friend(string name)
    {
        ulong id = LocalSteam.Users.FirstOrDefault(u => u.Value.Friend && u.Value.Name == name).Key;
        return id != 0 ? id : LocalSteam.AddUser(name, true);
    }

    private static ulong LobbyWith(ulong owner, string size, bool isPublic)
    {
        int[] pm = size.Split('/').Select(int.Parse).ToArray();
        ulong lobby = LocalSteam.CreateLobby(owner, pm[1], isPublic);
        for (int i = 1; i < pm[0]; i++) LocalSteam.Join(lobby, LocalSteam.AddUser("Player" + i, false));
        if (pm[0] == 0) { LocalSteam.Lobbies[lobby].Members.Clear(); LocalSteam.Users[owner].LobbyId = 0; }
        return lobby;
    }

    private void AddFriend(string[] w)
    {
        ulong id = Friend(w[1]);
        LocalSteam.Users[id].PlayingThisGame = !w.Contains("notplaying");
        int at = Array.IndexOf(w, "lobby");
        if (at > 0) LobbyWith(id, w[at + 1], false);
    }

    private static void AddPublicLobby(string owner, string size) => LobbyWith(LocalSteam.AddUser(owner, false), size, true);

    private void SetSteam(string mode)
    {
        LocalSteam.Online = mode != "off";
        if (mode == "nomanager") UnityEngine.Object.Destroy(_steam);
        else if (_steam == null) (_steam = new GameObject("SteamManager")).AddComponent<SteamManager>();
    }

    private void StartMatch(bool asHost, string hostName)
    {
        if (_match != null) EndMatch();
        UnityEngine.Object.Destroy(_menu);
        _menu = null;
        SteamManager steam = SteamManager.Instance;
        ulong hostUser = LocalSteam.Me;
        if (asHost) { LocalSteam.Users[LocalSteam.Me].Name = hostName; steam.StartLobby(); }
        else { hostUser = Friend(hostName); steam.JoinLobby(new Lobby(LocalSteam.CreateLobby(hostUser, 4, false))); }

        _match = new GameObject("GameScene");
        GameManager.players.Clear();
        _playerUsers.Clear();
        LocalClient.serverOwner = asHost;
        _coin = ScriptableObject.CreateInstance<InventoryItem>();
        _coin.name = "Coin";
        _coin.id = 3;
        var items = _match.AddComponent<ItemManager>();
        items.allItems[_coin.id] = _coin;
        _match.AddComponent<GameManager>();
        _match.AddComponent<LocalClient>().myId = asHost ? 0 : 1;
        var inventory = _match.AddComponent<InventoryUI>();
        inventory.backDrop = new GameObject("Backdrop");
        inventory.backDrop.transform.SetParent(_match.transform);
        inventory.backDrop.SetActive(false);
        foreach (Type t in new[] { typeof(PlayerMovement), typeof(Hotbar), typeof(UseInventory), typeof(BuildManager), typeof(OtherInput), typeof(ChatBox) })
            _match.AddComponent(t);
        OtherInput.paused = false;
        AddPlayer(hostName, hostUser, false);
        if (!asHost) AddPlayer(LocalSteam.Users[LocalSteam.Me].Name, LocalSteam.Me, false);
    }

    private void AddPlayer(string name, ulong user, bool dead)
    {
        int pid = GameManager.players.Count;
        var go = new GameObject("Player " + name);
        go.transform.SetParent(_match.transform);
        go.transform.position = new Vector3(pid * 12f, 0f, 0f);
        PlayerManager pm = go.AddComponent<PlayerManager>();
        pm.id = pid;
        pm.username = name;
        pm.dead = dead;
        GameManager.players[pid] = pm;
        _playerUsers[pid] = user;
        if (user != LocalSteam.Me) LocalSteam.Join(SteamManager.Instance.currentLobby.Id.Value, user);
        if (pid == LocalClient.instance.myId) PlayerMovement.Instance.transform.position = go.transform.position;
    }

    private void SetGold(int amount)
    {
        foreach (InventoryCell cell in InventoryUI.Instance.cells.Where(c => c.currentItem?.name == "Coin")) cell.RemoveItem();
        InventoryItem stack = ScriptableObject.CreateInstance<InventoryItem>();
        stack.Copy(_coin, amount);
        if (amount > 0) InventoryUI.Instance.AddItemToInventory(stack);
    }

    private void SetMemberData(int pid, string data)
    {
        LocalSteam.LobbyData lobby = LocalSteam.Lobbies[SteamManager.Instance.currentLobby.Id.Value];
        lobby.MemberData[_playerUsers[pid] + "/lb.gold"] = data;
    }

    private void EndMatch()
    {
        ulong host = SteamManager.Instance.currentLobby.Owner.Id.Value;
        foreach (ulong user in _playerUsers.Values) LocalSteam.Leave(user);
        if (host != LocalSteam.Me && host != 0) { _returningHost = host; _returnIn = HostReturnFrames; }
        SteamManager.Instance.LeaveLobby();
        UnityEngine.Object.Destroy(_match);
        _match = null;
        GameManager.players.Clear();
        LocalClient.serverOwner = false;
        ShowMenu();
    }

    private static string Describe(ulong lobbyId)
    {
        if (!LocalSteam.Lobbies.TryGetValue(lobbyId, out LocalSteam.LobbyData l)) return "none";
        string owner = LocalSteam.Users.TryGetValue(l.Owner, out LocalSteam.User u) ? u.Name : "?";
        return $"{lobbyId} owner {owner} ({l.Members.Count}/{l.MaxMembers})";
    }

    private void State()
    {
        if (_match != null)
        {
            Print($"gold: {InventoryUI.Instance.GetMoney()}");
            foreach (PlayerManager p in GameManager.players.Values)
                Print($"player {p.id} {p.username}{(p.dead ? " dead" : "")} received {p.receivedCoins}");
            foreach (var d in ItemManager.Instance.list) Print($"dropped object {d.Key}: item {d.Value.itemId} x{d.Value.amount} at {d.Value.position}");
            Print($"paused: {OtherInput.paused}, hotbar slot {Hotbar.Instance.currentActive}, uses {UnityEngine.Object.FindObjectOfType<UseInventory>().uses}, builds {UnityEngine.Object.FindObjectOfType<BuildManager>().builds}");
            foreach (string m in ChatBox.Instance.messages) Print("chat: " + m);
        }
        Print($"screen: {(_match != null ? "match" : "main menu")}, steam {(LocalSteam.Online ? "on" : "off")}");
        Print("my lobby: " + (SteamManager.Instance != null ? Describe(SteamManager.Instance.currentLobby.Id.Value) : "no SteamManager"));
        foreach (LocalSteam.User f in LocalSteam.Users.Values.Where(u => u.Friend))
            Print($"friend {f.Name}: {(f.PlayingThisGame ? "playing" : "not playing")}, lobby {Describe(f.LobbyId)}");
        if (File.Exists(_configFile))
            foreach (string l in File.ReadAllLines(_configFile).Where(l => l.Contains(" = "))) Print("config: " + l);
        foreach (string l in ManualLogSource.Lines.Skip(Math.Max(0, ManualLogSource.Lines.Count - 5))) Print("log: " + l);
    }
}
