/*
 * Creates an Expose Ready buff from the game's Expose buff and, while the Mercenary primary group
 * is enabled, tracks each body's third GroundLight2 swing as a Swing. A swing is captured once its
 * overlap attack is configured. It is retained if a skill state made during that swing is set or
 * queued while the animator still shows the hitbox active. Retention copies the sword hitboxes
 * into a separate group, and Tick fires the attack every fixed update until the skill's state
 * chain ends. Finish is the one teardown path. Enable installs hooks through Add so Dispose can
 * undo them newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using MonoMod.Cil;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStateMachine = RoR2.EntityStateMachine;

namespace FendaRel {
  // Keeps the third primary swing's hitbox firing while a skill activated during
  // that swing runs, and marks the window with an Expose Ready buff.
  internal sealed class MercenaryChanges : IDisposable {
    /// <summary>
    /// Built once in BuffDefs and shared by all instances; the third-swing hooks fall back to
    /// default behaviour while it is unset.
    /// </summary>
    private static BuffDef readyBuff;
    /// <summary>
    /// Stops a second RegisterContent call from subscribing BuffDefs again.
    /// </summary>
    private static bool contentHookInstalled;
    private static ManualLogSource contentLog;
    /// <summary>
    /// The instance BuffDefs disposes if buff creation fails; Dispose clears it only when it still
    /// points at the disposing instance.
    /// </summary>
    private static MercenaryChanges active;
    private readonly ManualLogSource log;
    private readonly List<Action> cleanup = new();
    /// <summary>
    /// At most one tracked swing per body; an entry exists from CaptureSwing until Finish.
    /// </summary>
    private readonly Dictionary<CharacterBody, Swing> swings = new();
    /// <summary>
    /// Overlap attacks whose Reset is suppressed while their swing is retained for a skill.
    /// </summary>
    private readonly HashSet<OverlapAttack> retainedAttacks = new();
    /// <summary>
    /// Per-state hitbox lifetimes, keyed by the GroundLight2 state object without keeping that
    /// object alive.
    /// </summary>
    private System.Runtime.CompilerServices.ConditionalWeakTable<EntityStates.EntityState, MercenaryBalance.HitboxLifetime> lifetimes = new();
    /// <summary>
    /// Marks states created by a skill while their body had a tracked swing; only presence matters,
    /// since SkillActivation holds no data.
    /// </summary>
    private System.Runtime.CompilerServices.ConditionalWeakTable<EntityStates.EntityState, SkillActivation> activations = new();

    internal MercenaryChanges(ManualLogSource log) {
      this.log = log;
    }

    /// <summary>
    /// Only the first call hooks the buff catalog, and the log given then is the one BuffDefs keeps
    /// using.
    /// </summary>
    internal static void RegisterContent(ManualLogSource log) {
      if (contentHookInstalled) return;
      contentLog = log;
      On.RoR2.BuffCatalog.SetBuffDefs += BuffDefs;
      contentHookInstalled = true;
    }

    /// <summary>
    /// The buff is built once and appended to the catalog array. If Expose is missing or duplicated
    /// (Single throws) or has no icon, the gameplay changes are disposed. The original still runs
    /// with the unmodified array so catalog setup continues.
    /// </summary>
    private static void BuffDefs(On.RoR2.BuffCatalog.orig_SetBuffDefs orig, BuffDef[] defs) {
      try {
        if (!readyBuff) {
          var expose = defs.Single(b => b.name == "bdMercExpose");
          if (!expose.iconSprite) {
            throw new InvalidOperationException("The native Expose buff icon was not found.");
          }
          readyBuff = ScriptableObject.CreateInstance<BuffDef>();
          readyBuff.name = "Expose Ready";
          readyBuff.iconSprite = expose.iconSprite;
          readyBuff.buffColor = expose.buffColor;
          readyBuff.canStack = false;
          readyBuff.isDebuff = false;
          readyBuff.isHidden = false;
          readyBuff.ignoreGrowthNectar = true;
        }
        // The Contains check keeps a second catalog build from appending the same buff twice.
        defs = defs.Contains(readyBuff) ? defs : defs.Concat(new[] { readyBuff }).ToArray();
      } catch (Exception ex) {
        active?.Dispose();
        contentLog?.LogError($"Mercenary buff registration failed; disabled its gameplay changes. {ex}");
      }
      orig(defs);
    }

    internal void Enable() {
      // Set first so BuffDefs can reach this instance if buff creation fails after Enable.
      active = this;
      try {
        if (ChangeGroups.Enabled("Mercenary", "Secondary")) {
          Add(() => IL.EntityStates.Merc.Uppercut.OnEnter += RisingThunderEnter,
              () => IL.EntityStates.Merc.Uppercut.OnEnter -= RisingThunderEnter);
        }
        // Its Dispose is queued before it enables, so a failure inside movement.Enable is still
        // undone.
        var movement = new MercenaryMovementChanges();
        cleanup.Add(movement.Dispose);
        movement.Enable();
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.EntityStates.BasicMeleeAttack.GetShouldFire += PrimaryHitboxGate,
              () => On.EntityStates.BasicMeleeAttack.GetShouldFire -= PrimaryHitboxGate);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.EntityStates.Merc.Weapon.GroundLight2.AuthorityModifyOverlapAttack += CapturePrimaryOverlap,
              () => On.EntityStates.Merc.Weapon.GroundLight2.AuthorityModifyOverlapAttack -= CapturePrimaryOverlap);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.RoR2.Skills.SkillDef.InstantiateNextState += SkillState,
              () => On.RoR2.Skills.SkillDef.InstantiateNextState -= SkillState);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.RoR2.EntityStateMachine.SetState += Transition,
              () => On.RoR2.EntityStateMachine.SetState -= Transition);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.RoR2.EntityStateMachine.SetNextState += QueueState,
              () => On.RoR2.EntityStateMachine.SetNextState -= QueueState);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.EntityStates.EntityState.Reset += ResetState,
              () => On.EntityStates.EntityState.Reset -= ResetState);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => On.RoR2.OverlapAttack.Reset += ResetOverlap,
              () => On.RoR2.OverlapAttack.Reset -= ResetOverlap);
        }
        if (ChangeGroups.Enabled("Mercenary", "Primary")) {
          Add(() => RoR2Application.onFixedUpdate += Tick,
              () => RoR2Application.onFixedUpdate -= Tick);
        }
        // Installed regardless of groups; Description checks each token itself.
        Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
            () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
        log.LogInfo(
          "Mercenary changes ENABLED: third-swing Expose Ready hitbox persistence; " +
          "Rising Thunder 600% damage, 25% shorter base duration and bounded travel distance; " +
          "Whirlwind, both utilities and Eviscerate entry dash preserve travel as attack " +
          "speed changes.");
      } catch (Exception ex) {
        // Runs every remove action recorded so far, undoing a partly completed setup.
        Dispose();
        log.LogError($"Mercenary setup failed; removed its gameplay hooks. {ex}");
      }
    }

    /// <summary>
    /// The removal is recorded before installing, so if install throws, Dispose still attempts it.
    /// </summary>
    private void Add(Action install, Action remove) {
      cleanup.Add(remove);
      install();
    }

    private static void RisingThunderEnter(ILContext il) {
      MercenaryBalance.PatchUppercutEnter(il.Body);
    }

    /// <summary>
    /// Swings are finished first while their attacks and buffs are still tracked. Hooks are then
    /// removed newest first, and one failed removal is logged without stopping the rest.
    /// </summary>
    public void Dispose() {
      if (ReferenceEquals(active, this)) active = null;
      foreach (var swing in swings.Values.ToArray()) {
        Finish(swing);
      }
      for (int i = cleanup.Count - 1; i >= 0; i--) {
        try {
          cleanup[i]();
        } catch (Exception ex) {
          log.LogError($"Mercenary hook cleanup failed: {ex}");
        }
      }
      cleanup.Clear();
      // Server-side sweep that removes any Expose Ready still present on a body.
      if (NetworkServer.active && readyBuff) {
        foreach (var body in CharacterBody.readOnlyInstancesList) {
          if (body && body.HasBuff(readyBuff)) body.RemoveBuff(readyBuff);
        }
      }
      // Fresh tables drop every state tag so a later Enable starts empty.
      lifetimes = new();
      activations = new();
      retainedAttacks.Clear();
    }

    /// <summary>
    /// Only the third swing (step 2) is gated. In the ability stage the copied hitboxes fire from
    /// Tick, so the state's own check is forced false, and after Finished it stays false. Otherwise
    /// the game's answer is passed through and reported to the lifetime. If that report ends the
    /// lifetime, the body's swing is finished only when it owns this same lifetime.
    /// </summary>
    private bool PrimaryHitboxGate(
        On.EntityStates.BasicMeleeAttack.orig_GetShouldFire orig, BasicMeleeAttack self) {
      if (self is not GroundLight2 primary || primary.step != 2 || !readyBuff) {
        return orig(self);
      }
      // CaptureSwing only tracks states that already have a lifetime from here.
      var lifetime = lifetimes.GetValue(self, _ => new MercenaryBalance.HitboxLifetime());
      if (lifetime.Stage is
          MercenaryBalance.HitboxStage.Ability or MercenaryBalance.HitboxStage.Finished) {
        return false;
      }
      bool fire = orig(self);
      lifetime.ObservePrimary(fire);
      if (!fire && lifetime.Stage == MercenaryBalance.HitboxStage.Finished) {
        var body = self.outer.GetComponent<CharacterBody>();
        if (body && swings.TryGetValue(body, out var swing) &&
            ReferenceEquals(swing.lifetime, lifetime)) {
          Finish(swing);
        }
      }
      return fire;
    }

    private void CapturePrimaryOverlap(
        On.EntityStates.Merc.Weapon.GroundLight2.orig_AuthorityModifyOverlapAttack orig,
        GroundLight2 self,
        OverlapAttack attack) {
      orig(self, attack);
      CaptureSwing(self, attack);
    }

    /// <summary>
    /// A swing is tracked only if its lifetime is still in the primary stage and the body has no
    /// swing yet. The attack also needs a hitbox group to restore later, and the model needs an
    /// Animator for IsPrimaryActive. If any check fails, the swing stays untracked and gets no
    /// buff.
    /// </summary>
    private void CaptureSwing(BasicMeleeAttack state, OverlapAttack attack) {
      if (state is not GroundLight2 { step: 2 } primary || !readyBuff ||
          !lifetimes.TryGetValue(state, out var lifetime) ||
          lifetime.Stage != MercenaryBalance.HitboxStage.Primary) {
        return;
      }
      var body = state.outer.GetComponent<CharacterBody>();
      if (!body || swings.ContainsKey(body) || !attack.hitBoxGroup) return;
      var locator = body.GetComponent<ModelLocator>();
      var animator = locator && locator.modelTransform
        ? locator.modelTransform.GetComponent<Animator>()
        : null;
      if (!animator) return;
      var swing = new Swing {
        body = body,
        primary = primary,
        lifetime = lifetime,
        attack = attack,
        animator = animator,
        originalGroup = attack.hitBoxGroup
      };
      swings.Add(body, swing);
      body.AddBuffAuthority(readyBuff.buffIndex);
    }

    /// <summary>
    /// Tags the new state only when its body already has a tracked swing, so Transition and
    /// QueueState can tell a skill's state from ordinary ones.
    /// </summary>
    private EntityState SkillState(
        On.RoR2.Skills.SkillDef.orig_InstantiateNextState orig, SkillDef self, GenericSkill skill) {
      EntityState next = orig(self, skill);
      if (next != null && skill.characterBody && swings.ContainsKey(skill.characterBody)) {
        activations.GetValue(next, _ => new SkillActivation());
      }
      return next;
    }

    /// <summary>
    /// In the ability stage only the recorded machine matters. The pending state arriving clears
    /// pending, and a state ContinuesAbility accepts from the current one becomes the new ability
    /// state. Anything else ends the swing. Before that stage, a tagged state set while the primary
    /// hitbox is active starts retention, and any other state on the primary's machine ends it.
    /// </summary>
    private void Transition(
        On.RoR2.EntityStateMachine.orig_SetState orig,
        EntityStateMachine machine,
        EntityState next) {
      var body = machine.GetComponent<CharacterBody>();
      if (body && swings.TryGetValue(body, out var swing)) {
        try {
          if (swing.lifetime.Stage == MercenaryBalance.HitboxStage.Ability) {
            if (machine == swing.abilityMachine) {
              if (swing.abilityPending && ReferenceEquals(next, swing.abilityState)) {
                swing.abilityPending = false;
              } else if (!swing.abilityPending && !activations.TryGetValue(next, out _) &&
                         swing.abilityState != null &&
                         MercenaryBalance.ContinuesAbility(
                           swing.abilityState.GetType().FullName,
                           next.GetType().FullName)) {
                swing.abilityState = next;
              } else {
                Finish(swing);
              }
            }
          } else if (activations.TryGetValue(next, out _) && IsPrimaryActive(swing)) {
            PreserveVolume(swing);
            swing.lifetime.Extend(hitboxStillActive: true);
            swing.abilityMachine = machine;
            swing.abilityState = next;
            retainedAttacks.Add(swing.attack);
          } else if (machine == swing.primary.outer) {
            Finish(swing);
          }
        } catch (Exception ex) {
          Finish(swing);
          log.LogError($"Could not retain Mercenary's third-swing hitbox; cleared that swing. {ex}");
        }
      }
      // The original SetState always runs after the bookkeeping above, even when it failed.
      orig(machine, next);
    }

    /// <summary>
    /// A queued skill state starts retention as in Transition but leaves abilityPending set until
    /// Transition sees that exact state. Queuing a different state on that machine while pending
    /// ends the swing.
    /// </summary>
    private void QueueState(
        On.RoR2.EntityStateMachine.orig_SetNextState orig,
        EntityStateMachine machine,
        EntityState next) {
      var body = machine.GetComponent<CharacterBody>();
      if (body && swings.TryGetValue(body, out var swing)) {
        try {
          if (swing.lifetime.Stage == MercenaryBalance.HitboxStage.Primary &&
              activations.TryGetValue(next, out _) && IsPrimaryActive(swing)) {
            PreserveVolume(swing);
            swing.lifetime.Extend(hitboxStillActive: true);
            swing.abilityMachine = machine;
            swing.abilityState = next;
            swing.abilityPending = true;
            retainedAttacks.Add(swing.attack);
          } else if (swing.abilityPending && machine == swing.abilityMachine &&
                     !ReferenceEquals(next, swing.abilityState)) {
            Finish(swing);
          }
        } catch (Exception ex) {
          Finish(swing);
          log.LogError($"Could not retain Mercenary's queued skill hitbox; cleared that swing. {ex}");
        }
      }
      orig(machine, next);
    }

    /// <summary>
    /// True while the third swing is still its machine's current state and, if the state names an
    /// animator hitbox parameter, that float exceeds 0.5. With no parameter the animator value is
    /// not read, and a destroyed machine or animator gives false.
    /// </summary>
    private static bool IsPrimaryActive(Swing swing) {
      return swing.primary.outer &&
             ReferenceEquals(swing.primary.outer.state, swing.primary) &&
             swing.animator &&
             (string.IsNullOrEmpty(swing.primary.mecanimHitboxActiveParameter) ||
              swing.animator.GetFloat(swing.primary.mecanimHitboxActiveParameter) > 0.5f);
    }

    /// <summary>
    /// Snapshots each enabled, active hitbox's world pose into a new group under the model root, so
    /// the copies follow the character but no longer the animated sword. With no usable hitbox it
    /// throws, and callers then finish the swing. The root is already in preservedVolume, so Finish
    /// destroys it.
    /// </summary>
    private static void PreserveVolume(Swing swing) {
      var locator = swing.body.GetComponent<ModelLocator>();
      if (!locator || !locator.modelTransform) {
        throw new InvalidOperationException("Mercenary's model root was not found.");
      }
      var root = new GameObject("ZalriroMercRetainedThirdSwing");
      swing.preservedVolume = root;
      root.transform.SetParent(locator.modelTransform, false);
      var group = root.AddComponent<HitBoxGroup>();
      group.groupName = "ZalriroMercRetainedThirdSwing";
      var copies = new List<HitBox>();
      foreach (var original in swing.originalGroup.hitBoxes) {
        if (!original || !original.enabled || !original.gameObject.activeInHierarchy) continue;
        // Scale comes from lossyScale because the object has no parent yet; the SetParent call
        // below keeps world values.
        var volume = new GameObject("RetainedSwordHitbox") {
          layer = original.gameObject.layer,
          transform = {
            position = original.transform.position,
            rotation = original.transform.rotation,
            localScale = original.transform.lossyScale
          }
        };
        volume.transform.SetParent(root.transform, true);
        var hitbox = volume.AddComponent<HitBox>();
        hitbox.showAsSphere = original.showAsSphere;
        copies.Add(hitbox);
      }
      if (copies.Count == 0) {
        throw new InvalidOperationException("The active sword hitbox was not found.");
      }
      group.hitBoxes = copies.ToArray();
      // Finish puts originalGroup back.
      swing.attack.hitBoxGroup = group;
    }

    /// <summary>
    /// Iterates a snapshot because Finish removes entries mid-loop; the lookup skips swings
    /// finished or replaced earlier in the pass. In the primary stage it only watches for the
    /// hitbox window to close while the game fires the attack. In the ability stage it fires the
    /// retained attack each tick until the machine leaves the tracked state, unless that state is
    /// still pending.
    /// </summary>
    private void Tick() {
      foreach (var swing in swings.Values.ToArray()) {
        if (!swings.TryGetValue(swing.body, out var current) || !ReferenceEquals(current, swing)) {
          continue;
        }
        try {
          // A missing or dead body, or one this client lacks authority over, ends the swing.
          if (!swing.body || !swing.body.healthComponent ||
              !swing.body.healthComponent.alive ||
              !Util.HasEffectiveAuthority(swing.body.gameObject)) {
            Finish(swing);
          } else if (swing.lifetime.Stage == MercenaryBalance.HitboxStage.Primary) {
            if (!IsPrimaryActive(swing)) Finish(swing);
          } else if (!swing.abilityMachine ||
                     (!swing.abilityPending &&
                      !ReferenceEquals(swing.abilityMachine.state, swing.abilityState))) {
            Finish(swing);
          } else {
            swing.attack.Fire(null);
          }
        } catch (Exception ex) {
          Finish(swing);
          log.LogError($"Mercenary retained hitbox failed; cleared its hitbox and buff. {ex}");
        }
      }
    }

    /// <summary>
    /// The game's Reset is skipped only while the attack is retained; once Finish removes it from
    /// the set, resets run normally.
    /// </summary>
    private void ResetOverlap(On.RoR2.OverlapAttack.orig_Reset orig, OverlapAttack self) {
      if (!retainedAttacks.Contains(self)) orig(self);
    }

    /// <summary>
    /// State objects can be reset for reuse, so their lifetime and skill tag are dropped first to
    /// keep a reused state from inheriting them.
    /// </summary>
    private void ResetState(
        On.EntityStates.EntityState.orig_Reset orig,
        EntityState self) {
      lifetimes.Remove(self);
      activations.Remove(self);
      orig(self);
    }

    /// <summary>
    /// Acts only when this exact Swing is still the body's entry, so repeated calls from hooks,
    /// Tick and Dispose do nothing extra. It ends the lifetime, stops suppressing resets, restores
    /// the hitbox group, destroys the copies and removes the buff.
    /// </summary>
    private void Finish(Swing swing) {
      if (!swings.TryGetValue(swing.body, out var current) || !ReferenceEquals(current, swing)) {
        return;
      }
      swings.Remove(swing.body);
      swing.lifetime.Finish();
      retainedAttacks.Remove(swing.attack);
      swing.attack.hitBoxGroup = swing.originalGroup;
      if (swing.preservedVolume) UnityEngine.Object.Destroy(swing.preservedVolume);
      if (swing.body && readyBuff) swing.body.RemoveBuffAuthority(readyBuff.buffIndex);
    }

    /// <summary>
    /// Falls back to the game's text when the token's group is disabled or MercenaryBalance has no
    /// replacement for it.
    /// </summary>
    private static string Description(
        On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token) {
      return (ChangeGroups.DescriptionEnabled("Mercenary", token)
                ? MercenaryBalance.GetDescription(token)
                : null) ?? orig(self, token);
    }

    private sealed class SkillActivation { }

    /// <summary>
    /// Everything needed to retain, and later undo, one third swing on one body.
    /// </summary>
    private sealed class Swing {
      internal CharacterBody body;
      internal GroundLight2 primary;
      internal MercenaryBalance.HitboxLifetime lifetime;
      internal OverlapAttack attack;
      internal Animator animator;
      internal HitBoxGroup originalGroup;
      /// <summary>
      /// Root of the copied hitboxes; null until PreserveVolume runs.
      /// </summary>
      internal GameObject preservedVolume;
      /// <summary>
      /// abilityMachine and abilityState follow the skill's state chain; abilityPending is true
      /// between queuing the skill and entering it.
      /// </summary>
      internal EntityStateMachine abilityMachine;
      internal EntityState abilityState;
      internal bool abilityPending;
    }
  }
}
