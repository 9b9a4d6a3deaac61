// Stand-in for the game's CookingStation: a station that turns raw items into cooked ones (only its conversion list is read).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
