/*
 * Builds the one-line description of a ballista's chosen target that both host and client traces
 * print. Each field prefers the loaded Character instance, falls back to the target's prefab or
 * ZDO, and prints "unknown" when neither exists, so a target of None gives unknown for every
 * target field.
 */
using HeimKit.Core.Prefabs;

namespace HeimKit.Features.HeimDefender;

internal static class HeimDefenderDiagnostics
{
    internal static string Target(ZDO ballista, ZDOID target, string source)
    {
        ZDO targetRecord = target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
        Character creature = targetRecord == null ? null : ZNetScene.instance.FindInstance(targetRecord)?.GetComponent<Character>();
        string species = "unknown", faction = "unknown", player = "unknown";
        if (targetRecord != null && PrefabRegistry.Current.TryGet(targetRecord.GetPrefab(), out PrefabInfo prefab))
        {
            species = prefab.Name;
            // Faction comes from the live creature, otherwise from the prefab's Character
            // component.
            faction = creature?.GetFaction().ToString() ?? PrefabRegistry.Component<Character>(prefab.Prefab)?.m_faction.ToString() ?? "unknown";
            // player is true when the target's prefab carries a Player component.
            player = (PrefabRegistry.Component<Player>(prefab.Prefab) != null).ToString();
        }
        // Enemy status needs both a local player and a loaded creature; without either it logs
        // unknown.
        string enemy = creature != null && Player.m_localPlayer != null ? BaseAI.IsEnemy(Player.m_localPlayer, creature).ToString() : "unknown";
        return string.Format("source={0} world={1} ballista={2} owner={3} target={4} prefab={5} faction={6} player={7} tamed={8} aggravated={9} enemy_to_local_player={10} trophy_count={11}",
            source, ZNet.instance.GetWorldUID(), ballista.m_uid, ballista.GetOwner(), target, species, faction, player,
            creature?.IsTamed().ToString() ?? targetRecord?.GetBool(ZDOVars.s_tamed).ToString() ?? "unknown",
            creature?.GetBaseAI()?.IsAggravated().ToString() ?? "unknown", enemy, ballista.GetInt(ZDOVars.s_targets));
    }
}
