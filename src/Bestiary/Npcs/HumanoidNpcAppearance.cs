using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TenthWorld.Bestiary.Npcs
{
  /// <summary>What a human looks like: the model chance plus the colour/hair pools.
  /// Empty pools fall back to defaults when rolled.</summary>
  public sealed class HumanoidNpcLook
  {
    /// <summary>0..1: chance a human is the female model (SetModel takes 0/1).</summary>
    public float FemaleChance = 0.5f;
    public string[] MaleHair = new string[0];   // "" entries roll a bald head
    public string[] FemaleHair = new string[0];
    public string[] MaleBeard = new string[0];
    public float MaleBeardChance = 0.6f;
    public Vector3[] SkinTones = new Vector3[0];
    public Vector3[] HairColors = new Vector3[0];
  }

  /// <summary>Rolls and applies a <see cref="HumanoidNpcLook"/> once on the owning side and
  /// marks it done in the ZDO, so the look is rolled only once per NPC. The ragdoll of a
  /// dying NPC is given the same look from the ZDO.</summary>
  [DisallowMultipleComponent]
  public sealed class HumanoidNpcAppearance : MonoBehaviour
  {
    /// <summary>
    /// GetStableHashCode gives the same key on every client and every run, which a shared ZDO key
    /// needs.
    /// </summary>
    private static readonly int LookDoneHash = "TW_LookDone".GetStableHashCode();

    private ZNetView _nview;
    private VisEquipment _vis;
    private Humanoid _human;

    private void Awake()
    {
      _nview = GetComponent<ZNetView>();
      _vis = GetComponent<VisEquipment>();
      _human = GetComponent<Humanoid>();
    }

    private IEnumerator Start()
    {
      // Without a valid ZNetView, neither the look nor the weapon check runs.
      if (_nview == null || !_nview.IsValid()) { yield break; }

      // Only the owner rolls the look. The flag stops a reload or a new owner from rolling again.
      if (_nview.IsOwner())
      {
        ZDO z = _nview.GetZDO();
        if (z.GetInt(LookDoneHash, 0) == 0)
        {
          RollLook();
          // The flag is set even when RollLook returned early, so a missing spec is never retried
          // on this NPC.
          z.Set(LookDoneHash, 1);
        }
      }

      // One frame later, make sure the owner has a weapon in hand.
      yield return null;
      // Checked again because the object or its ownership can change during the wait.
      if (_nview != null && _nview.IsValid() && _nview.IsOwner()
          && _human != null && _human.RightItem == null)
      {
        _human.EquipBestWeapon(null, null, null, null);
      }
    }

    private void RollLook()
    {
      HumanoidNpcSpec spec;
      if (!HumanoidNpcBuilder.TryGetSpec(Utils.GetPrefabName(gameObject), out spec)
          || spec.Look == null || _vis == null)
      {
        return;
      }

      HumanoidNpcLook l = spec.Look;
      // A FemaleChance of 0 never rolls female; values in between set the share of females.
      bool female = Random.value < l.FemaleChance;
      _vis.SetModel(female ? 1 : 0);
      _vis.SetSkinColor(Pick(l.SkinTones, Vector3.one));
      _vis.SetHairColor(Pick(l.HairColors, Vector3.one));

      string hair = Pick(female ? l.FemaleHair : l.MaleHair, "");
      // An empty pick, from a "" entry or an empty pool, stores 0, meaning no hair item.
      _vis.SetHairItem(string.IsNullOrEmpty(hair) ? 0 : hair.GetStableHashCode());

      string beard = "";
      // Only a male can get a beard, and only if he passes the chance roll and the beard pool is
      // not empty.
      if (!female && Random.value < l.MaleBeardChance) { beard = Pick(l.MaleBeard, ""); }
      _vis.SetBeardItem(string.IsNullOrEmpty(beard) ? 0 : beard.GetStableHashCode());

      HumanoidNpcBuilder.Log.LogDebug("[Npc] look for " + Utils.GetPrefabName(gameObject)
                                      + ": " + (female ? "female" : "male")
                                      + " hair='" + hair + "' beard='" + beard + "'");
    }

    private static T Pick<T>(T[] options, T fallback)
    {
      // Random.Range with ints excludes the upper bound, so every index from 0 to Length-1 can
      // come up.
      return (options == null || options.Length == 0)
          ? fallback
          : options[Random.Range(0, options.Length)];
    }

    /// <summary>Gives a freshly created ragdoll the look stored in the NPC's ZDO.</summary>
    internal static void CopyLookToRagdoll(Humanoid npc, Ragdoll ragdoll)
    {
      // Only NPCs carrying this component get their look copied. Other ragdolls are left alone.
      if (npc == null || ragdoll == null || npc.GetComponent<HumanoidNpcAppearance>() == null)
      {
        return;
      }

      VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
      ZNetView nview = npc.GetComponent<ZNetView>();
      ZDO z = nview != null ? nview.GetZDO() : null;
      if (vis == null || z == null) { return; }

      // Missing values fall back to model 0, Vector3.one colours, and no hair or beard.
      vis.SetModel(z.GetInt(ZDOVars.s_modelIndex, 0));
      vis.SetSkinColor(z.GetVec3(ZDOVars.s_skinColor, Vector3.one));
      vis.SetHairColor(z.GetVec3(ZDOVars.s_hairColor, Vector3.one));
      vis.SetHairItem(z.GetInt(ZDOVars.s_hairItem, 0));
      vis.SetBeardItem(z.GetInt(ZDOVars.s_beardItem, 0));
    }
  }

  [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
  internal static class Humanoid_OnRagdollCreated_NpcLook
  {
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
    {
      HumanoidNpcAppearance.CopyLookToRagdoll(__instance, ragdoll);
      // The look is copied before TWRagdoll.Style runs.
      TWRagdoll.Style(__instance, ragdoll);
    }
  }
}
