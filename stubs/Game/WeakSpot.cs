// Stand-in for the game's own classes: WeakSpot, a part of a creature with resistances of its own.

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}
