/*
 * Gives a player a timed disguise as another living player. ChameleonState.Begin swaps the
 * caster's colour, sprite material and every ability slot for inactive copies of the target's
 * skills. On each simulation step it counts elapsed time and calls Restore after 7 units, or as
 * soon as the caster's body or player is gone. Restore puts back the saved abilities, cooldowns,
 * colour and material, and plays a reversed ChameleonSpiral. While a disguise is running, a
 * Harmony prefix blocks ability pickups. EmptyAbility stands in for slots whose target skill has
 * no prefab.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace BoplArsenal {
/// <summary>
/// Short visual effect that lasts 0.45 seconds of player time, then destroys itself.
/// </summary>
internal sealed class ChameleonSpiral:MonoBehaviour { SpriteRenderer image; Player player; Color from,to; float elapsed; bool reverse;
 /// <summary>
 /// The tint runs between the two materials' _ShadowColor values. It starts fully transparent, so
 /// nothing shows before the first Update sets a colour.
 /// </summary>
 internal static void Show(Transform parent,Player player,Material from,Material to,bool reverse=false){var o=new GameObject("Chameleon transformation spiral");o.transform.SetParent(parent,false);var s=o.AddComponent<ChameleonSpiral>();s.player=player;s.from=from.GetColor("_ShadowColor");s.to=to.GetColor("_ShadowColor");s.reverse=reverse;s.image=o.AddComponent<SpriteRenderer>();s.image.sharedMaterial=ExpansionCatalog.SpriteMaterial;s.image.sortingLayerID=ExpansionCatalog.SortingLayer;s.image.sortingOrder=ExpansionCatalog.SortingOrder+4;s.image.sprite=ExpansionCatalog.ChameleonSpiralFrames[reverse?3:0];s.image.color=Color.clear;}
 /// <summary>
 /// During a time stop, only a protected player's spiral keeps moving, at an unscaled rate. Worked
 /// example: at t=0.6 the frame is min(3,2)=2, or 1 when reversed. Scale peaks at 1.1 when t=0.5,
 /// and the spiral turns 720 degrees in total. Alpha is multiplied by sin(t·π), so the spiral fades
 /// in and back out.
 /// </summary>
 void Update(){bool timeStopped=GameTime.IsTimeStopped();if(timeStopped&&!player.isProtectedFromTimeStop)return;elapsed+=Time.deltaTime*(timeStopped?1f:(float)GameTime.PlayerTimeScale);float t=Mathf.Clamp01(elapsed/.45f);if(t>=1f){Destroy(gameObject);return;}int frame=Mathf.Min(3,(int)(t*4));image.sprite=ExpansionCatalog.ChameleonSpiralFrames[reverse?3-frame:frame];transform.localScale=Vector3.one*(.55f+.55f*Mathf.Sin(t*Mathf.PI));transform.localRotation=Quaternion.Euler(0,0,(reverse?1:-1)*t*720f);image.color=Color.Lerp(from,to,t);Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player,image);Color c=image.color;c.a*=Mathf.Sin(t*Mathf.PI);image.color=c;}
 void OnDisable(){Destroy(gameObject);}
}
/// <summary>
/// The static active list holds every disguise that has not yet been removed. One player number can
/// have at most one entry.
/// </summary>
public sealed class ChameleonState:MonoUpdatable { static readonly List<ChameleonState> active=new List<ChameleonState>(); SlimeController slime; Player player; Material originalColor,originalSpriteMaterial; AbilityMonoBehaviour[] originals,copies; Sprite[] icons; Fix[] timers; int castSlot; Fix elapsed; bool finished;
 /// <summary>
 /// Worked example: after 2.5 units have elapsed, Remaining is 4.5. It never goes below zero.
 /// </summary>
 public Fix Remaining => Fix.Max(Fix.Zero,(Fix)7-elapsed); public int TargetId {get;private set;}
 /// <summary>
 /// Finished states are skipped, so pickups are blocked only while the disguise is actually
 /// running.
 /// </summary>
 internal static bool IsDisguised(SlimeController source){foreach(var state in active)if(!state.finished&&state.slime==source)return true;return false;}
 /// <summary>
 /// Its update order comes from a fixed large base plus the number of updatables added so far. It
 /// registers itself for simulation updates.
 /// </summary>
 void Awake(){HierarchyNumber=610000000+Updater.AddedUpdatables;Updater.RegisterUpdatable(this);active.Add(this);}
 public override void Init(){}
 /// <summary>
 /// Returns null if the caster already has a disguise. The choice keeps one living slime per other
 /// player number. The SortedDictionary orders them by player number before the random pick. Worked
 /// example: players 1, 2 and 3 with source 2 give the list [1,3] and RandomInt(0,2).
 /// </summary>
 internal static SlimeController SelectTarget(SlimeController source){if(source==null||source.IsDestroyed)return null;foreach(var state in active)if(state.slime!=null&&state.slime.playerNumber==source.playerNumber)return null;var duplicates=new SortedDictionary<int,SlimeController>();foreach(var updatable in Updater.updatables){var candidate=updatable as SlimeController;if(candidate==null||candidate.IsDestroyed||candidate.playerNumber==source.playerNumber)continue;var player=PlayerHandler.Get().GetPlayer(candidate.playerNumber);if(player!=null&&player.IsAlive&&!duplicates.ContainsKey(candidate.playerNumber))duplicates.Add(candidate.playerNumber,candidate);}if(duplicates.Count==0)return null;List<SlimeController> candidates=new List<SlimeController>(duplicates.Values);return candidates[Updater.RandomInt(0,candidates.Count)];}
 /// <summary>
 /// Does nothing for an inactive or destroyed caster, a dead target, or a caster that is already
 /// disguised. The original colour and material are saved before anything is overwritten.
 /// </summary>
 internal static void Begin(SlimeController source,int slot,SlimeController target){if(source==null||source.IsDestroyed||!source.gameObject.activeInHierarchy||target==null||target.IsDestroyed)return;var targetPlayer=PlayerHandler.Get().GetPlayer(target.playerNumber);if(targetPlayer==null||!targetPlayer.IsAlive)return;foreach(var state in active)if(state.slime!=null&&state.slime.playerNumber==source.playerNumber)return;var holder=new GameObject("Bopl Shift temporary disguise");var shift=holder.AddComponent<ChameleonState>();shift.slime=source;shift.castSlot=slot;shift.TargetId=target.playerNumber;shift.player=PlayerHandler.Get().GetPlayer(source.playerNumber);shift.originalColor=shift.player.Color;shift.originalSpriteMaterial=source.GetPlayerSprite().sharedMaterial;
 // The first loop saves each slot's icon and timer and builds an inactive copy of the target's
 // skill. It falls back to the empty prefab when the skill has none. The second loop installs
 // those copies in the caster's slots.
 int count=source.abilities.Count;shift.originals=source.abilities.ToArray();shift.copies=new AbilityMonoBehaviour[count];shift.icons=new Sprite[count];shift.timers=new Fix[count];for(int i=0;i<count;i++){shift.icons[i]=source.AbilityReadyIndicators[i].GetPrimarySprite();shift.timers[i]=AbilityTheft.Timer(source,i);var skill=AbilityTheft.FindSkill(target,i);var prefab=skill.associatedGameObject==null?AbilityTheft.EmptyPrefab:skill.associatedGameObject;var copy=FixTransform.InstantiateFixed(prefab,Vec2.zero);copy.SetActive(false);shift.copies[i]=copy.GetComponent<AbilityMonoBehaviour>();}for(int i=0;i<count;i++){var skill=AbilityTheft.FindSkill(target,i);AbilityTheft.Replace(source,i,shift.copies[i],skill.associatedGameObject==null?AbilityTheft.EmptyIcon:skill.sprite,(Fix)100000);}shift.player.Color=PlayerHandler.Get().GetPlayer(target.playerNumber).Color;source.GetPlayerSprite().material=target.GetPlayerMaterial();}
 /// <summary>
 /// Time advances through GameTime.FixedDeltaTime for this player.
 /// </summary>
 public override void UpdateSim(Fix delta){if(finished)return;if(slime==null||slime.IsDestroyed||player==null||!player.IsAlive){Restore(true);return;}elapsed+=GameTime.FixedDeltaTime(player.Id,delta);if(elapsed>=(Fix)7)Restore(true);}
 /// <summary>
 /// The finished flag makes repeated calls harmless. Each original ability gets its saved timer
 /// plus the disguise time back. Worked example: a timer of 1.5 after 7 units becomes 8.5. The slot
 /// that cast the disguise is set to zero instead. The return to the body, the spiral and the sound
 /// happen only when leaveAbility is set and the player is alive.
 /// </summary>
 void Restore(bool leaveAbility){if(finished)return;finished=true;Material lost=player==null?originalColor:player.Color;if(player!=null)player.Color=originalColor;if(slime!=null&&!slime.IsDestroyed&&originals!=null){if(leaveAbility&&player!=null&&player.IsAlive)ExpansionActors.ReturnToBody(slime.gameObject);for(int i=0;i<originals.Length&&i<slime.abilities.Count;i++){var current=slime.abilities[i];if(originals[i]!=null&&!originals[i].IsDestroyed)AbilityTheft.Replace(slime,i,originals[i],icons[i],i==castSlot?Fix.Zero:timers[i]+elapsed);if(current!=null&&current!=originals[i]&&!current.IsDestroyed)Updater.DestroyFix(current.gameObject);}slime.GetPlayerSprite().sharedMaterial=originalSpriteMaterial;if(leaveAbility&&player!=null&&player.IsAlive){ChameleonSpiral.Show(slime.transform,player,lost,originalColor,true);AbilityAudio.Play("chameleon-twist",.45f,.78f);}}if(copies!=null)foreach(var copy in copies)if(copy!=null&&!copy.IsDestroyed)Updater.DestroyFix(copy.gameObject);gameObject.SetActive(false);Destroy(gameObject);active.Remove(this);}
 /// <summary>
 /// If the object is destroyed by other means, the abilities are still restored, but without the
 /// spiral or the return to the body.
 /// </summary>
 void OnDestroy(){if(!finished)Restore(false);active.Remove(this);}
 /// <summary>
 /// Iterates over a copy because Restore removes entries from the active list.
 /// </summary>
 internal static void ResetForLevel(){foreach(var state in active.ToArray())if(state!=null)state.Restore(false);active.Clear();}
}
/// <summary>
/// While the slime is disguised, AddAbility is called with a null prefab.
/// </summary>
[HarmonyPatch(typeof(SlimeController),"AddAbility")] internal static class TemporaryDisguisePickup { static void Prefix(SlimeController __instance,ref GameObject abilityPrefab){if(ChameleonState.IsDisguised(__instance))abilityPrefab=null;} }
/// <summary>
/// A placeholder ability that can never be cast and does nothing on entry, exit or update.
/// </summary>
public sealed class EmptyAbility:AbilityMonoBehaviour { void Awake(){Updater.RegisterUpdatable(this);}
 public override void Init(){}
 public override void UpdateSim(Fix delta){}
 public override bool IsRope=>false;
 public override bool CooldownStoppedDuringTimeStop=>true;
 public override bool IgnoreNextCooldown=>false;
 public override Fix GetCooldown(){return Fix.One;}
 public override bool IsInstant(){return true;}
 public override bool IsCastable(Player player){return false;}
 public override void UpdateCooldowns(PlayerBody body){}
 public override PlayerCollision GetPlayerCollision(){return null;}
 public override SlimeController GetSlimeController(){return null;}
 public override void EnterAbility(PlayerInfo info,Action<AbilityExitInfo> exit){}
 public override void ExitAbility(AbilityExitInfo info){}
}
}
