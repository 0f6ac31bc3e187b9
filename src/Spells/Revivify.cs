/*
 * Lets a Cleric of level 5 or higher, or a Paladin of level 9 or higher, return a fallen ally to
 * their tombstone and give back the skill levels that death cost. On death the local client
 * snapshots its skills, binds the new tombstone and stores the loss as JSON in player custom data,
 * reloading it on login. A cast asks the stone's owning client over RPC to recheck the caster and
 * the time window, and that client then broadcasts an offer. The dead player's client prompts,
 * respawns, teleports and takes the gear, and the take-all hook refunds the skills once.
 */
using System; using System.Collections.Generic; using System.Linq;
using HarmonyLib; using Newtonsoft.Json; using UnityEngine;
using TenthWorld.Core;
namespace TenthWorld.Spells;

/// <summary>
/// Loss record for one death: Stone rebuilds the tombstone's ZDOID from its two stored parts, Lost
/// maps a skill type number to the levels lost, and Consumed blocks a second refund.
/// </summary>
internal sealed class RevivifyRecord { public long Owner, StoneUser; public uint StoneId; public long DeathTicks; public bool Consumed; internal ZDOID Stone=>new ZDOID(StoneUser,StoneId); public Dictionary<int,float> Lost=new Dictionary<int,float>(); }
internal static class Revivify {
    /// <summary>
    /// Ticks are 100 ns, so dividing by 1e7 gives seconds, and a death 30 s ago is 3e8 ticks. A
    /// zero death time or one in the future is outside the window.
    /// </summary>
    internal static bool InWindow(long now,long death,float seconds)=>death>0 && now>=death && (now-death)/1e7d<=seconds;
    internal static bool ClaimMatches(RevivifyRecord record,long owner,ZDOID stone)=>record!=null&&!record.Consumed&&record.Owner==owner&&record.Stone==stone;
    /// <summary>
    /// A NaN or infinite current reads as 0, a bad or negative loss reads as 0, and the sum is held
    /// to 0–100, so 98 plus 5 gives 100.
    /// </summary>
    internal static float Refund(float current,float lost){if(float.IsNaN(current)||float.IsInfinity(current))current=0f;float l=float.IsNaN(lost)||float.IsInfinity(lost)?0f:Math.Max(0f,lost);return Math.Min(100f,Math.Max(0f,current)+l);}
    internal const string SaveKey="TW_RevivifyLoss";
    /// <summary>
    /// Client state for the local player's latest death: the pending stone id and position from an
    /// accepted offer, the prompt and progress flags, and a one-second retry time shared by the
    /// respawn and pickup steps.
    /// </summary>
    private static RevivifyRecord Current; private static ZDOID _pending=ZDOID.None; private static Vector3 _position; private static bool _accepted, _teleported, _prompt; private static float _retryAt;
    internal static void Init(){}
    private const string OfferRpc="TW_RevivifyOffer", RequestRpc="TW_RevivifyRequest";
    internal static void RegisterRpc(){ZRoutedRpc.instance.Register<ZDOID,long,Vector3,float>(OfferRpc,ReceiveOffer);}

    private static TombStone Aimed(CastCtx ctx){
        Transform cam=GameCamera.instance!=null?GameCamera.instance.transform:null;
        Vector3 from=cam!=null?cam.position:ctx.P.GetEyePoint(),dir=cam!=null?cam.forward:ctx.P.GetLookDir();
        // The ray length adds the camera-to-player distance so a third-person camera does not
        // shorten reach; the stone is then checked against Range from the player.
        if(!Physics.Raycast(from,dir,out RaycastHit hit,ctx.S.Range+Vector3.Distance(from,ctx.P.transform.position),SpellAim.RayMask))return null;
        var stone=hit.collider.GetComponentInParent<TombStone>();
        if(stone==null||Vector3.Distance(ctx.P.transform.position,stone.transform.position)>ctx.S.Range)return null;
        return stone;
    }
    internal static bool Check(CastCtx ctx,out string fail){fail=null;TombStone stone=Aimed(ctx);
        if(stone==null){fail="Aim at a fallen ally's tombstone.";return false;}var nview=stone.GetComponent<ZNetView>();var z=nview.GetZDO();
        if(stone.GetOwner()==ctx.P.GetPlayerID()){fail="Revivify needs a fallen ally.";return false;}
        // Caster-side check only; the stone's owner repeats the window test using its own tuning
        // value.
        if(!InWindow(ZNet.instance.GetTime().Ticks,z.GetLong(ZDOVars.s_timeOfDeath,0),SpellTuning.Get("RevivifyWindowSeconds"))){fail="This tombstone is outside Revivify's return window.";return false;}
        return true;
    }
    internal static bool Cast(CastCtx ctx,out string fail){if(!Check(ctx,out fail))return false;
        TombStone stone=Aimed(ctx);var nview=stone.GetComponent<ZNetView>();
        // Success here means only that the request was sent; the outcome is decided on the stone
        // owner's client.
        nview.InvokeRPC(RequestRpc,new object[]{ctx.P.GetZDOID(),SpellTuning.Get("RevivifyWindowSeconds")});
        return true;}
    internal static void RegisterStone(TombStone stone){var v=stone.GetComponent<ZNetView>();if(v==null||!v.IsValid())return;
        v.Register<ZDOID,float>(RequestRpc,(sender,casterId,window)=>{
            // Only the client owning the stone's ZDO acts, and it rechecks every condition itself.
            if(!v.IsOwner())return;
            var casterNZ=ZNetScene.instance.FindInstance(casterId);var c=casterNZ?.GetComponent<Player>();
            // The sender must own the caster's ZDO, so a request naming another player's character
            // is dropped.
            if(c==null||c.m_nview.GetZDO().GetOwner()!=sender||c.IsDead()||Downed.IsDowned(c))return;
            if(c.GetPlayerID()==stone.GetOwner()||Vector3.Distance(c.transform.position,stone.transform.position)>SpellData.Find("revivify").Range)return;
            ClassId cls=CharacterApi.ClassOf(c);int lvl=CharacterApi.LevelOf(c);
            bool ok=cls==ClassId.Cleric&&lvl>=5 || cls==ClassId.Paladin&&lvl>=9;
            if(!ok)return;
            float requested=Mathf.Min(window,SpellTuning.Get("RevivifyWindowSeconds"));
            if(!InWindow(ZNet.instance.GetTime().Ticks,v.GetZDO().GetLong(ZDOVars.s_timeOfDeath,0),requested))return;
            // Target 0 sends the offer to every peer, and ReceiveOffer filters it by owner.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L,OfferRpc,v.GetZDO().m_uid,stone.GetOwner(),stone.transform.position,requested);
        });
    }
    // Recipient side of the explicit offer above. Only the stone's owner's client reacts;
    // every other client (and every other caster) ignores the routed offer.
    private static void ReceiveOffer(long sender,ZDOID stone,long owner,Vector3 position,float window){
        var p=Player.m_localPlayer;if(p==null||p.GetPlayerID()!=owner)return;
        // An offer is taken only for the stone tied to the current unconsumed record, and only
        // while no prompt or other offer is pending, so repeated offers are ignored.
        if(Current==null||Current.Owner!=owner||Current.Consumed||Current.Stone!=stone||_prompt||!_pending.IsNone())return;
        _pending=stone;_position=position;_accepted=_teleported=false;
    }
    /// <summary>
    /// Per-frame step through prompt, respawn, teleport and gear pickup; each stage returns early
    /// until its condition holds.
    /// </summary>
    internal static void Tick(){Player p=Player.m_localPlayer;if(p==null||_pending.IsNone()||Current==null)return;
        if(!ClaimMatches(Current,p.GetPlayerID(),_pending)){_pending=ZDOID.None;_accepted=false;return;}
        if(!_accepted){if(_prompt||UnifiedPopup.instance==null)return;_prompt=true;
        UnifiedPopup.Push(new YesNoPopup("Revivify","Return to your tombstone?",()=>{UnifiedPopup.Pop();_prompt=false;_accepted=true;},()=>{UnifiedPopup.Pop();_prompt=false;_pending=ZDOID.None;},false,false));return;}
        if(p.IsDead()){if(Time.time>=_retryAt){_retryAt=Time.time+1f;Game.instance.RequestRespawn(0f,true);}return;}
        // Teleports to half a metre above the offered position, retried each frame until
        // TeleportTo reports success.
        if(!_teleported){if(p.TeleportTo(_position+Vector3.up*.5f,Quaternion.identity,true))_teleported=true;return;}
        if(p.IsTeleporting()||Time.time<_retryAt)return;_retryAt=Time.time+1f;
        TombStone stone=ZNetScene.instance.FindInstance(_pending)?.GetComponent<TombStone>();if(stone==null)return;
        if(Vector3.Distance(p.transform.position,stone.transform.position)>5f)return;
        // Refuses a partial pickup: every grave item must fit alongside what the player already
        // carries.
        if(!GearFits(p.GetInventory(),stone.GetComponent<Container>().GetInventory())){p.Message(MessageHud.MessageType.Center,"Make room to recover all your tombstone gear.");return;}
        stone.GetComponent<Container>().TakeAll(p);
    }
    /// <summary>
    /// Builds a fresh inventory of the same size and adds clones of the current items, then the
    /// grave items; the first item that cannot be added fails the check.
    /// </summary>
    private static bool GearFits(Inventory inventory,Inventory grave){var sim=new Inventory("Revivify capacity check",null,inventory.GetWidth(),inventory.GetHeight());
        foreach(ItemDrop.ItemData i in inventory.GetAllItems())if(!sim.AddItem(i.Clone()))return false;
        foreach(ItemDrop.ItemData i in grave.GetAllItems())if(!sim.AddItem(i.Clone()))return false;return true;}
    /// <summary>
    /// Only the local player gets a record, and other players return null so AfterDeath skips them;
    /// the snapshot keys skills by enum number.
    /// </summary>
    internal static Dictionary<int,float> BeforeDeath(Player player){if(player!=Player.m_localPlayer)return null;Current=new RevivifyRecord{Owner=player.GetPlayerID(),DeathTicks=ZNet.instance.GetTime().Ticks};_pending=ZDOID.None;return player.GetSkills().m_skillData.ToDictionary(kv=>(int)kv.Key,kv=>kv.Value.m_level);}
    /// <summary>
    /// Links the record to the stone created for its owner and copies the stone's own time of death
    /// into DeathTicks.
    /// </summary>
    internal static void BindStone(TombStone stone){if(Current==null||stone.GetOwner()!=Current.Owner)return;var z=stone.GetComponent<ZNetView>().GetZDO();Current.StoneUser=z.m_uid.UserID;Current.StoneId=z.m_uid.ID;Current.DeathTicks=z.GetLong(ZDOVars.s_timeOfDeath,0);}
    /// <summary>
    /// Loss is before minus after, floored at 0; for example, 40 before and 38.5 after records 1.5.
    /// </summary>
    internal static void AfterDeath(Player player,Dictionary<int,float> before){if(before==null||Current==null)return;foreach(var kv in before){float after=player.GetSkills().GetSkill((Skills.SkillType)kv.Key).m_level;Current.Lost[kv.Key]=Math.Max(0,kv.Value-after);}Save(player);}
    private static void Save(Player player){if(Current!=null&&Current.Owner==player.GetPlayerID())player.m_customData[SaveKey]=JsonConvert.SerializeObject(Current);}
    /// <summary>
    /// A record already held for this player is written back to custom data rather than replaced by
    /// the saved one; an unreadable save is logged and leaves no record.
    /// </summary>
    internal static void Loaded(Player player){if(player!=Player.m_localPlayer)return;if(Current!=null&&Current.Owner==player.GetPlayerID()){Save(player);return;}Current=null;if(player.m_customData.TryGetValue(SaveKey,out string json)){try{Current=JsonConvert.DeserializeObject<RevivifyRecord>(json);}catch(Exception e){TWLog.Warn("[Revivify] saved loss record unreadable: "+e.Message);}}}
    /// <summary>
    /// Refunds only after an accepted offer, for the pending stone, once it is empty; marking
    /// Consumed and saving keeps a reload from refunding again.
    /// </summary>
    internal static void Recovered(TombStone stone){if(!_accepted||Current==null||Current.Consumed||stone.GetComponent<ZNetView>().GetZDO().m_uid!=_pending)return;Player p=Player.m_localPlayer;if(p==null||p.GetPlayerID()!=Current.Owner||stone.GetComponent<Container>().GetInventory().NrOfItems()>0)return;foreach(var kv in Current.Lost){var skill=p.GetSkills().GetSkill((Skills.SkillType)kv.Key);skill.m_level=Refund(skill.m_level,kv.Value);}Current.Consumed=true;Save(p);_pending=ZDOID.None;_accepted=false;p.Message(MessageHud.MessageType.Center,"Revivify: your lost skills are restored.");}
}

/// <summary>
/// The prefix hands the skill snapshot to the postfix through Harmony's __state.
/// </summary>
[HarmonyPatch(typeof(Player),"OnDeath")] internal static class Patch_Revivify_Death { private static void Prefix(Player __instance,out Dictionary<int,float> __state)=>__state=Revivify.BeforeDeath(__instance); private static void Postfix(Player __instance,Dictionary<int,float> __state)=>Revivify.AfterDeath(__instance,__state); }
[HarmonyPatch(typeof(TombStone),"Awake")] internal static class Patch_Revivify_StoneRpc { private static void Postfix(TombStone __instance)=>Revivify.RegisterStone(__instance); }
[HarmonyPatch(typeof(TombStone),"Setup")] internal static class Patch_Revivify_Stone { private static void Postfix(TombStone __instance)=>Revivify.BindStone(__instance); }
[HarmonyPatch(typeof(Player),"Load")] internal static class Patch_Revivify_Load { private static void Postfix(Player __instance)=>Revivify.Loaded(__instance); }
[HarmonyPatch(typeof(TombStone),"OnTakeAllSuccess")] internal static class Patch_Revivify_Recovered { private static void Postfix(TombStone __instance)=>Revivify.Recovered(__instance); }
