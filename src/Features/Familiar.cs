/*
 * Summons one tamed hound per player name, cloned from Wolf_spiritcaller and tinted red, with
 * health, damage and fire scaled by BloodMagic, feature tier and level. The hound's ZDO holds the
 * owner's name and a fire value. Find looks hounds up by name, and the Character.Damage prefix
 * adds the stored fire to hits from any non-player attacker carrying it. Registration waits on
 * Jotunn's creature event and unsubscribes after its first success, so Hook must run at startup.
 * FeatureTint replaces renderer materials with tinted copies cached by source material and colour.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TenthWorld.Features {
internal static class Familiar {
  public const string Prefab="TW_PactHound";
  public const string Mark="TWF_fam";
  public const string FireKey="TWF_fam_fire";
  public static readonly int FireHash=StringExtensionMethods.GetStableHashCode(FireKey);
  const string BaseWolf="Wolf_spiritcaller";
  static bool _registered;
  static Character _cached;
  /// <summary>
  /// Find reuses its last result until this time, 0.5 seconds after a scan.
  /// </summary>
  static float _cacheAt;

  static Character Find(string owner){
    // Inside the window the cached result, including a null one, is returned unless the hound has
    // died.
    if(Time.time<_cacheAt&&(_cached==null||!_cached.IsDead())) return _cached;
    _cacheAt=Time.time+0.5f; _cached=null;
    var all=Character.GetAllCharacters();
    for(int i=0;i<all.Count;i++){
      var c=all[i];
      if(c==null||c.IsDead()||c.m_nview==null||!c.m_nview.IsValid()) continue;
      // The first living, valid character whose mark equals the owner name is taken.
      if(c.m_nview.GetZDO().GetString(Mark,"")==owner){_cached=c;break;}
    }
    return _cached;
  }

  public static bool Alive{
    get{var p=Player.m_localPlayer; return p!=null&&Find(p.GetPlayerName())!=null;}
  }

  public static bool Summon(Player p,out string fail){
    fail=null;
    var prefab=ZNetScene.instance!=null?ZNetScene.instance.GetPrefab(Prefab):null;
    if(prefab==null){
      fail="The pact hound could not be called (its prefab is missing).";
      TenthWorld.Core.TWLog.Warn("[Features] TW_PactHound prefab missing");
      return false;
    }
    // The charge is spent before spawning and refunded if the spawn fails.
    if(!TenthWorld.Core.CharacterApi.TrySpendFeature("pact_familiar",1)){
      fail="Pact Familiar is used up until you take a short rest.";
      return false;
    }
    string owner=p.GetPlayerName();
    // Any existing hound for this owner is dismissed, keeping one per owner.
    var old=Find(owner); if(old!=null) Unsummon(old);
    _cached=null;
    Vector3 at=p.transform.position+p.transform.forward*2.2f;
    RaycastHit hit;
    // Ray from 3 above down 12 units; the ground is used only within 4 of the player's height,
    // else the hound appears at the player's feet.
    if(Physics.Raycast(at+Vector3.up*3f,Vector3.down,out hit,12f,Targeting.SolidMask,QueryTriggerInteraction.Ignore)&&Mathf.Abs(hit.point.y-p.transform.position.y)<4f) at.y=hit.point.y+0.1f;
    else at=p.transform.position+Vector3.up*0.1f;
    var go=UnityEngine.Object.Instantiate(prefab,at,Quaternion.Euler(0f,UnityEngine.Random.value*360f,0f));
    var nview=go.GetComponent<ZNetView>(); var creature=go.GetComponent<Character>();
    if(nview==null||!nview.IsValid()||creature==null){
      if(go!=null){
        if(ZNetScene.instance!=null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
      }
      TenthWorld.Core.CharacterApi.RefundFeature("pact_familiar");
      fail="The pact hound could not be called.";
      return false;
    }
    float scale=FeatureState.Tier(1);
    float power=TenthWorld.Core.Scaling.Factor(p,Skills.SkillType.BloodMagic);
    // Health never falls below 10.
    float hp=Mathf.Max(10f,TenthWorld.Core.Scaling.Value((FeatureCfg.FamiliarHpBase.Value+FeatureCfg.FamiliarHpPerLevel.Value*FeatureState.Level)*scale,p,Skills.SkillType.BloodMagic));
    float fire=TenthWorld.Core.Scaling.Value(FeatureCfg.FamiliarFirePower.Value*scale,p,Skills.SkillType.BloodMagic);
    // Find reads Mark and the damage patch reads FireKey.
    var zdo=nview.GetZDO(); zdo.Set(ZDOVars.s_randomSkillFactor,FeatureCfg.FamiliarDamage.Value*scale*power); zdo.Set(Mark,owner); zdo.Set(FireKey,fire);
    creature.SetMaxHealth(hp); creature.SetHealth(hp);
    var tame=go.GetComponent<Tameable>(); if(tame!=null) tame.Command(p,false);
    // Primes the cache so Find sees the new hound immediately.
    _cached=creature; _cacheAt=Time.time+0.5f;
    SpellBridge.FxOneShot("fx_summon_spirit_spawn",at,Vector3.up);
    TenthWorld.Core.Scaling.Train(p,Skills.SkillType.BloodMagic,1f);
    FeatureUi.Toast("A pact hound answers your call");
    return true;
  }
  static void Unsummon(Character c){
    // Failures are logged at debug level and the summon proceeds.
    try{ var tame=c.GetComponent<Tameable>(); if(tame!=null) tame.UnSummon(); }
    catch(Exception e){TenthWorld.Core.TWLog.Debug("[Features] unsummoning the old hound failed: "+e.Message);}
  }
  /// <summary>
  /// Within the current window Find then returns null until it expires.
  /// </summary>
  public static void Forget(){_cached=null;}

  internal static void Hook(){
    CreatureManager.OnVanillaCreaturesAvailable+=OnVanillaCreaturesAvailable;
  }

  static void OnVanillaCreaturesAvailable(){
    if(_registered) return;
    try{
      // Returning without unsubscribing lets a later event retry.
      if(PrefabManager.Instance.GetPrefab(BaseWolf)==null){
        TenthWorld.Core.TWLog.Warn("[Features] Wolf_spiritcaller is not available yet; the pact hound will be registered at the next menu start");
        return;
      }
      var creature=new CustomCreature(Prefab,BaseWolf,new Jotunn.Configs.CreatureConfig());
      var prefab=creature.Prefab;
      if(prefab==null){TenthWorld.Core.TWLog.Error("[Features] cloning Wolf_spiritcaller failed"); return;}
      var ch=prefab.GetComponent<Character>(); if(ch!=null) ch.m_name="$tw_pact_hound";
      FeatureTint.Apply(prefab,new Color(1.1f,0.22f,0.16f,1f));
      if(!CreatureManager.Instance.AddCreature(creature)){TenthWorld.Core.TWLog.Error("[Features] registering TW_PactHound failed"); return;}
      TenthWorld.Core.TWLoc.Add(new System.Collections.Generic.Dictionary<string,string>{{"tw_pact_hound","Pact Hound"}});
      _registered=true;
      // Unsubscribing after success stops repeat registration; _registered guards the same.
      CreatureManager.OnVanillaCreaturesAvailable-=OnVanillaCreaturesAvailable;
      TenthWorld.Core.TWLog.Info("[Features] prefab TW_PactHound registered");
    }
    catch(Exception e){TenthWorld.Core.TWLog.Error("[Features] pact hound registration failed: "+e);}
  }
}

internal static class FeatureTint {
  static readonly System.Collections.Generic.Dictionary<string,Material> Cache=new System.Collections.Generic.Dictionary<string,Material>();
  public static int Apply(GameObject root,Color mul){
    if(root==null) return 0;
    int n=0;
    // The key uses RGB rounded to three decimals; alpha is ignored.
    string key=mul.r.ToString("0.###")+","+mul.g.ToString("0.###")+","+mul.b.ToString("0.###");
    foreach(var r in root.GetComponentsInChildren<Renderer>(true)){
      if(!(r is SkinnedMeshRenderer||r is MeshRenderer)) continue;
      var mats=r.sharedMaterials; var next=new Material[mats.Length];
      for(int i=0;i<mats.Length;i++){
        var m=mats[i]; next[i]=m;
        if(m==null||!m.HasProperty("_Color")) continue;
        // Keyed per source material and colour, so each material is tinted once and shared among
        // renderers.
        string ck=m.GetInstanceID()+"|"+key;
        Material inst;
        // Also rebuilt if the cached material was destroyed.
        if(!Cache.TryGetValue(ck,out inst)||inst==null){
          inst=new Material(m){name=m.name+"_TWF"};
          inst.SetColor("_Color",inst.GetColor("_Color")*mul);
          Cache[ck]=inst;
        }
        next[i]=inst; n++;
      }
      r.sharedMaterials=next;
    }
    // Returns how many material slots were replaced.
    return n;
  }
}

[HarmonyLib.HarmonyPatch(typeof(Character),"Damage")]
internal static class Patch_Character_Damage_Familiar {
  static void Prefix(HitData hit) {
    try{
      if(hit==null||!hit.HaveAttacker()) return;
      var a=hit.GetAttacker();
      // Players never gain the bonus; only valid non-player attackers are checked.
      if(a==null||a.IsPlayer()||a.m_nview==null||!a.m_nview.IsValid()) return;
      float fire=a.m_nview.GetZDO().GetFloat(Familiar.FireHash,0f);
      // Fire is added on top of the hit's existing fire damage.
      if(fire>0f) hit.m_damage.m_fire+=fire;
    }
    catch(Exception e){TenthWorld.Core.TWLog.Debug("[Features] familiar fire failed: "+e.Message);}
  }
}
}
