/*
 * Stand-in for the game's own classes that the plug-in touches (menu, match, players, inventory,
 * items, hotbar, input, chat and network sends). It is not the game: each class keeps the plain
 * state the plug-in reads or changes (coins in inventory cells, players, the current lobby, items on
 * the ground, chat lines), so the host program can show the plug-in's effects. The methods that
 * GoldSharePatches patches are real, non-inlined methods with a visible effect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class MenuUI : MonoBehaviour
{
    public GameObject mainUi;

    /// <summary>The main menu's "Host Lobby" action.</summary>
    public void StartLobby() => SteamManager.Instance.StartLobby();
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance;
    public Lobby currentLobby;
    public SteamId lobbyOwnerSteamId;

    private void Awake() => Instance = this;
    public bool ConnectedToSteam() => SteamClient.IsValid;

    public void JoinLobby(Lobby lobby)
    {
        LocalSteam.Join(lobby.Id.Value, LocalSteam.Me);
        currentLobby = lobby;
        lobbyOwnerSteamId = lobby.Owner.Id;
    }

    public void StartLobby()
    {
        currentLobby = new Lobby(LocalSteam.CreateLobby(LocalSteam.Me, 8, true));
        lobbyOwnerSteamId = LocalSteam.Me;
    }

    public void LeaveLobby()
    {
        LocalSteam.Leave(LocalSteam.Me);
        currentLobby = default;
        lobbyOwnerSteamId = default;
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static Dictionary<int, PlayerManager> players = new Dictionary<int, PlayerManager>();
    private void Awake() => instance = this;
}

public class LocalClient : MonoBehaviour
{
    public static LocalClient instance;
    public static bool serverOwner;
    public int myId;
    private void Awake() => instance = this;
}

public class PlayerManager : MonoBehaviour
{
    public int id;
    public string username;
    public bool dead, disconnected;
    /// <summary>Coins that reached this player through the server's pickup packets.</summary>
    public int receivedCoins;
}

public class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;
    private void Awake() => Instance = this;
}

public class InventoryItem : ScriptableObject
{
    public int id, amount, max = 999;

    public void Copy(InventoryItem item, int amount)
    {
        id = item.id;
        name = item.name;
        max = item.max;
        this.amount = amount;
    }
}

public class InventoryCell
{
    public InventoryItem currentItem;
    public void RemoveItem() => currentItem = null;
    public void UpdateCell() { }
}

public class InventoryUI : MonoBehaviour
{
    public static InventoryUI Instance;
    public GameObject backDrop;
    public List<InventoryCell> cells = Enumerable.Range(0, 20).Select(_ => new InventoryCell()).ToList();
    public int cellUpdates;

    private void Awake() => Instance = this;

    public int GetMoney() => cells.Where(c => c.currentItem != null && c.currentItem.name == "Coin").Sum(c => c.currentItem.amount);

    /// <summary>Stacks onto cells of the same item up to their maximum, then fills empty cells; what doesn't fit is lost.</summary>
    public void AddItemToInventory(InventoryItem item)
    {
        foreach (InventoryCell cell in cells.Where(c => c.currentItem != null && c.currentItem.id == item.id))
        {
            int room = Mathf.Min(item.amount, cell.currentItem.max - cell.currentItem.amount);
            cell.currentItem.amount += room;
            item.amount -= room;
        }
        InventoryCell empty = cells.FirstOrDefault(c => c.currentItem == null);
        if (item.amount > 0 && empty != null) empty.currentItem = item;
    }

    public void UpdateAllCells() => cellUpdates++;
}

public class ItemManager : MonoBehaviour
{
    public sealed class DroppedItem { public int itemId, amount; public Vector3 position; }

    public static ItemManager Instance;
    public Dictionary<int, InventoryItem> allItems = new Dictionary<int, InventoryItem>();
    /// <summary>Items lying on the ground, by object id.</summary>
    public Dictionary<int, DroppedItem> list = new Dictionary<int, DroppedItem>();
    private int _nextId;

    private void Awake() => Instance = this;
    public InventoryItem GetItemByName(string itemName) => allItems.Values.FirstOrDefault(i => i.name == itemName);
    public int GetNextId() => _nextId++;

    public void DropItemAtPosition(int itemId, int amount, Vector3 pos, int objectId) =>
        list[objectId] = new DroppedItem { itemId = itemId, amount = amount, position = pos };

    public void PickupItem(int objectId) => list.Remove(objectId);
}

public class Hotbar : MonoBehaviour
{
    public static Hotbar Instance;
    public int currentActive, hotbarUpdates;

    private void Awake() => Instance = this;

    /// <summary>The number keys and the mouse wheel pick the active slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        for (KeyCode k = KeyCode.Alpha1; k <= KeyCode.Alpha7; k++)
            if (Input.GetKeyDown(k)) currentActive = k - KeyCode.Alpha1;
        if (Input.mouseScrollDelta.y != 0f) currentActive = (currentActive + (Input.mouseScrollDelta.y < 0f ? 1 : 6)) % 7;
        UpdateHotbar();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHotbar() => hotbarUpdates++;
}

public class UseInventory : MonoBehaviour
{
    public int uses;

    /// <summary>The left mouse button uses the held item.</summary>
    private void Update() { if (Input.GetKeyDown(KeyCode.Mouse0)) Use(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() => uses++;
}

public class BuildManager : MonoBehaviour
{
    public int builds;

    /// <summary>The right mouse button places the held building.</summary>
    private void Update() { if (Input.GetKeyDown(KeyCode.Mouse1)) RequestBuildItem(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RequestBuildItem() => builds++;
}

public class OtherInput : MonoBehaviour
{
    public static bool lockCamera;
    public static bool paused;

    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) Pause(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Pause() => paused = !paused;
}

public class ChatBox : MonoBehaviour
{
    public static ChatBox Instance;
    public bool typing;
    public List<string> messages = new List<string>();
    private void Awake() => Instance = this;
}

public static class ClientSend
{
    public static void SendChatMessage(string msg) => ChatBox.Instance?.messages.Add(msg);

    /// <summary>Asks the server to drop items at this player's feet; the server does so at once.</summary>
    public static void DropItem(int itemId, int amount)
    {
        ItemManager im = ItemManager.Instance;
        im.DropItemAtPosition(itemId, amount, PlayerMovement.Instance.transform.position, im.GetNextId());
    }
}

public static class ServerSend
{
    public static void DropItemAtPosition(int itemId, int amount, int objectId, Vector3 pos) { }

    /// <summary>Tells every client that the player picked the object up, so its items go to that player.</summary>
    public static void PickupItem(int fromClient, int objectId)
    {
        if (ItemManager.Instance.list.TryGetValue(objectId, out ItemManager.DroppedItem item) &&
            GameManager.players.TryGetValue(fromClient, out PlayerManager pm))
            pm.receivedCoins += item.amount;
    }
}
