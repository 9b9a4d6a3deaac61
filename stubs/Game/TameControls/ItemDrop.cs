// Stand-in for the game's ItemDrop (TameControls' part): what an item is used against by creature AI and the AI's attack range.
public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friends }

        public partial class SharedData
        {
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
        }
    }
}
