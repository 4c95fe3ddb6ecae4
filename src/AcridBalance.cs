/*
 * Changes how Acrid plays by hooking game methods while enabled, with each group gated by
 * ChangeGroups under the "Acrid" section. Enable installs every hook and records its matching
 * removal in a list, and Dispose runs those removals in reverse and puts back the skill values it
 * recorded. The catalog hooks capture the Neurotoxin and Frenzied Leap skill definitions and the
 * Cloying Breath projectile prefab when the game registers them, and later hooks depend on those
 * captures. For Blight, BlightTick builds a per-controller proc budget and exposes it in a
 * thread-static slot only while the game evaluates that controller's stacks, so BlightDamage can
 * read it from the TakeDamage calls made inside. For Cloying Breath, the projectile is fired with
 * a plain damage type, and DamageDealt applies Poison or Blight itself after each hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates.Croco;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel {
  /// <summary>
  /// Constants and pure helpers shared by the hooks and the replacement descriptions, kept free of
  /// game state so they can be reasoned about alone.
  /// </summary>
  internal static class AcridBalance {
    internal const string ConfigSection = "Acrid";
    internal const string ConfigKey = "EnableAcridChanges";
    internal const string ConfigDescription = "Enable all Acrid passive and skill changes and descriptions. Restart the game after changing this setting.";

    /// <summary>
    /// Replaces the duration of every Blight inflicted while the Passive group is on, from any
    /// source, and is also used for Blight from the breath cloud.
    /// </summary>
    internal const float BlightBaseDuration = 8f;
    /// <summary>
    /// Ten stacks reach the 1.0 cap, since 10 × 0.1 = 1.0.
    /// </summary>
    internal const float BlightProcPerStack = 0.1f;
    /// <summary>
    /// With 4, a breath sequence applies Blight on calls 1, 5, 9 and so on.
    /// </summary>
    internal const int BreathBlightTickInterval = 4;
    internal const float NeurotoxinCooldown = 2.5f;
    internal const int FrenziedLeapStock = 1;
    internal const float FrenziedLeapCooldown = 8f;
    /// <summary>
    /// Used for breath Poison, and also for breath Blight when the Passive group is off.
    /// </summary>
    internal const float BreathPoisonDuration = 10f;
    /// <summary>
    /// Seconds of timed HiddenInvincibility granted after the spawn state ends.
    /// </summary>
    internal const float SpawnProtectionTail = 2f;

    /// <summary>
    /// The victim's total coefficient is min(1, total × 0.1), and each attacker receives the share
    /// matching its portion of the stacks. For example, 15 stacks total with 6 from one attacker
    /// gives 1.0 × 6 / 15 = 0.4. With 5 total and 2 from one attacker, it gives 0.5 × 2 / 5 = 0.2,
    /// which is 0.1 per own stack while under the cap.
    /// </summary>
    internal static float GetBlightProcCoefficient(int totalStacks, int attackerStacks) {
      // A zero or negative total returns early, which also prevents the division by zero below.
      if (totalStacks <= 0 || attackerStacks <= 0) {
        return 0f;
      }
      return Math.Min(1f, totalStacks * BlightProcPerStack) *
        Math.Min(attackerStacks, totalStacks) / totalStacks;
    }

    /// <summary>
    /// Returns replacement text for four description tokens and null for any other token, so the
    /// Description hook can fall back to the game's own string.
    /// </summary>
    internal static string GetDescription(string token) {
      switch (token) {
        case "CROCO_PASSIVE_ALT_DESCRIPTION":
          return "Attacks that apply <style=cIsHealing>Poison</style> apply stacking " +
            "<style=cIsDamage>Blight</style> instead, dealing <style=cIsDamage>60% damage per second</style>. " +
            "<color=#C586FF><b>Each stack lasts 8 seconds. Each Blight tick has 0.1 proc coefficient " +
            "per stack, capped at 1.0 total per victim per tick across all attackers; ticks can trigger " +
            "on-hit items.</b></color>";
        case "CROCO_SECONDARY_DESCRIPTION":
          return "<style=cIsHealing>Poisonous</style>. Spit toxic bile for <style=cIsDamage>240% damage</style>. " +
            "<color=#C586FF><b>Base cooldown: 2.5 seconds.</b></color>";
        case "CROCO_UTILITY_ALT1_DESCRIPTION":
          return "<style=cIsDamage>Stunning</style>. Leap in the air, dealing <style=cIsDamage>550% damage</style>. " +
            "<style=cIsUtility>Reduce</style> the cooldown by <style=cIsUtility>2s</style> for every enemy hit. " +
            "<color=#C586FF><b>Poisonous. Holds 1 charge. Base cooldown: 8 seconds.</b></color>";
        case "CROCO_SPECIAL_ALT_DESCRIPTION":
          return "<style=cIsHealing>Poisonous</style>. Emit a lingering cloud of toxic breath for " +
            "<style=cIsDamage>240% damage per second</style>. <color=#C586FF><b>Uses your equipped passive: " +
            "Poison applies every accepted tick; Blight applies on the first tick and every 4 ticks after " +
            "that, per enemy and cloud.</b></color>";
        default:
          return null;
      }
    }
  }

  /// <summary>
  /// Counts hits for one projectile and victim pair. The first call returns true, the next three
  /// return false, and then the cycle repeats, because tick wraps through 0 to 3.
  /// </summary>
  internal sealed class BreathTickSequence {
    private int tick;

    internal bool NextAppliesBlight() {
      bool applies = tick == 0;
      tick = (tick + 1) % AcridBalance.BreathBlightTickInterval;
      return applies;
    }
  }

  /// <summary>
  /// A budget built fresh for each Blight evaluation of one victim. It counts stacks per attacker
  /// and in total, then hands each attacker its share of the capped coefficient once.
  /// </summary>
  internal sealed class BlightProcBudget<T> {
    private readonly Dictionary<T, int> stacks = new Dictionary<T, int>();
    private readonly HashSet<T> consumed = new HashSet<T>();
    private int totalStacks;

    internal void AddStack(T attacker) {
      ++totalStacks;
      int attackerStacks;
      stacks.TryGetValue(attacker, out attackerStacks);
      stacks[attacker] = attackerStacks + 1;
    }

    /// <summary>
    /// Stacks whose attacker is gone raise the total without an owner. This shrinks every
    /// attacker's share and leaves that part unclaimed: for example, 3 stacks from A plus 2
    /// unattributed gives A 0.5 × 3 / 5 = 0.3.
    /// </summary>
    internal void AddUnattributedStack() {
      ++totalStacks;
    }

    /// <summary>
    /// Within one evaluation, an attacker gets its share on the first call and 0 on every later
    /// call. An attacker with no recorded stacks always gets 0.
    /// </summary>
    internal float TakeProc(T attacker) {
      int attackerStacks;
      // consumed.Add runs first, so an attacker is marked as used even when it has no stacks.
      if (!consumed.Add(attacker) || !stacks.TryGetValue(attacker, out attackerStacks)) {
        return 0f;
      }
      return AcridBalance.GetBlightProcCoefficient(totalStacks, attackerStacks);
    }
  }

  internal sealed class AcridChanges : IDisposable {
    /// <summary>
    /// Nesting counter that is above zero only while Breath.FireProjectile runs on this thread;
    /// CrocoDamageType reads it.
    /// </summary>
    [ThreadStatic]
    private static int breathProjectileSetupDepth;

    /// <summary>
    /// Pairs a DotController's game object with its budget. BlightDamage accepts a hit only when
    /// the hit's inflictor is that object, so damage from other sources cannot spend the budget.
    /// </summary>
    private sealed class BlightTickContext {
      internal readonly GameObject controllerObject;
      internal readonly BlightProcBudget<GameObject> budget = new BlightProcBudget<GameObject>();

      internal BlightTickContext(GameObject controllerObject) {
        this.controllerObject = controllerObject;
      }
    }

    private readonly ManualLogSource log;
    /// <summary>
    /// Removal actions in install order; Dispose runs them from last to first.
    /// </summary>
    private readonly List<Action> cleanup = new List<Action>();
    /// <summary>
    /// Maps each Spawn state instance to the body it made invincible, so exit removes exactly the
    /// buff that was added and Dispose can strip any buffs still active.
    /// </summary>
    private readonly Dictionary<Spawn, CharacterBody> protectedSpawns = new Dictionary<Spawn, CharacterBody>();
    private SkillDef neurotoxin;
    private SkillDef frenziedLeap;
    /// <summary>
    /// The original values are captured on the first SkillDefs call so Dispose can restore them.
    /// </summary>
    private float originalNeurotoxinCooldown;
    private int originalFrenziedLeapStock;
    private float originalFrenziedLeapCooldown;
    /// <summary>
    /// Set by Projectiles; while it is null or destroyed, DamageDealt does nothing.
    /// </summary>
    private GameObject breathProjectilePrefab;
    /// <summary>
    /// Reflection handles that let BlightTick walk the controller's private stack list.
    /// </summary>
    private System.Reflection.FieldInfo dotStacksField, stackIndexField, stackAttackerField;
    /// <summary>
    /// Weak tables keyed by projectile and then by victim, holding one tick sequence per pair;
    /// entries do not keep their keys alive. Dispose replaces the table so all sequences start
    /// over.
    /// </summary>
    private ConditionalWeakTable<ProjectileController, ConditionalWeakTable<HealthComponent, BreathTickSequence>> breathTicks =
      new ConditionalWeakTable<ProjectileController, ConditionalWeakTable<HealthComponent, BreathTickSequence>>();
    /// <summary>
    /// Non-null only inside BlightTick's call to orig on this thread; the previous value is
    /// restored afterwards so nested evaluations still work.
    /// </summary>
    [ThreadStatic]
    private static BlightTickContext activeBlightTick;

    internal AcridChanges(ManualLogSource log) { this.log = log; }

    /// <summary>
    /// The reflection lookups run before any hook is installed, so a missing field throws early.
    /// Any exception goes to Fail, which undoes whatever was installed. SkillDefs and Description
    /// are always hooked, and the rest depend on their groups.
    /// </summary>
    internal void Enable() {
      try {
        dotStacksField = typeof(DotController).GetField("dotStackList",
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ??
          throw new System.MissingFieldException("DotController.dotStackList");
        // The element type is taken from the list's first generic argument, and the two fields are
        // read from that type.
        Type stackType = dotStacksField.FieldType.GetGenericArguments()[0];
        stackIndexField = stackType.GetField("dotIndex") ??
          throw new System.MissingFieldException("DotStack.dotIndex");
        stackAttackerField = stackType.GetField("attackerObject") ??
          throw new System.MissingFieldException("DotStack.attackerObject");

        // Installed regardless of groups so the originals are always captured; SkillDefs applies
        // the Secondary and Utility gates itself.
        Add(() => On.RoR2.Skills.SkillCatalog.SetSkillDefs += SkillDefs,
            () => On.RoR2.Skills.SkillCatalog.SetSkillDefs -= SkillDefs);
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Special")) {
          Add(() => On.RoR2.ProjectileCatalog.SetProjectilePrefabs += Projectiles,
              () => On.RoR2.ProjectileCatalog.SetProjectilePrefabs -= Projectiles);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Passive")) {
          // Along with the next two blocks, the Passive group installs the duration override, the
          // tick context and the damage handler together, since BlightDamage only acts inside a
          // context made by BlightTick.
          Add(() => On.RoR2.DotController.InflictDot_refInflictDotInfo += BlightDuration,
              () => On.RoR2.DotController.InflictDot_refInflictDotInfo -= BlightDuration);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Passive")) {
          Add(() => On.RoR2.DotController.EvaluateDotStacksForType += BlightTick,
              () => On.RoR2.DotController.EvaluateDotStacksForType -= BlightTick);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Passive")) {
          Add(() => On.RoR2.HealthComponent.TakeDamage += BlightDamage,
              () => On.RoR2.HealthComponent.TakeDamage -= BlightDamage);
        }
        // Enter and exit share protectedSpawns, so this block and the next must be installed
        // together.
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Stats")) {
          Add(() => On.EntityStates.Croco.Spawn.OnEnter += ProtectSpawn,
              () => On.EntityStates.Croco.Spawn.OnEnter -= ProtectSpawn);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Stats")) {
          Add(() => On.EntityStates.Croco.Spawn.OnExit += EndSpawnProtection,
              () => On.EntityStates.Croco.Spawn.OnExit -= EndSpawnProtection);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Utility")) {
          Add(() => On.EntityStates.Croco.ChainableLeap.GetBlastDamageType +=
              FrenziedLeapDamageType,
            () => On.EntityStates.Croco.ChainableLeap.GetBlastDamageType -=
              FrenziedLeapDamageType);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Special")) {
          // This hook and the next two work as a set: the projectile fires with a Generic damage
          // type, and DamageDealt applies the Poison or Blight itself.
          Add(() => On.EntityStates.Croco.Breath.FireProjectile += BreathProjectile,
              () => On.EntityStates.Croco.Breath.FireProjectile -= BreathProjectile);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Special")) {
          Add(() => On.RoR2.CrocoDamageTypeController.GetDamageType += CrocoDamageType,
              () => On.RoR2.CrocoDamageTypeController.GetDamageType -= CrocoDamageType);
        }
        if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Special")) {
          Add(() => GlobalEventManager.onServerDamageDealt += DamageDealt,
              () => GlobalEventManager.onServerDamageDealt -= DamageDealt);
        }
        Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
            () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
        log.LogInfo("Acrid changes ENABLED: spawn protection, non-Poisonous Vicious Wounds finisher, 8s " +
          "Blight with 0.1 proc per stack/capped 1.0 per tick, Neurotoxin cooldown 2.5s, one-charge Poisonous " +
          "Frenzied Leap, and Cloying Breath Poison every tick or Blight on ticks 1/5/9 with no bonus roll.");
      } catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// The removal is recorded only after install returns, so a hook that failed to install is
    /// never removed.
    /// </summary>
    private void Add(Action install, Action remove) { install(); cleanup.Add(remove); }

    /// <summary>
    /// Dispose runs before logging, so a partly finished setup is fully undone.
    /// </summary>
    private void Fail(Exception error) {
      Dispose();
      log.LogError($"Acrid setup failed; restored its values and removed its hooks. {error}");
    }

    /// <summary>
    /// Strips the remaining spawn buffs, restores only the skill values that were captured, resets
    /// all state, then removes the hooks.
    /// </summary>
    public void Dispose() {
      // Buffs are only added on the server, so they are only removed there; the map is cleared
      // either way.
      if (NetworkServer.active) {
        foreach (CharacterBody body in protectedSpawns.Values) {
          if (body) { body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility); }
        }
      }
      protectedSpawns.Clear();
      if (neurotoxin != null) { neurotoxin.baseRechargeInterval = originalNeurotoxinCooldown; }
      if (frenziedLeap != null) {
        frenziedLeap.baseMaxStock = originalFrenziedLeapStock;
        frenziedLeap.baseRechargeInterval = originalFrenziedLeapCooldown;
      }
      neurotoxin = null;
      frenziedLeap = null;
      breathProjectilePrefab = null;
      // Because the field is thread-static, this resets only the current thread's counter.
      breathProjectileSetupDepth = 0;
      breathTicks =
        new ConditionalWeakTable<ProjectileController, ConditionalWeakTable<HealthComponent, BreathTickSequence>>();
      // Removals run in reverse install order, each in its own try, so one failure does not skip
      // the rest.
      for (int index = cleanup.Count - 1; index >= 0; --index) {
        try { cleanup[index](); }
        catch (Exception error) { log.LogError($"Acrid hook cleanup failed: {error}"); }
      }
      cleanup.Clear();
    }

    /// <summary>
    /// Captures the two skills only once, while neither is set yet. Single throws when a token
    /// matches none or several entries, and that goes to Fail. The originals are stored before any
    /// change so Dispose can restore them.
    /// </summary>
    private void SkillDefs(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, SkillDef[] skillDefs) {
      try {
        if (neurotoxin == null || frenziedLeap == null) {
          SkillDef nextNeurotoxin = skillDefs.Single(s => s.skillNameToken == "CROCO_SECONDARY_NAME");
          SkillDef nextFrenziedLeap = skillDefs.Single(s => s.skillNameToken == "CROCO_UTILITY_ALT1_NAME");
          originalNeurotoxinCooldown = nextNeurotoxin.baseRechargeInterval;
          originalFrenziedLeapStock = nextFrenziedLeap.baseMaxStock;
          originalFrenziedLeapCooldown = nextFrenziedLeap.baseRechargeInterval;
          neurotoxin = nextNeurotoxin;
          frenziedLeap = nextFrenziedLeap;
          if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Secondary")) {
            nextNeurotoxin.baseRechargeInterval = AcridBalance.NeurotoxinCooldown;
          }
          if (ChangeGroups.Enabled(AcridBalance.ConfigSection, "Utility")) {
            nextFrenziedLeap.baseMaxStock = AcridBalance.FrenziedLeapStock;
            nextFrenziedLeap.baseRechargeInterval = AcridBalance.FrenziedLeapCooldown;
          }
        }
      }
      catch (Exception error) { Fail(error); }
      // Runs outside the try, so the catalog is still set even after a failure.
      orig(skillDefs);
    }

    /// <summary>
    /// Finds the breath projectile by name once. It fails through Fail if the projectile is
    /// missing, duplicated or lacks either expected component.
    /// </summary>
    private void Projectiles(On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs orig, GameObject[] prefabs) {
      try {
        if (!breathProjectilePrefab) {
          GameObject breath =
            prefabs.Single(p => p.name == "CrocoBreathProjectile");
          if (!breath.GetComponent<ProjectileController>() ||
              !breath.GetComponent<ProjectileDotZone>()) {
            throw new System.InvalidOperationException("Cloying Breath's projectile layout changed.");
          }
          breathProjectilePrefab = breath;
        }
      }
      catch (Exception error) { Fail(error); }
      orig(prefabs);
    }

    /// <summary>
    /// Overwrites the duration before orig sees it, and only for Blight.
    /// </summary>
    private static void BlightDuration(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig,
                                       ref InflictDotInfo info) {
      if (info.dotIndex == DotController.DotIndex.Blight) {
        info.duration = AcridBalance.BlightBaseDuration;
      }
      orig(ref info);
    }

    /// <summary>
    /// Only Blight on the server is changed. The budget is filled from every Blight stack and
    /// installed for the length of orig, so the TakeDamage calls orig makes can find it; finally
    /// restores the previous context even if orig throws.
    /// </summary>
    private void BlightTick(On.RoR2.DotController.orig_EvaluateDotStacksForType orig,
                            DotController self, DotController.DotIndex index,
                            float deltaTime, out int remaining) {
      if (!NetworkServer.active || index != DotController.DotIndex.Blight) {
        orig(self, index, deltaTime, out remaining);
        return;
      }

      var stacks = (System.Collections.IEnumerable)dotStacksField.GetValue(self);
      var context = new BlightTickContext(self.gameObject);
      foreach (object stack in stacks) {
        // The list holds stacks of every DoT type, so stacks of other types are skipped.
        if ((DotController.DotIndex)stackIndexField.GetValue(stack) != DotController.DotIndex.Blight) { continue; }
        var attacker = (GameObject)stackAttackerField.GetValue(stack);
        if (attacker) { context.budget.AddStack(attacker); }
        // Persistent stacks can lose their attacker. Keep their total in the cap,
        // while the per-attacker cap ignores them.
        else { context.budget.AddUnattributedStack(); }
      }
      var previous = activeBlightTick;
      activeBlightTick = context;
      try { orig(self, index, deltaTime, out remaining); }
      finally { activeBlightTick = previous; }
    }

    /// <summary>
    /// A hit counts only on the server, inside a Blight evaluation, when it is Blight and comes
    /// from the evaluated controller. Its proc coefficient is replaced by the attacker's budget
    /// share, so a second tick from the same attacker gets 0. If the hit was not rejected and kept
    /// a positive coefficient, OnHitEnemy and OnHitAll run afterwards so on-hit items can trigger.
    /// Hits without an attacker keep their coefficient and trigger nothing here.
    /// </summary>
    private static void BlightDamage(On.RoR2.HealthComponent.orig_TakeDamage orig,
                                     HealthComponent self, DamageInfo info) {
      BlightTickContext context = activeBlightTick;
      bool accepted = NetworkServer.active && context != null &&
        info.dotIndex == DotController.DotIndex.Blight && info.inflictor == context.controllerObject;
      if (accepted && info.attacker) { info.procCoefficient = context.budget.TakeProc(info.attacker); }
      orig(self, info);
      if (accepted && !info.rejected && info.attacker && info.procCoefficient > 0f &&
          GlobalEventManager.instance) {
        GlobalEventManager.instance.OnHitEnemy(info, self.gameObject);
        GlobalEventManager.instance.OnHitAll(info, self.gameObject);
      }
    }

    /// <summary>
    /// Runs after orig. The ContainsKey check means one Spawn instance adds the buff at most once.
    /// </summary>
    private void ProtectSpawn(On.EntityStates.Croco.Spawn.orig_OnEnter orig, Spawn self) {
      orig(self);
      CharacterBody body = self.outer ? self.outer.GetComponent<CharacterBody>() : null;
      if (NetworkServer.active && body && !protectedSpawns.ContainsKey(self)) {
        body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        protectedSpawns.Add(self, body);
      }
    }

    /// <summary>
    /// Removes the tracked buff before orig runs. A living body then gets a 2 second timed buff, so
    /// protection ends a short while after the spawn state rather than immediately.
    /// </summary>
    private void EndSpawnProtection(On.EntityStates.Croco.Spawn.orig_OnExit orig, Spawn self) {
      CharacterBody body;
      if (protectedSpawns.TryGetValue(self, out body)) {
        protectedSpawns.Remove(self);
        if (NetworkServer.active && body) {
          body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
          if (body.healthComponent && body.healthComponent.alive) {
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility,
              AcridBalance.SpawnProtectionTail);
          }
        }
      }
      orig(self);
    }

    /// <summary>
    /// Merges whatever CrocoDamageTypeController currently returns into the leap blast, which makes
    /// it Poisonous or Blighting like Acrid's other attacks.
    /// </summary>
    private static DamageTypeCombo FrenziedLeapDamageType(On.EntityStates.Croco.ChainableLeap.orig_GetBlastDamageType
        orig, ChainableLeap self) {
      DamageTypeCombo combo = orig(self);
      CrocoDamageTypeController damageType =
        self.outer.GetComponent<CrocoDamageTypeController>();
      if (damageType) { combo |= damageType.GetDamageType(); }
      return combo;
    }

    /// <summary>
    /// finally keeps the counter balanced even if firing throws.
    /// </summary>
    private static void BreathProjectile(On.EntityStates.Croco.Breath.orig_FireProjectile orig, Breath self) {
      ++breathProjectileSetupDepth;
      try { orig(self); }
      finally { --breathProjectileSetupDepth; }
    }

    /// <summary>
    /// While breath is being fired, returns Generic so the cloud itself carries no Poison or
    /// Blight; any other caller gets the game's own value.
    /// </summary>
    private static DamageTypeCombo CrocoDamageType(On.RoR2.CrocoDamageTypeController.orig_GetDamageType
                                                   orig, CrocoDamageTypeController self) {
      return breathProjectileSetupDepth > 0
        ? DamageType.Generic : orig(self);
    }

    /// <summary>
    /// Handles server hits that actually dealt damage from an attacker to a body. It matches the
    /// breath cloud by catalog prefab and reads the attacker's passive. It then inflicts Poison on
    /// every hit, or Blight on the first hit and every fourth one after that for each cloud and
    /// enemy.
    /// </summary>
    private void DamageDealt(DamageReport report) {
      if (!NetworkServer.active || !breathProjectilePrefab || report.damageDealt <= 0f ||
          report.damageInfo.rejected || !report.victimBody || !report.attacker) { return; }
      ProjectileController projectile = report.damageInfo.inflictor
        ? report.damageInfo.inflictor.GetComponent<ProjectileController>() : null;
      // Instances are clones of the prefab, so the match goes through the catalog index.
      if (!projectile || ProjectileCatalog.GetProjectilePrefab(
            projectile.catalogIndex) != breathProjectilePrefab) { return; }
      var damageType = report.attacker.GetComponent<CrocoDamageTypeController>();
      if (!damageType || !damageType.passiveSkillSlot) { return; }
      // Blight is chosen only when the equipped passive is the Blight skill; any other passive
      // gives Poison.
      bool blight = damageType.passiveSkillSlot.skillDef == damageType.blightSkillDef;
      // The sequence advances on every Blight hit, and hits that do not apply return early.
      if (blight && !breathTicks.GetValue(
        projectile,
        _ => new ConditionalWeakTable<HealthComponent, BreathTickSequence>())
          .GetValue(report.victim, _ => new BreathTickSequence()).NextAppliesBlight()) { return; }
      InflictDotInfo info = new InflictDotInfo {
        victimObject = report.victimBody.gameObject,
        attackerObject = report.attacker,
        dotIndex = blight ? DotController.DotIndex.Blight : DotController.DotIndex.Poison,
        // Only switch to the intended 8s Blight while the passive gate is enabled.
        duration = blight && ChangeGroups.Enabled(AcridBalance.ConfigSection, "Passive")
          ? AcridBalance.BlightBaseDuration : AcridBalance.BreathPoisonDuration,
        damageMultiplier = 1f
      };
      // This call also passes through BlightDuration when the Passive hook is installed.
      DotController.InflictDot(ref info);
    }

    /// <summary>
    /// Uses the replacement only when ChangeGroups allows it for this token and GetDescription has
    /// text; otherwise the game's string is returned.
    /// </summary>
    private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig,
                                      Language self, string token) {
      string replacement = ChangeGroups.DescriptionEnabled(AcridBalance.ConfigSection, token)
        ? AcridBalance.GetDescription(token) : null;
      return replacement ?? orig(self, token);
    }
  }
}
