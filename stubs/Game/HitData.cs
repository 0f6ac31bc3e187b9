// Stand-in for the game's own classes: HitData, one hit: its damage by type, where and how it lands, and who dealt it.

public class HitData
{
    public HitData.DamageTypes m_damage;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public HitData.HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_itemLevel;
    public int m_statusEffectHash;
    /// <summary>The attacker travels as its network id, as it would on the wire.</summary>
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public bool HaveAttacker() => !m_attacker.IsNone();

    /// <summary>The attacking character, or null when it has no live object here (gone, or never networked).</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales each damage type by the target's modifier for it; the modifier of the largest damage type is
    /// reported as the significant one.</summary>
    public void ApplyResistance(HitData.DamageModifiers modifiers, out HitData.DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Resist(ref m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        Resist(ref m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        Resist(ref m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        Resist(ref m_damage.m_chop, modifiers.m_chop, ref largest, ref significantModifier);
        Resist(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref largest, ref significantModifier);
        Resist(ref m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
        Resist(ref m_damage.m_frost, modifiers.m_frost, ref largest, ref significantModifier);
        Resist(ref m_damage.m_lightning, modifiers.m_lightning, ref largest, ref significantModifier);
        Resist(ref m_damage.m_poison, modifiers.m_poison, ref largest, ref significantModifier);
        Resist(ref m_damage.m_spirit, modifiers.m_spirit, ref largest, ref significantModifier);
    }

    private static void Resist(ref float damage, DamageModifier modifier, ref float largest, ref DamageModifier significant)
    {
        if (damage <= 0f) return;
        if (damage > largest)
        {
            largest = damage;
            significant = modifier;
        }
        damage *= Factor(modifier);
    }

    public static float Factor(DamageModifier modifier)
    {
        switch (modifier)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.Immune: return 0f;
            default: return 1f;
        }
    }

    /// <summary>Armour soaks the typed damage: damage below twice the armour is cut down steeply, larger damage loses
    /// the armour value. Each type keeps its share of the total.</summary>
    public void ApplyArmor(float armor)
    {
        float typed = m_damage.GetTotalDamage() - m_damage.m_damage;
        if (armor <= 0f || typed <= 0f) return;
        float after = armor < typed / 2f ? typed - armor : typed * typed / (4f * armor);
        float keep = after / typed;
        float trueDamage = m_damage.m_damage;
        m_damage.Modify(keep);
        m_damage.m_damage = trueDamage;
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public HitData.DamageModifier m_blunt;
        public HitData.DamageModifier m_slash;
        public HitData.DamageModifier m_pierce;
        public HitData.DamageModifier m_chop;
        public HitData.DamageModifier m_pickaxe;
        public HitData.DamageModifier m_fire;
        public HitData.DamageModifier m_frost;
        public HitData.DamageModifier m_lightning;
        public HitData.DamageModifier m_poison;
        public HitData.DamageModifier m_spirit;

        /// <summary>Sets each listed type's modifier when it protects better than the one already there.</summary>
        public void Apply(List<HitData.DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (HitData.DamageModPair pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) m_blunt = Better(m_blunt, pair.m_modifier);
                if ((pair.m_type & DamageType.Slash) != 0) m_slash = Better(m_slash, pair.m_modifier);
                if ((pair.m_type & DamageType.Pierce) != 0) m_pierce = Better(m_pierce, pair.m_modifier);
                if ((pair.m_type & DamageType.Chop) != 0) m_chop = Better(m_chop, pair.m_modifier);
                if ((pair.m_type & DamageType.Pickaxe) != 0) m_pickaxe = Better(m_pickaxe, pair.m_modifier);
                if ((pair.m_type & DamageType.Fire) != 0) m_fire = Better(m_fire, pair.m_modifier);
                if ((pair.m_type & DamageType.Frost) != 0) m_frost = Better(m_frost, pair.m_modifier);
                if ((pair.m_type & DamageType.Lightning) != 0) m_lightning = Better(m_lightning, pair.m_modifier);
                if ((pair.m_type & DamageType.Poison) != 0) m_poison = Better(m_poison, pair.m_modifier);
                if ((pair.m_type & DamageType.Spirit) != 0) m_spirit = Better(m_spirit, pair.m_modifier);
            }
        }

        private static HitData.DamageModifier Better(HitData.DamageModifier current, HitData.DamageModifier added)
        {
            if (current == DamageModifier.Ignore) return current;
            if (current == DamageModifier.Normal) return added;
            return Protection(added) > Protection(current) ? added : current;
        }

        private static int Protection(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.VeryWeak: return 0;
                case DamageModifier.Weak: return 1;
                case DamageModifier.Resistant: return 3;
                case DamageModifier.VeryResistant: return 4;
                case DamageModifier.Immune: return 5;
                default: return 2;
            }
        }
    }

    [Serializable]
    public struct DamageModPair
    {
        public HitData.DamageType m_type;
        public HitData.DamageModifier m_modifier;
    }

    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning,
    }

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>True damage: no resistance or armour touches it.</summary>
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
        /// <summary>Extra damage that only non-player targets take.</summary>
        public float m_nonPlayer;

        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
            m_nonPlayer *= multiplier;
        }

        /// <summary>This damage plus another, type by type (a weapon's damage plus its per-quality damage).</summary>
        public DamageTypes Add(DamageTypes other, float times = 1f)
        {
            DamageTypes d = this;
            d.m_damage += other.m_damage * times;
            d.m_blunt += other.m_blunt * times;
            d.m_slash += other.m_slash * times;
            d.m_pierce += other.m_pierce * times;
            d.m_chop += other.m_chop * times;
            d.m_pickaxe += other.m_pickaxe * times;
            d.m_fire += other.m_fire * times;
            d.m_frost += other.m_frost * times;
            d.m_lightning += other.m_lightning * times;
            d.m_poison += other.m_poison * times;
            d.m_spirit += other.m_spirit * times;
            d.m_nonPlayer += other.m_nonPlayer * times;
            return d;
        }
    }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Burning, Freezing, Poisoned }
}
