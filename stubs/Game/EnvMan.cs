// Stand-in for the game's own classes: EnvMan, the day cycle and weather. Days last m_dayLengthSec; night is the
// last third of each day. The weather follows the biome the local player stands in: Mountain is cold (freezing
// at night), DeepNorth freezing; rain (Swamp) is wet.

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    /// <summary>Seconds of game time at which the world started (day 1 morning).</summary>
    public double m_startTime;

    private void Awake() => instance = this;

    private static Heightmap.Biome LocalBiome => Player.m_localPlayer != null ? Heightmap.FindBiome(Player.m_localPlayer.transform.position) : Heightmap.Biome.Meadows;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsFreezing() => LocalBiome == Heightmap.Biome.DeepNorth || (LocalBiome == Heightmap.Biome.Mountain && instance != null && instance.IsNight());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCold() => LocalBiome == Heightmap.Biome.Mountain && !IsFreezing();
    public static bool IsWet() => LocalBiome == Heightmap.Biome.Swamp;

    private double DayFraction => ((ZNet.instance.GetTimeSeconds() + m_startTime) % m_dayLengthSec) / m_dayLengthSec;
    public int GetDay() => (int)((ZNet.instance.GetTimeSeconds() + m_startTime) / m_dayLengthSec) + 1;
    public bool IsNight() => DayFraction > 2.0 / 3.0;

    private void Update()
    {
        float nightInt = IsNight() ? 1f : 0f;
        SetEnv(this, 0f, nightInt, 0f, 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvMan env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.ambientLight = Color.Lerp(Color.white, new Color(0.1f, 0.1f, 0.15f), nightInt);
    }
}
