/*
 * Retunes the Engineer through game hooks: body damage, Bouncing Grenades charge timing, fully
 * armed Pressure Mine damage, the turret beam skill's sprint rules, walker turret AI sprinting and
 * tooltip text. Enable installs each hook through Add, which queues its removal for Dispose. The
 * catalog hooks patch prefabs and skills before handing them to the game, saving the original
 * values the first time they see them. Any exception in setup or in those hooks goes to Fail,
 * which runs Dispose to write the saved values back and remove the hooks in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates.EngiTurret.EngiTurretWeapon;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace FendaRel;

sealed class EngineerChanges : IDisposable
{
    readonly ManualLogSource log;
    /// <summary>
    /// Removal actions in install order; Dispose runs them last to first.
    /// </summary>
    readonly List<Action> cleanup = [];
    /// <summary>
    /// Each turret AI driver's shouldSprint from before patching, kept from the first time that
    /// driver is seen.
    /// </summary>
    readonly Dictionary<AISkillDriver, bool> originalSprintDrivers = [];
    /// <summary>
    /// Set only by the catalog hooks; a non-null value marks the patch as done and tells Dispose to
    /// restore the saved originals.
    /// </summary>
    CharacterBody engineerBody;
    SkillDef carbonizerBeam;
    bool originalCancelSprint;
    bool originalCanceledFromSprint;
    float originalBaseDamage;
    float originalLevelDamage;
    float originalGrenadeTotalDuration;
    float originalGrenadeMaxChargeTime;
    /// <summary>
    /// Guards against scaling the grenade timings twice and tells Dispose whether the saved timings
    /// are valid.
    /// </summary>
    bool grenadeChanged;

    internal EngineerChanges(ManualLogSource log)
    {
        this.log = log;
    }

    internal void Enable()
    {
        try
        {
            // Installed whatever the groups say, so the original damage values are always
            // captured; Bodies changes them only when the Stats group is on.
            Add(() => On.RoR2.BodyCatalog.SetBodyPrefabs += Bodies, () => On.RoR2.BodyCatalog.SetBodyPrefabs -= Bodies);
            if (ChangeGroups.Enabled("Engineer", "Primary"))
                Add(() => RoR2Application.onLoad += ApplyGrenadeCharge, () => RoR2Application.onLoad -= ApplyGrenadeCharge);
            if (ChangeGroups.Enabled("Engineer", "Secondary"))
                Add(static () => On.EntityStates.Engi.Mine.BaseMineArmingState.OnEnter += FullMine,
                    static () => On.EntityStates.Engi.Mine.BaseMineArmingState.OnEnter -= FullMine);
            if (ChangeGroups.Enabled("Engineer", "Special"))
            {
                Add(() => On.RoR2.Skills.SkillCatalog.SetSkillDefs += Skills, () => On.RoR2.Skills.SkillCatalog.SetSkillDefs -= Skills);
                Add(() => On.RoR2.MasterCatalog.SetEntries += Masters, () => On.RoR2.MasterCatalog.SetEntries -= Masters);
            }
            Add(static () => On.RoR2.Language.GetLocalizedStringByToken += Description, static () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
            log.LogInfo("Engineer changes ENABLED: 13 (+2.6/level) damage, 10% faster grenade charge, 1000% fully armed Pressure Mines and TR58 firing while sprinting with sprinting during combat movement and following.");
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>
    /// The removal is queued before install runs, so a throw during install still leaves it for
    /// Dispose.
    /// </summary>
    void Add(Action install, Action remove)
    {
        cleanup.Add(remove);
        install();
    }

    void Fail(Exception error)
    {
        // Undoes every group, not just the one that threw.
        Dispose();
        log.LogError($"Engineer setup failed; restored its values and removed its hooks. {error}");
    }

    public void Dispose()
    {
        // UnityEngine.Object's bool conversion is false for null and for destroyed objects, so
        // nothing is written to a dead prefab.
        if (engineerBody)
        {
            engineerBody.baseDamage = originalBaseDamage;
            engineerBody.levelDamage = originalLevelDamage;
        }
        if (carbonizerBeam)
        {
            carbonizerBeam.cancelSprintingOnActivation = originalCancelSprint;
            carbonizerBeam.canceledFromSprinting = originalCanceledFromSprint;
        }
        foreach (var driver in originalSprintDrivers)
            if (driver.Key) driver.Key.shouldSprint = driver.Value;
        originalSprintDrivers.Clear();
        if (grenadeChanged)
        {
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseTotalDuration = originalGrenadeTotalDuration;
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseMaxChargeTime = originalGrenadeMaxChargeTime;
        }
        // Clearing these lets the hooks capture fresh originals if they run again, and a second
        // Dispose finds nothing to restore.
        engineerBody = null;
        carbonizerBeam = null;
        grenadeChanged = false;
        for (int i = cleanup.Count - 1; i >= 0; i--)
        {
            // Each removal has its own try, so one failing removal does not leave the later hooks
            // installed.
            try { cleanup[i](); }
            catch (Exception hookError) { log.LogError($"Engineer hook cleanup failed: {hookError}"); }
        }
        cleanup.Clear();
    }

    void Bodies(On.RoR2.BodyCatalog.orig_SetBodyPrefabs orig, GameObject[] prefabs)
    {
        try
        {
            if (!engineerBody)
            {
                // Single throws if no prefab, or more than one, is named EngiBody, and the throw
                // goes to Fail.
                var body = prefabs.Single(p => p.name == "EngiBody").GetComponent<CharacterBody>();
                if (!body) throw new InvalidOperationException("Engineer body prefab layout changed.");
                engineerBody = body;
                originalBaseDamage = body.baseDamage;
                originalLevelDamage = body.levelDamage;
                if (ChangeGroups.Enabled("Engineer", "Stats")) { body.baseDamage = EngineerBalance.BaseDamage; body.levelDamage = EngineerBalance.LevelDamage; }
            }
        }
        catch (Exception error) { Fail(error); }
        // Runs even after a failure so the game's catalog still loads, by then with the values
        // Fail restored.
        orig(prefabs);
    }

    void Skills(On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs orig, RoR2.Skills.SkillDef[] skills)
    {
        try
        {
            if (!carbonizerBeam)
            {
                // The beam skill is the single one whose activation state is FireBeam; with both
                // flags false, using it does not stop sprinting and sprinting does not cancel it.
                carbonizerBeam = skills.Single(s => s.activationState.stateType == typeof(FireBeam));
                originalCancelSprint = carbonizerBeam.cancelSprintingOnActivation;
                originalCanceledFromSprint = carbonizerBeam.canceledFromSprinting;
                carbonizerBeam.cancelSprintingOnActivation = false;
                carbonizerBeam.canceledFromSprinting = false;
            }
        }
        catch (Exception error) { Fail(error); }
        orig(skills);
    }

    void Masters(On.RoR2.MasterCatalog.orig_SetEntries orig, GameObject[] prefabs)
    {
        try
        {
            // No first-run guard: the drivers are set again on every call, while the originals map
            // keeps the pre-patch values.
            var drivers = prefabs.Single(p => p.name == "EngiWalkerTurretMaster").GetComponents<AISkillDriver>();
            if (drivers.Length == 0) throw new InvalidOperationException("Carbonizer turret AI drivers were not found.");
            foreach (var driver in drivers)
            {
                // Drivers whose movement type is Stop keep their own setting.
                if (driver.movementType == AISkillDriver.MovementType.Stop) continue;
                if (!originalSprintDrivers.ContainsKey(driver)) originalSprintDrivers.Add(driver, driver.shouldSprint);
                driver.shouldSprint = true;
            }
        }
        catch (Exception error) { Fail(error); }
        orig(prefabs);
    }

    void ApplyGrenadeCharge()
    {
        try
        {
            if (grenadeChanged) return;
            // Non-positive timings mean the static fields are not set yet; throwing sends this
            // through Fail instead of saving zeros as originals.
            if (EntityStates.Engi.EngiWeapon.ChargeGrenades.baseTotalDuration <= 0 || EntityStates.Engi.EngiWeapon.ChargeGrenades.baseMaxChargeTime <= 0)
                throw new InvalidOperationException("Bouncing Grenades' charge timing was not initialized.");
            originalGrenadeTotalDuration = EntityStates.Engi.EngiWeapon.ChargeGrenades.baseTotalDuration;
            originalGrenadeMaxChargeTime = EntityStates.Engi.EngiWeapon.ChargeGrenades.baseMaxChargeTime;
            // Scaling both times by 10/11 makes charging 11/10 as fast, e.g. a 1.1 s max charge
            // time becomes 1.0 s.
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseTotalDuration *= 10f / 11f;
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseMaxChargeTime *= 10f / 11f;
            grenadeChanged = true;
        }
        catch (Exception error) { Fail(error); }
    }

    static void FullMine(On.EntityStates.Engi.Mine.BaseMineArmingState.orig_OnEnter orig, EntityStates.Engi.Mine.BaseMineArmingState self)
    {
        // Exact type match, so subclasses of MineArmingFull keep their own scale; the value is
        // written before the original OnEnter runs.
        if (self.GetType() == typeof(EntityStates.Engi.Mine.MineArmingFull)) self.damageScale = EngineerBalance.PressureMineFullDamageScale;
        orig(self);
    }

    static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, RoR2.Language self, string token)
    {
        // A null here, from a disabled group or an unknown token, falls back to the game's own
        // text.
        string value = ChangeGroups.DescriptionEnabled("Engineer", token) ? EngineerBalance.GetDescription(token) : null;
        return value ?? orig(self, token);
    }
}
