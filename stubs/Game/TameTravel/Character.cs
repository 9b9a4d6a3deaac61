// Stand-in for the game's Character and BaseAI (travel part): ground contact and fall tracking, the AI's path and spawn point, and moving toward a point.
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    float m_maxAirAltitude = -10000f;
    float m_lastGroundTouch;
    float m_fallTimer;
    bool m_groundContact;

    /// <summary>Forgets the ground the character stood on (as after being moved).</summary>
    private void ResetGroundContact()
    {
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
        m_lastGroundTouch = 0f;
        m_fallTimer = 0f;
    }
}

public partial class BaseAI
{
    /// <summary>The points the creature walks through toward its current goal.</summary>
    protected List<Vector3> m_path = new List<Vector3>();
    /// <summary>Where the creature came into the world (it wanders around it).</summary>
    protected Vector3 m_spawnPoint;

    /// <summary>One movement step toward a point (true once within the distance).</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run) => MoveTo(point, dist, run);
}
