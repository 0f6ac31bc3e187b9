using System;
using TenthWorld.Core;
using UnityEngine;

namespace TenthWorld.Features
{
    /// <summary>A class or racial ability the player presses: what the HUD tile shows and what the key runs.</summary>
    public interface IActiveFeature
    {
        string Id { get; }
        FeatureKey Key { get; }
        string Name { get; }
        Sprite Icon { get; }
        /// <summary>Seconds until it can be used again (0 when ready).</summary>
        float CooldownLeft { get; }
        /// <summary>A toggled ability is currently running (the tile glows).</summary>
        bool IsOn { get; }
        /// <summary>Short uses line under the tile; empty when there is nothing to count.</summary>
        string UsesText { get; }
        /// <summary>Uses the ability; false with a player message (empty for a silent refusal).</summary>
        bool TryActivate(Player p, out string failReason);
    }

    /// <summary>The fighting style chosen by a Fighter or Paladin.</summary>
    internal enum FStyle
    {
        None,
        Defense,
        GreatWeapon,
        Archery,
        Dueling,
    }

    /// <summary>Procedural Tiefling horn shapes.</summary>
    internal enum HornStyle
    {
        /// <summary>Rising, then sweeping back over the head.</summary>
        Swept,
        /// <summary>Curled ram horns.</summary>
        Ram,
        Straight,
    }

    /// <summary>The extra head parts a race's look adds.</summary>
    [Flags]
    internal enum LookParts
    {
        None = 0,
        Ears = 1,
        Tusks = 2,
        Horns = 4,
        DragonHead = 8,
    }

    /// <summary>Which band of the character creator a control row belongs to.</summary>
    internal enum CreatorBand
    {
        /// <summary>Frames and rows the race layout leaves alone.</summary>
        Ignore,
        Below,
        Hair,
        Beard,
    }

    /// <summary>
    /// Measures of the creator's rows, in panel units: the hair band, the room the Tiefling Horns
    /// row needs, and how far the lower rows rise when a Dragonborn hides hair and beard.
    /// </summary>
    internal sealed class CreatorLayoutPlan
    {
        public float HairTop;
        public float HairBottom;
        public float HornsHeight;
        public float Collapse;
    }
}
