// Stand-in for the game's ZNetView (HeimDefender's part): the Everybody target and the per-object field overrides kept in the ZDO.
using System.Reflection;
using UnityEngine;

public partial class ZNetView
{
    public const long Everybody = 0L;

    /// <summary>
    /// Applies the ZDO's field overrides: when "HasFields" and "HasFields" + component type are set, each public field of that
    /// component takes the value stored under "Type.field" (bools and ints as ints, floats, strings, and objects by prefab name).
    /// </summary>
    public void LoadFields()
    {
        if (!IsValid() || !m_zdo.GetBool("HasFields")) return;
        foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
        {
            string type = component.GetType().Name;
            if (!m_zdo.GetBool("HasFields" + type)) continue;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                int key = (type + "." + field.Name).GetStableHashCode();
                if (field.FieldType == typeof(bool) && m_zdo.GetInt(key, out int flag)) field.SetValue(component, flag != 0);
                else if (field.FieldType == typeof(int) && m_zdo.GetInt(key, out int number)) field.SetValue(component, number);
                else if (field.FieldType == typeof(float) && m_zdo.GetFloat(key, out float value)) field.SetValue(component, value);
                else if (field.FieldType == typeof(string) && m_zdo.GetString(key, null) is string text) field.SetValue(component, text);
                else if (typeof(Component).IsAssignableFrom(field.FieldType) && m_zdo.GetString(key, null) is string prefab && ZNetScene.instance != null)
                    field.SetValue(component, ZNetScene.instance.GetPrefab(prefab)?.GetComponent(field.FieldType));
            }
        }
    }
}
