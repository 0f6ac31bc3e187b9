/*
 * Awards Faith skill experience for healing allies, activating a guardian power, killing undead
 * with spirit damage, and crafting or tapping healing brews, and scales the power's duration and
 * cooldown by that skill. Awards made where the earner is not local go through Credit, which
 * trains directly or sends a routed RPC, so RegisterRpc must run before remote credits can land.
 * Radiant kills use two steps: an incoming-damage hook records the qualifying hit per undead
 * target, and the death event redeems it within 30 seconds. The power patches share the
 * thread-static PowerCaster, and the duration multiplier travels as a negative skillLevel decoded
 * on receipt.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TenthWorld.Features {
internal static class FaithTraining {
  internal const string CreditRpc="TWF_FaithCredit";
  internal static BepInEx.Configuration.ConfigEntry<float> HealingXp,PowerXp,UndeadXp,BrewingXp,DurationBonus,CooldownReduction;
  [ThreadStatic] internal static Player PowerCaster;
  /// <summary>
  /// Skill is clamped to 0..1 of 100 and a negative bonus counts as 0; e.g. skill 60, bonus 0.5
  /// gives 1 + 0.5 × 0.6 = 1.3.
  /// </summary>
  internal static float Duration(float skill,float bonus){return 1f+Math.Max(0f,bonus)*Math.Max(0f,Math.Min(1f,skill/100f));}
  /// <summary>
  /// Both factors are clamped to 0..1; e.g. skill 40, reduction 0.25 gives 1 − 0.25 × 0.4 = 0.9,
  /// and skill 100 gives 0.75.
  /// </summary>
  internal static float Cooldown(float skill,float reduction){return 1f-Math.Max(0f,Math.Min(1f,reduction))*Math.Max(0f,Math.Min(1f,skill/100f));}
  /// <summary>
  /// Case-insensitive: the name must contain "health" or "healing" and must not contain "base"; a
  /// null or empty name never matches.
  /// </summary>
  internal static bool IsHealingBrew(string name,bool consumable){return consumable&&!string.IsNullOrEmpty(name)&&name.IndexOf("base",StringComparison.OrdinalIgnoreCase)<0&&(name.IndexOf("health",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf("healing",StringComparison.OrdinalIgnoreCase)>=0);}
  /// <summary>
  /// Only gains count, so damage taken during the heal yields 0, as does any NaN reading.
  /// </summary>
  internal static float Healed(float before,float after){return !float.IsNaN(before)&&!float.IsNaN(after)?Math.Max(0f,after-before):0f;}
  internal static void Init(){
    HealingXp=TenthWorld.Core.TWConfig.Bind("Faith","XpPerHealthHealed",0.05f,"Faith experience per actual health restored to an ally.");
    PowerXp=TenthWorld.Core.TWConfig.Bind("Faith","ForsakenPowerXp",5f,"Faith experience for successfully activating a Forsaken power.");
    UndeadXp=TenthWorld.Core.TWConfig.Bind("Faith","RadiantUndeadKillXp",2f,"Faith experience for killing an undead enemy with radiant damage.");
    BrewingXp=TenthWorld.Core.TWConfig.Bind("Faith","HealingBrewXp",2f,"Faith experience for tapping a completed healing mead batch.");
    // The 0..5 range bounds Duration to 1..6, which is exactly the band the receive patch accepts.
    DurationBonus=TenthWorld.Core.TWConfig.Bind("Faith","ForsakenDurationBonus",0.5f,"Extra Forsaken duration at Faith 100.",new BepInEx.Configuration.AcceptableValueRange<float>(0f,5f));
    // Capped at 0.95 so the cooldown multiplier never drops below 0.05.
    CooldownReduction=TenthWorld.Core.TWConfig.Bind("Faith","ForsakenCooldownReduction",0.25f,"Forsaken cooldown reduction at Faith 100.",new BepInEx.Configuration.AcceptableValueRange<float>(0f,0.95f));
    TenthWorld.Core.DamagePipeline.OnCharacterDied+=OnDied;
    // Every incoming hit on an undead target passes through TrackRadiant and replaces that
    // target's record.
    TenthWorld.Core.DamagePipeline.AddIncoming(900,"faith.radiant-credit",TrackRadiant);
  }
  /// <summary>
  /// The sender is ignored; Train does its own validation of the amount and the local player.
  /// </summary>
  internal static void RegisterRpc(){ZRoutedRpc.instance.Register<float>(CreditRpc,(s,amt)=>Train(amt));}
  internal static void Train(float amount){
    var p=Player.m_localPlayer;
    // Only a present local player with a confirmed character is trained, and non-finite amounts
    // are dropped.
    if(p==null||TenthWorld.Core.CharacterApi.Local==null||!TenthWorld.Core.CharacterApi.Local.Confirmed||float.IsNaN(amount)||float.IsInfinity(amount)) return;
    // Zero or negative amounts are ignored, and one call grants at most 1000.
    if(amount>0f) p.RaiseSkill(TenthWorld.Core.Faith.Skill,Math.Min(amount,1000f));
  }
  internal static void Credit(long peer,float amount){
    if(amount<=0f) return;
    // Peer 0, no RPC system, or our own UID means the earner is local; otherwise the amount is
    // sent to that peer's handler.
    if(peer==0||ZRoutedRpc.instance==null||peer==ZNet.GetUID()) Train(amount);
    else ZRoutedRpc.instance.InvokeRoutedRPC(peer,CreditRpc,amount);
  }
  /// <summary>
  /// Weak keys let records disappear with their characters without explicit cleanup.
  /// </summary>
  static readonly ConditionalWeakTable<Character,RadiantCredit> Radiant=new ConditionalWeakTable<Character,RadiantCredit>();
  sealed class RadiantCredit {
    internal HitData Hit;
    internal Player Attacker;
    internal float Until;
  }
  static void TrackRadiant(Character target,HitData hit){
    if(!FeatureState.IsUndead(target)) return;
    // Clearing first means any later non-qualifying hit cancels earlier radiant credit.
    Radiant.Remove(target);
    var attacker=hit.GetAttacker() as Player;
    // Credit needs a player attacker, positive spirit damage, an untamed hostile target, and
    // expires 30 seconds later.
    if(attacker!=null&&hit.m_damage.m_spirit>0f&&!target.IsTamed()&&BaseAI.IsEnemy(attacker,target)) Radiant.Add(target,new RadiantCredit{Hit=hit,Attacker=attacker,Until=Time.time+30f});
  }
  static void OnDied(Character target,HitData hit){
    RadiantCredit credit;
    if(target==null||hit==null||!Radiant.TryGetValue(target,out credit)) return;
    Radiant.Remove(target);
    // Credited only in time and if the killing hit is the recorded one or itself carries spirit
    // damage.
    if(Time.time>credit.Until||(!ReferenceEquals(hit,credit.Hit)&&hit.m_damage.m_spirit<=0f)) return;
    if(credit.Attacker==null||credit.Attacker.m_nview==null||!credit.Attacker.m_nview.IsValid()) return;
    // XP goes to whichever peer owns the attacker's ZDO.
    Credit(credit.Attacker.m_nview.GetZDO().GetOwner(),UndeadXp.Value);
  }
}
[HarmonyPatch(typeof(Character),"RPC_Heal")]
internal static class Patch_Faith_Heal {
  /// <summary>
  /// Health before the heal is passed to the postfix.
  /// </summary>
  static void Prefix(Character __instance,out float __state){__state=__instance.GetHealth();}
  static void Postfix(Character __instance,long sender,float __state){
    // Only the owning instance counts, so each heal is credited once.
    if(__instance.m_nview==null||!__instance.m_nview.IsOwner()) return;
    // Sender 0 means a local call; otherwise the caster is the player whose ZDO is owned by that
    // peer.
    var caster=sender==0?Player.m_localPlayer:Player.GetAllPlayers().Find(p=>p.m_nview!=null&&p.m_nview.IsValid()&&p.m_nview.GetZDO().GetOwner()==sender);
    // Self-heals and heals on non-allies earn nothing.
    if(caster==null||caster==__instance||!Targeting.IsAlly(caster,__instance)) return;
    // E.g. 40 health actually restored × 0.05 = 2 XP.
    FaithTraining.Credit(sender,FaithTraining.Healed(__state,__instance.GetHealth())*FaithTraining.HealingXp.Value);
  }
}
[HarmonyPatch(typeof(Player),"ActivateGuardianPower")]
internal static class Patch_Faith_Power {
  static void Prefix(Player __instance,out float __state){
    __state=__instance.m_guardianPowerCooldown;
    // Marks the caster only when the power was ready, so the status effect patch can recognise the
    // power's own effect.
    if(__instance==Player.m_localPlayer&&__state<=0f&&__instance.m_guardianSE!=null) FaithTraining.PowerCaster=__instance;
  }
  static void Postfix(Player __instance,float __state){
    // Continues only if this call started a cooldown (from ≤ 0 to > 0).
    if(__instance!=Player.m_localPlayer||__state>0f||__instance.m_guardianPowerCooldown<=0f) return;
    // E.g. a 1200 cooldown at skill 100 with reduction 0.25 becomes 900.
    __instance.m_guardianPowerCooldown*=FaithTraining.Cooldown(__instance.GetSkillLevel(TenthWorld.Core.Faith.Skill),FaithTraining.CooldownReduction.Value);
    FaithTraining.Train(FaithTraining.PowerXp.Value);
  }
  /// <summary>
  /// Finalizer runs even on exceptions, so later unrelated status effects are not stretched.
  /// </summary>
  static void Finalizer(){FaithTraining.PowerCaster=null;}
}
[HarmonyPatch(typeof(SEMan),nameof(SEMan.AddStatusEffect),new Type[]{typeof(int),typeof(bool),typeof(int),typeof(float),typeof(short)})]
internal static class Patch_Faith_PowerDurationSend {
  static void Prefix(int nameHash,ref float skillLevel){
    var p=FaithTraining.PowerCaster;
    // The multiplier is sent negated, e.g. 1.3 becomes −1.3, for the receive patch to decode.
    if(p!=null&&p.m_guardianSE!=null&&nameHash==p.m_guardianSE.NameHash())
      skillLevel=-FaithTraining.Duration(p.GetSkillLevel(TenthWorld.Core.Faith.Skill),FaithTraining.DurationBonus.Value);
  }
}
[HarmonyPatch(typeof(SEMan),"Internal_AddStatusEffect")]
internal static class Patch_Faith_PowerDurationReceive {
  static void Postfix(SEMan __instance,int nameHash,float skillLevel){
    // Only −6..−1 is treated as an encoded multiplier; ordinary non-negative skill levels pass
    // untouched.
    if(skillLevel>-1f||skillLevel< -6f) return;
    var prefab=ObjectDB.instance?.GetStatusEffect(nameHash);
    var local=__instance.GetStatusEffect(nameHash);
    if(prefab==null||local==null||!prefab.name.StartsWith("GP_",StringComparison.Ordinal)) return;
    // E.g. a prefab TTL of 300 with −1.3 gives 390.
    local.m_ttl=prefab.m_ttl*(-skillLevel);
  }
}
[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.DoCrafting))]
internal static class Patch_Faith_PotionCraft {
  /// <summary>
  /// A null Name means the craft is not tracked.
  /// </summary>
  struct CraftState{internal string Name;internal int Before;}
  static void Prefix(InventoryGui __instance,Player player,out CraftState __state){
    __state=default(CraftState);
    var item=__instance.m_craftRecipe?.m_item;
    // Skips upgrades and crafts by anyone other than the local player.
    if(player!=Player.m_localPlayer||item==null||__instance.m_craftUpgradeItem!=null) return;
    if(!FaithTraining.IsHealingBrew(item.gameObject.name,item.m_itemData.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Consumable)) return;
    __state.Name=item.m_itemData.m_shared.m_name;
    // Counting before crafting lets the postfix compute how many were made.
    __state.Before=player.GetInventory().CountItems(__state.Name,-1,true);
  }
  static void Postfix(Player player,CraftState __state){
    if(__state.Name==null) return;
    int after=player.GetInventory().CountItems(__state.Name,-1,true)-__state.Before;
    // E.g. 3 potions crafted × 2 = 6 XP.
    if(after>0) FaithTraining.Train(after*FaithTraining.BrewingXp.Value);
  }
}
[HarmonyPatch(typeof(Fermenter),"RPC_Tap")]
internal static class Patch_Faith_Brewing {
  static void Prefix(Fermenter __instance,out bool __state){
    __state=false;
    // Evaluated before tapping because the contents are gone afterwards.
    if(!__instance.m_nview.IsOwner()||__instance.GetStatus()!=Fermenter.Status.Ready) return;
    var conversion=__instance.GetItemConversion(__instance.GetContent());
    // No conversion gives an empty name, which IsHealingBrew rejects.
    string name=(conversion?.m_to)?.gameObject.name??"";
    __state=FaithTraining.IsHealingBrew(name,conversion?.m_to?.m_itemData.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Consumable);
  }
  static void Postfix(Fermenter __instance,long sender,bool __state){
    // Empty contents after the tap confirm the batch was taken, and the tapping peer is credited.
    if(__state&&string.IsNullOrEmpty(__instance.GetContent())) FaithTraining.Credit(sender,FaithTraining.BrewingXp.Value);
  }
}
}
