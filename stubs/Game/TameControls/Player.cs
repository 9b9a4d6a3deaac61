// Stand-in for the game's Player (TameControls' part): the eye, and the reach for interactions.
using UnityEngine;

public partial class Player
{
    public float m_maxInteractDistance = 5f;
    /// <summary>Height of the eye above the player's position.</summary>
    public float m_eyeHeight = 1.7f;

    Transform m_eyeTransform;

    /// <summary>The point the player sees from (a child transform at eye height).</summary>
    public Transform m_eye
    {
        get
        {
            if (m_eyeTransform == null)
            {
                var eye = new GameObject("eye");
                eye.transform.SetParent(transform, false);
                eye.transform.localPosition = new Vector3(0f, m_eyeHeight, 0f);
                m_eyeTransform = eye.transform;
            }
            return m_eyeTransform;
        }
    }
}
