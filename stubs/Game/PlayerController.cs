// Stand-in for the game's PlayerController: the local player's input, handed to Player.SetControls every physics step (set the fields to "press keys").
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public Vector3 m_moveDir;
    public bool m_run, m_crouch, m_autoRun, m_block, m_blockHold, m_attackHold, m_secondaryAttackHold;
    /// <summary>Presses: each counts once and is released after the step that used it.</summary>
    public bool m_attack, m_secondaryAttack, m_jump, m_dodge;

    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput(false)) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); m_attack = m_secondaryAttack = m_jump = m_dodge = false; return; }
        m_character.SetControls(m_moveDir, m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_run, m_autoRun, m_dodge);
        m_attack = m_secondaryAttack = m_jump = m_dodge = false;
    }
}
