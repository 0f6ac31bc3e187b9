// Stand-in for the game's own classes: Attack, how a weapon attacks: its animation, stamina cost and, for ranged
// attacks, the projectile it fires.

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public GameObject m_spawnOnHit;
    public GameObject m_spawnOnTrigger;

    public Attack Clone() => (Attack)MemberwiseClone();
}
