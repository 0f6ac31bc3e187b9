// Stand-in for the game's own classes: Game, the running world session. A respawn request puts the local player
// back at the spawn point once its delay has passed.

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_localDamgeTakenRate = 1f;
    private float m_respawnAt = -1f;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public void RequestRespawn(float delay, bool afterDeath = false) => m_respawnAt = Time.time + delay;

    private void Update()
    {
        if (m_respawnAt < 0f || Time.time < m_respawnAt) return;
        m_respawnAt = -1f;
        GameHost.SpawnLocalPlayer();
    }
}
