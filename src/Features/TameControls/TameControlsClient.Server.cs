/*
 * The two calls the controller makes into TameControlsClient, for a build without the client
 * (TameControlsClient.cs joins with the client and then replaces this file). A dedicated server
 * starts no client, so there is no local player to defend and no local reply handler: the same
 * answers the client class gives while no instance of it exists.
 */
namespace HeimKit.Features.TameControls;

internal static class TameControlsClient
{
    internal static bool LocalDefense(Player player) => false;

    internal static void LocalReply(TameControlsWire message) { }
}
