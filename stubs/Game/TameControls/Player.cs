// Stand-in for the game's Player (TameControls' part): the eye, the reach for interactions, and the messages shown to the player.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public float m_maxInteractDistance = 5f;
    /// <summary>Height of the eye above the player's position.</summary>
    public float m_eyeHeight = 1.7f;

    Transform m_eyeTransform;
    /// <summary>Messages shown to this player, oldest first.</summary>
    public readonly List<(MessageHud.MessageType Type, string Text)> m_messages = new List<(MessageHud.MessageType, string)>();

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

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add((type, msg));
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
