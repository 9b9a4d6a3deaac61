// Stand-in for the game's RandEventSystem and RandomEvent: a timed event (a raid) at a place; who stands within its range is inside it.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    /// <summary>Seconds the event lasts.</summary>
    public float m_duration = 60f;
    /// <summary>Horizontal radius of the event's area.</summary>
    public float m_eventRange = 60f;
    public Vector3 m_pos;
    /// <summary>Seconds the event has run.</summary>
    public float m_time;
    public bool m_active;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();

    public bool IsActive() => m_active;
    public float GetTime() => m_time;
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    /// <summary>The events the world knows, by name.</summary>
    public List<RandomEvent> m_events = new List<RandomEvent>();

    RandomEvent m_activeEvent;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
        // Each copy gets its own list (the engine copies field values from the original).
        m_events = new List<RandomEvent>(m_events);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time >= m_activeEvent.m_duration)
        {
            m_activeEvent.m_active = false;
            m_activeEvent = null;
        }
    }

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;

    public RandomEvent GetEvent(string name)
    {
        foreach (RandomEvent ev in m_events) if (ev.m_name == name && ev.m_enabled) return ev;
        return null;
    }

    /// <summary>Starts a copy of a known event at a place (replacing any running one). False when there is no such event.</summary>
    public bool SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent template = GetEvent(name);
        if (template == null) return false;
        SetRandomEvent(template.Clone(), pos);
        return true;
    }

    /// <summary>Starts an event at a place (null ends the running one).</summary>
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_activeEvent != null) m_activeEvent.m_active = false;
        m_activeEvent = ev;
        if (ev == null) return;
        ev.m_pos = pos;
        ev.m_time = 0f;
        ev.m_active = true;
    }

    public void ResetRandomEvent() => SetRandomEvent(null, Vector3.zero);

    /// <summary>Whether a position lies within the event's horizontal range of its place.</summary>
    private bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) => re != null && Utils.DistanceXZ(position, re.m_pos) <= re.m_eventRange;

    public bool IsAnyPlayerInEventArea(RandomEvent re)
    {
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && IsInsideRandomEventArea(re, player.transform.position)) return true;
        return false;
    }
}
