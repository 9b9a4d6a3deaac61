// Stand-in for the game's MessageHud: the on-screen messages shown to the local player (kept as text).
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>The messages shown so far, oldest first.</summary>
    public readonly List<(MessageType Type, string Text)> m_messages = new List<(MessageType, string)>();

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0) => m_messages.Add((type, text));
}
