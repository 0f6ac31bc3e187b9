// Stand-in for the game's own classes: PlayerController, which turns the input into the local player's controls each
// physics frame.

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>Whether the game takes player input now (false while the player is in a cutscene or dead).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TakeInput(bool look = false)
    {
        Player player = Player.m_localPlayer;
        return player != null && !player.IsDead() && !player.InCutscene();
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput() || !m_character.TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += m_character.transform.forward;
        if (ZInput.GetButton("Backward")) move -= m_character.transform.forward;
        if (ZInput.GetButton("Right")) move += m_character.transform.right;
        if (ZInput.GetButton("Left")) move -= m_character.transform.right;
        bool attackHold = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
        bool attack = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack");
        bool secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack");
        bool blockHold = ZInput.GetButton("Block");
        bool block = ZInput.GetButtonDown("Block");
        m_character.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, ZInput.GetButtonDown("Jump"),
            ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
    }
}
