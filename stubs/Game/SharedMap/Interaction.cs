// Stand-in for the game's MessageHud (the local player's on-screen messages) and Character.Message (a message to a character, shown when he is the local player).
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

public partial class Character
{
    /// <summary>Shows a message when this is the local player; others see nothing.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }
}
