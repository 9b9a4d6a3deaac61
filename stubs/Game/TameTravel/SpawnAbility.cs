// Stand-in for the game's SpawnAbility (travel part): whether each spawned creature takes its caster's command.
public partial class SpawnAbility
{
    /// <summary>Each spawned creature follows the caster (its Tameable is commanded by him).</summary>
    public bool m_commandOnSpawn;
}
