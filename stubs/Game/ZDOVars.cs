// Stand-in for the game's own classes: ZDOVars, the ZDO keys (name hashes) the mod reads and writes.

public class ZDOVars
{
    public static readonly int s_beardItem = "beardItem".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_hairColor = "hairColor".GetStableHashCode();
    public static readonly int s_hairItem = "hairItem".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxInstances = "maxInstances".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "randomSkillFactor".GetStableHashCode();
    public static readonly int s_skinColor = "skinColor".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}
