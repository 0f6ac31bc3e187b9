// Stand-in for the game's own classes: GameCamera, with only the members the mod uses.

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    /// <summary>The view follows the local player: from its eyes, where it faces, tilted by its look pitch.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.GetEyePoint();
        transform.rotation = Quaternion.LookRotation(player.GetLookDir()) * Quaternion.Euler(player.m_lookPitch, 0f, 0f);
    }
}
