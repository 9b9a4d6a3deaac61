// Stand-in for the game's day cycle (EnvMan): the time of day from the server's clock, and the skip to morning that moves the day on (it raises the time-skip state that IsTimeSkipping reports).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnvMan
{
    /// <summary>Game seconds of one day; night is the first and last quarter.</summary>
    public long m_dayLengthSec = 1200;
    /// <summary>Real seconds a skip to morning takes to run the clock forward.</summary>
    public float m_skipDuration = 2f;

    double m_skipStart;
    double m_skipTarget;
    float m_skipTimer;

    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    public int GetDay() => (int)Math.Floor(Now / m_dayLengthSec);

    /// <summary>0 at midnight, 0.25 in the morning, 0.5 at noon, 0.75 in the evening.</summary>
    public float GetDayFraction()
    {
        double day = Now / m_dayLengthSec;
        return (float)(day - Math.Floor(day));
    }

    public bool IsNight()
    {
        float fraction = GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public bool IsAfternoon()
    {
        float fraction = GetDayFraction();
        return fraction > 0.5f && fraction < 0.75f;
    }

    /// <summary>Runs the server's clock forward to the next morning over m_skipDuration real seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        if (m_skipTime || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        double now = Now;
        double morning = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec + m_dayLengthSec * 0.25d;
        if (morning <= now) morning += m_dayLengthSec;
        m_skipStart = now;
        m_skipTarget = morning;
        m_skipTimer = 0f;
        m_skipTime = true;
    }

    void FixedUpdate()
    {
        if (!m_skipTime || ZNet.instance == null) return;
        m_skipTimer += Time.deltaTime;
        float t = m_skipDuration <= 0f ? 1f : Mathf.Clamp01(m_skipTimer / m_skipDuration);
        ZNet.instance.SetNetTime(m_skipStart + (m_skipTarget - m_skipStart) * t);
        if (t >= 1f) m_skipTime = false;
    }
}
