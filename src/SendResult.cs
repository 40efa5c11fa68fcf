/*
 * What became of a gold send: Failed (nothing left this player, or it was refunded), Pending (posted
 * through the lobby, waiting for the handler's answer) or Delivered (spawned directly by the host).
 */
namespace LobbyBrowser
{
    internal enum SendResult
    {
        Failed,
        Pending,
        Delivered
    }
}
