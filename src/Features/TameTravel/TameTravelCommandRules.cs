/*
 * Pure rules for tame commands. They map chat text and emotes to a follow, stay or wait order,
 * choose the selection range, and decide whether a creature's follow target is tied to a player.
 * They also decide when a consent has expired or still matches its order.
 */
using System;
using HeimKit.Core.World;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelCommandRules
{
    /// <summary>
    /// Stay always uses a fixed range of 32, whatever the configured command range is.
    /// </summary>
    internal static float SelectionRange(TameOrder order, float commandRange) =>
        order == TameOrder.Stay ? 32f : commandRange;

    internal static bool AwaitingEarlierFollow(
        bool pending, TameOrder previous, bool sent) =>
        pending && previous == TameOrder.Follow && sent;

    /// <summary>
    /// An empty player name never matches. Otherwise it matches an exact target, or, when bound, an
    /// empty target or a pending reclaim name, e.g. following "Ann" and player "Ann" gives true.
    /// </summary>
    public static bool StopAssociated(
        string following, string player, bool bound,
        string reclaimName = "", bool pending = false) =>
        player.Length != 0 && (
            following == player ||
            (bound && (following.Length == 0 ||
             (pending && reclaimName.Length != 0 && following == reclaimName))));
    public static bool Chat(string text, out TameOrder order)
    {
        order = TameOrder.Follow;
        // Input is trimmed and lowercased, so "  !STAY " gives Stay. On false, order is left as
        // Follow.
        switch (text.Trim().ToLowerInvariant())
        {
            case "!follow": order = TameOrder.Follow; return true;
            case "!stay": order = TameOrder.Stay; return true;
            case "!wait": order = TameOrder.Wait; return true;
        }
        return false;
    }

    public static bool Emote(string text, out TameOrder order)
    {
        order = TameOrder.Follow;
        // Emote names are matched exactly and are case-sensitive.
        switch (text)
        {
            case "comehere": order = TameOrder.Follow; return true;
            case "nonono": order = TameOrder.Stay; return true;
            case "wave": order = TameOrder.Wait; return true;
        }
        return false;
    }

    public static string ExpectedFollow(TameOrder order, string player) =>
        order == TameOrder.Follow ? player : "";

    /// <summary>
    /// A negative age, or one that fails the Finite check, always expires. Follow never expires by
    /// age, e.g. with lifetime 30, Wait at age 31 is expired while Follow at 1000 is not.
    /// </summary>
    public static bool ConsentExpired(TameOrder order, float age, float lifetime) =>
        !PlayerWorldScope.Finite(age) || age < 0 ||
        (order != TameOrder.Follow && age > lifetime);
    /// <summary>
    /// Stay is never valid. Follow needs the target to equal the player (ordinal), and Wait needs
    /// an empty target.
    /// </summary>
    public static bool ConsentValid(TameOrder order, string follow, string player) =>
        order != TameOrder.Stay && string.Equals(follow, ExpectedFollow(order, player), StringComparison.Ordinal);
}
