// Stand-in for the game's ItemDrop (TameControls' part): what an item is used against by creature AI, its attack and the AI's attack range.
using System;

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friends }

        public partial class SharedData
        {
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            /// <summary>The attack made with the item (none for an item that is not a weapon).</summary>
            public Attack m_attack;
            public float m_aiAttackRange = 2f;
        }
    }
}

/// <summary>One attack of a weapon.</summary>
[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
}
