/*
 * Stands in for the two members of TameControlsClient.cs that the controller calls, while that
 * file is out of the build (src/Client/TameControlsClient.Pending.cs holds the panel's two). A
 * dedicated server starts no client, so there is no local player to defend and no local reply
 * handler: the same answers the client class gives while no instance of it exists. Leave this
 * file out when TameControlsClient.cs joins the build.
 */
namespace HeimKit.Features.TameControls;

internal static partial class TameControlsClient
{
    internal static bool LocalDefense(Player player) => false;

    internal static void LocalReply(TameControlsWire message) { }
}
