using UnityEngine;

namespace TenthWorld.Spells
{
    /// <summary>What the caster is aiming at, from <see cref="SpellAim.Compute"/>.</summary>
    internal sealed class AimInfo
    {
        /// <summary>The wanted character under the crosshair or picked by aim assist; null when none.</summary>
        public Character Target;
        /// <summary>Where the camera ray stopped, clamped to the spell's range from the player.</summary>
        public Vector3 Point;
        /// <summary>Unit direction from the muzzle to the point.</summary>
        public Vector3 Dir;
        /// <summary>Where spell effects leave the caster's hand.</summary>
        public Vector3 Muzzle;
        public Vector3 CamPos;
        public Vector3 CamDir;
        /// <summary>The ray first struck the world rather than a character.</summary>
        public bool HitSolid;
    }

    /// <summary>How a target fared against a spell's save.</summary>
    internal enum SaveResult
    {
        /// <summary>No save was rolled: the spell has none, or it was not allowed.</summary>
        NoSave,
        Saved,
        Failed,
    }

    /// <summary>Which spells need a focus in hand (config Focus.RequireFor).</summary>
    public enum FocusRequirement
    {
        None,
        Offensive,
        All,
    }
}
