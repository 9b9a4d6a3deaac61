// Stand-in for the game's StaticTarget: an object creatures may go for (a player-built piece).
using System.Collections.Generic;
using UnityEngine;

public partial class StaticTarget : MonoBehaviour
{
    static readonly List<StaticTarget> s_targets = new List<StaticTarget>();

    public bool m_primaryTarget = true;

    protected virtual void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.GetZDO() == null) return;
        s_targets.Add(this);
    }

    protected virtual void OnDestroy() => s_targets.Remove(this);

    public static List<StaticTarget> GetAllTargets() => s_targets;
}
