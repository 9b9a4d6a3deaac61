// Stand-in for the game's MessageHud (the local player's on-screen messages: a list at the top left and one in the centre, each shown for a while) and Character.Message (a message to a character, shown when he is the local player).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Seconds a message stays on screen.</summary>
    public float m_messageDuration = 10f;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    readonly List<(float Time, string Text)> m_topLeft = new List<(float, string)>();
    float m_centerTime;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        if (m_messageText == null) m_messageText = Text("TopLeftMessages");
        if (m_messageCenterText == null) m_messageCenterText = Text("CenterMessage");
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    TMP_Text Text(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        if (type == MessageType.Center) { m_centerTime = Time.time; m_messageCenterText.text = text; }
        else m_topLeft.Add((Time.time, text));
        Update();
    }

    /// <summary>Messages older than their time leave the screen.</summary>
    void Update()
    {
        m_topLeft.RemoveAll(message => Time.time - message.Time > m_messageDuration);
        m_messageText.text = string.Join("\n", m_topLeft.ConvertAll(message => message.Text));
        if (Time.time - m_centerTime > m_messageDuration) m_messageCenterText.text = "";
    }
}

public partial class Character
{
    /// <summary>Shows a message when this is the local player; others see nothing.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }
}
