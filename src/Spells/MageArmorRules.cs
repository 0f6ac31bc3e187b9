/*
 * Pure Mage Armor and duration math with no game state, fed arrays and config values by MageArmor.
 * Minimum picks a biome tier from the character level, scales that tier's anchor by Blood Magic
 * skill and highest spell level, and caps it. The duration helpers turn in-game hours into real
 * seconds from the day length and compare world times for expiry.
 */
using System;
namespace TenthWorld.Spells;
public static class MageArmorRules {
    public const string DefaultAnchors="6,21,33,45,63,72,99,115", DefaultCaps="6,24,42,60,78,96,114,130", DefaultBiomeLevels="1,3,5,7,10,13,16,19";
    public const float DefaultHours=8f, MinHours=1f, MaxHours=72f; public const double VanillaDayLengthSec=1200.0;
    public const string ArmorMessage="Mage Armor needs robes, leather or no armor.";
    /// <summary>
    /// Returns the last index whose start is at or below level, or 0 if none; with default starts,
    /// level 6 passes 1, 3 and 5 and gives 2.
    /// </summary>
    public static int Biome(int level,int[] starts){int b=0;for(int i=0;i<starts.Length;i++)if(level>=starts[i])b=i;return b;}
    /// <summary>
    /// Example with defaults: level 6 gives tier 2 (anchor 33, cap 42); skill 50 gives
    /// 0.6+0.4*0.5=0.8; highest spell level 3 gives 1.06; 33*0.8*1.06=27.984, ceiling 28, under the
    /// cap.
    /// </summary>
    public static float Minimum(int level,int highestSpellLevel,float bloodMagic,float[] anchors,float[] caps,int[] starts,float perSpellLevel=.03f,float skillFloor=.6f){int i=Math.Min(Biome(level,starts),Math.Min(anchors.Length,caps.Length)-1);float f=Math.Max(0f,Math.Min(1f,bloodMagic/100f));float raw=anchors[i]*(skillFloor+(1f-skillFloor)*f)*(1f+perSpellLevel*(Math.Max(1,highestSpellLevel)-1));return Math.Min(caps[i],UnityEngine.Mathf.Ceil(Math.Max(0f,raw)));}
    public static float Armor(float worn,float minimum)=>Math.Max(worn,minimum);
    /// <summary>
    /// NaN becomes 8 hours; infinities clamp to 1 or 72.
    /// </summary>
    public static float ClampHours(float hours)=>float.IsNaN(hours)?DefaultHours:Math.Max(MinHours,Math.Min(MaxHours,hours));
    /// <summary>
    /// A non-positive, NaN or infinite day length uses 1200; 8 hours is 8/24 of a day, so 400
    /// seconds at 1200.
    /// </summary>
    public static float DurationSeconds(float hours,double dayLengthSec){double day=dayLengthSec>0&&!double.IsNaN(dayLengthSec)&&!double.IsInfinity(dayLengthSec)?dayLengthSec:VanillaDayLengthSec;return (float)(ClampHours(hours)/24.0*day);}
    public static double ExpiryAt(double castTime,float hours,double dayLengthSec)=>castTime+DurationSeconds(hours,dayLengthSec);
    /// <summary>
    /// Time used so far of a ttl-long effect: ttl 400 expiring at 1000 with now 900 gives 300, and
    /// past expiry the result exceeds ttl.
    /// </summary>
    public static float Elapsed(float ttl,double now,double expiresAt)=>(float)Math.Max(0,ttl-(expiresAt-now));
    /// <summary>
    /// Exactly at expiresAt still counts as active.
    /// </summary>
    public static bool Expired(double now,double expiresAt)=>now>expiresAt;
    public static string DurationText(float hours)=>"Lasts "+ClampHours(hours).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+" in-game hours (or until you die).";
    /// <summary>
    /// Relies on enum order: any category up to Light passes.
    /// </summary>
    public static bool ArmorAllows(TenthWorld.Core.ArmorCategory worn)=>worn<=TenthWorld.Core.ArmorCategory.Light;
    public static float Armor(float worn,float minimum,bool allowed)=>allowed?Math.Max(worn,minimum):worn;
}
/// <summary>
/// Raises the revision to at least 2, migrates stamina only when the revision is below 1, and
/// replaces null anchor or cap text with the defaults.
/// </summary>
public sealed class ConfigMigration { public int Revision; public float Stamina, LegacyMageArmor; public string Anchors, Caps; public static ConfigMigration Apply(int revision,float stamina,float legacyArmor,string anchors,string caps)=>new ConfigMigration{Revision=Math.Max(2,revision),Stamina=revision<1?CantripRules.MigrateDefault(stamina,5f,6f):stamina,LegacyMageArmor=legacyArmor,Anchors=anchors??MageArmorRules.DefaultAnchors,Caps=caps??MageArmorRules.DefaultCaps}; }
