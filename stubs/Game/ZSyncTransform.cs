// Stand-in for the game's ZSyncTransform: the owner writes the object's placement into its ZDO; everyone else takes it from the ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
    static readonly int s_velocityHash = "vel".GetStableHashCode();

    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;

    ZNetView m_nview;
    Rigidbody m_body;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // Instances start where their ZDO is.
        SyncNow();
    }

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.deltaTime);
    }

    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomLateUpdate(Time.deltaTime);
    }

    /// <summary>A copy that does not own the object takes its placement from the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        ReadZDO();
    }

    /// <summary>The owner publishes the placement it ended the frame with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        WriteZDO();
    }

    /// <summary>Synchronises at once: the owner writes its placement, others read theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) WriteZDO();
        else ReadZDO();
    }

    Rigidbody Body()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        return m_body;
    }

    void WriteZDO()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
        if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
        if (m_syncScale && zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) != transform.localScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        if (m_syncBodyVelocity && Body() != null && zdo.GetVec3(s_velocityHash, Vector3.zero) != Body().linearVelocity) zdo.Set(s_velocityHash, Body().linearVelocity);
    }

    void ReadZDO()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_syncScale)
        {
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale != Vector3.zero) transform.localScale = scale;
        }
        if (m_syncBodyVelocity && Body() != null) Body().linearVelocity = zdo.GetVec3(s_velocityHash, Vector3.zero);
    }
}
