// Stand-in for the game's ZPlayFabSocket: a relayed-party connection's state and its party-reset monitor.
public class ZPlayFabSocket
{
    private enum State { IDLE, CONNECTING, CONNECTED, CLOSING, CLOSED }

    private State m_state = State.IDLE;
    private bool m_partyResetting;

    public void Connect() => m_state = State.CONNECTED;
    public void Close() => m_state = State.CLOSED;
    public bool IsConnected() => m_state == State.CONNECTED;
    /// <summary>The party behind the connection is being rebuilt (sends wait until it is done).</summary>
    public void SetPartyReset(bool resetting) => m_partyResetting = resetting;

    private bool PartyResetInProgress() => m_partyResetting;
}
