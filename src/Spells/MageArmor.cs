/*
 * Works out and caches the Mage Armor floor from config strings, then hands the math to
 * MageArmorRules. Refresh rebuilds the parsed anchor, cap and biome-start arrays only when the
 * joined config text changes. Minimum calls Refresh before every calculation, so config edits take
 * effect on the next call. The duration and description helpers wrap the rule functions with live
 * config and world values.
 */
using System;
using System.Globalization;
using UnityEngine;
using TenthWorld.Core;
using TenthWorld.Effects;

namespace TenthWorld.Spells;
internal static class MageArmor {
    /// <summary>
    /// Parsed config cache; _key is the three raw config strings joined with '|', and a match skips
    /// reparsing.
    /// </summary>
    static string _key; static float[] _anchors,_caps; static int[] _starts;
    internal static void Refresh(){string key=SpellCfg.MageArmorAnchors.Value+"|"+SpellCfg.MageArmorCaps.Value+"|"+SpellCfg.MageArmorBiomeLevels.Value;
        if(key==_key)return; _key=key; _anchors=Parse(SpellCfg.MageArmorAnchors.Value,MageArmorRules.DefaultAnchors); _caps=Parse(SpellCfg.MageArmorCaps.Value,MageArmorRules.DefaultCaps);
        // Biome starts fall back to the defaults unless there are exactly eight entries and the
        // first is 1.
        _starts=CoreConfig.ParseIntList(SpellCfg.MageArmorBiomeLevels.Value); if(_starts.Length!=8||_starts[0]!=1)_starts=CoreConfig.ParseIntList(MageArmorRules.DefaultBiomeLevels);}
    /// <summary>
    /// Accepts only exactly eight comma-separated, finite, non-negative invariant-culture floats;
    /// anything else is replaced by parsing the fallback text instead.
    /// </summary>
    static float[] Parse(string text,string fallback){string[] p=text.Split(','); float[] v=new float[8];
        if(p.Length==8){bool ok=true;for(int i=0;i<8;i++)if(!float.TryParse(p[i],NumberStyles.Float,CultureInfo.InvariantCulture,out v[i])||v[i]<0||float.IsNaN(v[i])||float.IsInfinity(v[i]))ok=false;if(ok)return v;}
        return Parse(fallback,fallback);}
    internal static float Minimum(CharacterRecord r,float skill){if(r==null)return 0f; Refresh();
        return MageArmorRules.Minimum(r.Level,SpellPoints.HighestSpellLevel(r),skill,_anchors,_caps,_starts,SpellCfg.MageArmorPerSpellLevel.Value,SpellCfg.MageArmorSkillFloor.Value);}
    /// <summary>
    /// The local player uses its full local record, while any other player gets a record holding
    /// only class and level; Blood Magic skill drives the scaling either way.
    /// </summary>
    internal static float Minimum(Player p){ if(p==null)return 0f; var r=p==Player.m_localPlayer?CharacterApi.Local:new CharacterRecord{Class=CharacterApi.ClassOf(p),Level=CharacterApi.LevelOf(p)}; return Minimum(r,p.GetSkillLevel(Skills.SkillType.BloodMagic));}
    internal static string Description(float minimum,float current)=>"Your armor counts as at least "+minimum.ToString("0")+" (now "+current.ToString("0")+")."; internal static string Description(float minimum,float current,bool allowed)=>Description(minimum,current)+(allowed?"":" Inactive: "+MageArmorRules.ArmorMessage);
    internal static bool ArmorAllows(Player p)=>p!=null&&MageArmorRules.ArmorAllows(ArmorClassifier.Worn(p));
    /// <summary>
    /// A missing config entry falls back to the default hours before clamping.
    /// </summary>
    internal static float Hours=>MageArmorRules.ClampHours(SpellCfg.MageArmorHours!=null?SpellCfg.MageArmorHours.Value:MageArmorRules.DefaultHours);
    internal static double DayLengthSec=>EnvMan.instance!=null?EnvMan.instance.m_dayLengthSec:MageArmorRules.VanillaDayLengthSec;
    internal static float DurationSeconds()=>MageArmorRules.DurationSeconds(Hours,DayLengthSec);
    internal static string DurationText()=>MageArmorRules.DurationText(Hours);
    internal static bool TryWorldNow(out double now){now=0;if(ZNet.instance==null)return false;now=ZNet.instance.GetTimeSeconds();return true;}
}
