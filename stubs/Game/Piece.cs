// Stand-in for the game's Piece: a player-built object (a static target for creatures) that remembers its builder.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    static readonly int s_creator = "creator".GetStableHashCode();
    static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";

    ZNetView m_nview;

    protected override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        s_allPieces.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_allPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator, 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}
