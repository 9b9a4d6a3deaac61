// Stand-in for the game's Smelter intakes: the switches where ore and fuel go in, the fuel item and the ore-to-product conversions.
using System;
using System.Collections.Generic;

public partial class Smelter
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
