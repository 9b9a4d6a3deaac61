// Stand-in for the game's ShieldGenerator intake: the fuel switch, the items it burns and the fuel a new generator starts with.
using System.Collections.Generic;

public partial class ShieldGenerator
{
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_defaultFuel;
}
