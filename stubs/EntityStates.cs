// Stand-in for the game's entity states (namespace EntityStates), which no registry serves here.
// States keep their fields; each method the plug-in hooks runs its On.* hooks through HookDispatch
// around a plain body.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using static MonoMod.RuntimeDetour.HookDispatch;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; set; }
        public GenericSkill activatorSkillSlot;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        /// <summary>
        /// Update's plain body does nothing in this stub, while the game's EntityState.Update
        /// advances the state's age by Time.deltaTime.
        /// </summary>
        public void Update() => Chain<On.EntityStates.EntityState.orig_Update>(self => { })(this);
        public void Reset() => Chain<On.EntityStates.EntityState.orig_Reset>(self => self.fixedAge = 0f)(this);
    }

    public class BaseState : EntityState
    {
        /// <summary>
        /// These stats are fixed defaults in this stub and nothing reads them from a body, while
        /// the game's BaseState.OnEnter copies attack speed, damage and move speed from the
        /// CharacterBody.
        /// </summary>
        public float attackSpeedStat = 1f;
        public float moveSpeedStat = 7f;
        public float damageStat = 12f;
    }

    public class GenericCharacterMain : BaseState
    {
        public void HandleMovements() => Chain<On.EntityStates.GenericCharacterMain.orig_HandleMovements>(self => { })(this);
        public void PerformInputs() => Chain<On.EntityStates.GenericCharacterMain.orig_PerformInputs>(self => { })(this);

        /// Adds the jump's speeds to the motor's velocity.
        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false) =>
            Chain<On.EntityStates.GenericCharacterMain.orig_ApplyJumpVelocity>((motor, body, horizontal, vertical, v) =>
            {
                // This stub ignores the body, horizontalBonus and vault and sets the vertical
                // speed to verticalBonus itself, while the game scales horizontalBonus by the
                // body's move speed and verticalBonus by its jump power.
                var velocity = motor.velocity;
                velocity.y = vertical;
                motor.velocity = velocity;
            })(characterMotor, characterBody, horizontalBonus, verticalBonus, vault);
    }

    public class GenericBulletBaseState : BaseState
    {
        public int firedBullets;

        /// <summary>
        /// This stub only counts the call, while the game's FireBullet builds and fires a
        /// BulletAttack.
        /// </summary>
        public void FireBullet(Ray aimRay) => Chain<On.EntityStates.GenericBulletBaseState.orig_FireBullet>((self, ray) => self.firedBullets++)(this, aimRay);
    }

    /// The duration shortens with attack speed unless ignoreAttackSpeed is set.
    public class BasicMeleeAttack : BaseState
    {
        public float baseDuration = 1f;
        public float duration;
        public bool ignoreAttackSpeed;
        public string mecanimHitboxActiveParameter;

        internal void EnterMelee() => duration = ignoreAttackSpeed ? baseDuration : baseDuration / attackSpeedStat;
        public override void OnEnter() => EnterMelee();

        public bool GetShouldFire() => Chain<On.EntityStates.BasicMeleeAttack.orig_GetShouldFire>(self => self.fixedAge >= self.duration * 0.5f)(this);
        public virtual void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack) { }
    }
}

namespace EntityStates.Bandit2.Weapon
{
    public class Bandit2FirePrimaryBase : GenericBulletBaseState
    {
        public float spreadBloomValue = 1f;

        /// <summary>
        /// OnEnter fires nothing in this stub, while the game's Bandit primary fires its shot when
        /// it enters.
        /// </summary>
        public override void OnEnter() => Chain<On.EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase.orig_OnEnter>(self => { })(this);
    }

    public class Bandit2FireRifle : Bandit2FirePrimaryBase
    {
        public void ModifyBullet(BulletAttack bulletAttack) =>
            Chain<On.EntityStates.Bandit2.Weapon.Bandit2FireRifle.orig_ModifyBullet>((self, attack) => { })(this, bulletAttack);
    }
}

namespace EntityStates.Chef
{
    public class RolyPoly : GenericCharacterMain
    {
        public void StartRolyPoly() => Chain<On.EntityStates.Chef.RolyPoly.orig_StartRolyPoly>(self => { })(this);
        public override void OnExit() => Chain<On.EntityStates.Chef.RolyPoly.orig_OnExit>(self => { })(this);
    }

    public class IceBox : BaseState
    {
        public int iceCubesFired;
        public float boostedProjectileDmgCoefficient = 6f;
    }

    public class YesChef : GenericCharacterMain { }
}

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        /// <summary>
        /// The dodge's plain body is empty in this stub, so it plays no animation and moves
        /// nothing, unlike the game's roll.
        /// </summary>
        public override void OnEnter() => Chain<On.EntityStates.Commando.DodgeState.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FireFMJ : BaseState
    {
        public void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) =>
            Chain<On.EntityStates.Commando.CommandoWeapon.FireFMJ.orig_ModifyProjectileInfo>((FireFMJ self, ref FireProjectileInfo info) => { })(this, ref fireProjectileInfo);
    }

    public class FireShotgunBlast : BaseState
    {
        public void ModifyBulletAttack(ref BulletAttack bulletAttack) =>
            Chain<On.EntityStates.Commando.CommandoWeapon.FireShotgunBlast.orig_ModifyBulletAttack>((FireShotgunBlast self, ref BulletAttack attack) => { })(this, ref bulletAttack);
    }
}

namespace EntityStates.Croco
{
    /// Fires the cloud with the damage type that the body's CrocoDamageTypeController gives.
    public class Breath : BaseState
    {
        public DamageTypeCombo projectileDamageType;

        public void FireProjectile() => Chain<On.EntityStates.Croco.Breath.orig_FireProjectile>(self =>
        {
            var controller = self.outer ? self.outer.GetComponent<CrocoDamageTypeController>() : null;
            if (controller) self.projectileDamageType = controller.GetDamageType();
        })(this);
    }

    public class ChainableLeap : BaseState
    {
        public DamageTypeCombo GetBlastDamageType() =>
            Chain<On.EntityStates.Croco.ChainableLeap.orig_GetBlastDamageType>(self => DamageType.Stun1s)(this);
    }

    public class Spawn : BaseState
    {
        public override void OnEnter() => Chain<On.EntityStates.Croco.Spawn.orig_OnEnter>(self => { })(this);
        public override void OnExit() => Chain<On.EntityStates.Croco.Spawn.orig_OnExit>(self => { })(this);
    }
}

namespace EntityStates.Drone.DroneTech
{
    public class ChargeShield : BaseState
    {
        public bool releaseFiresShield;

        public override void OnEnter() => Chain<On.EntityStates.Drone.DroneTech.ChargeShield.orig_OnEnter>(self => { })(this);
        public override void OnExit() => Chain<On.EntityStates.Drone.DroneTech.ChargeShield.orig_OnExit>(self => { })(this);
    }
}

namespace EntityStates.Drone.DroneWeapon
{
    public class FireGatling : BaseState
    {
        public override void OnEnter() => Chain<On.EntityStates.Drone.DroneWeapon.FireGatling.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.Drifter
{
    public class TornadoSlam : BaseState { }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class ChargeGrenades : BaseState
    {
        public static float baseTotalDuration;
        public static float baseMaxChargeTime;
    }
}

namespace EntityStates.Engi.Mine
{
    public class BaseMineArmingState : BaseState
    {
        public float damageScale = 1f;

        public override void OnEnter() => Chain<On.EntityStates.Engi.Mine.BaseMineArmingState.orig_OnEnter>(self => { })(this);
    }

    public class MineArmingFull : BaseMineArmingState { }
}

namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    public class FireBeam : BaseState { }
}

namespace EntityStates.FalseSon
{
    public class LaserFatherCharged : BaseState
    {
        public static float procCoefficientPerTick = 0.3f;
        public static float maxDistance = 1000f;
        GameObject laserEffect;
        Transform laserOriginTransformSprinting, laserOriginTransformStanding, laserEffectEnd, muzzleTransform;
        HurtBox lockedOnHurtBox;

        public override void OnEnter() => Chain<On.EntityStates.FalseSon.LaserFatherCharged.orig_OnEnter>(self => { })(this);

        public void FireBullet(Transform modelTransform, Ray aimRay, string targetMuzzle, float maxDistance) =>
            Chain<On.EntityStates.FalseSon.LaserFatherCharged.orig_FireBullet>((self, model, ray, muzzle, distance) => { })(this, modelTransform, aimRay, targetMuzzle, maxDistance);
    }

    public class LaserFatherBurstPrep : BaseState { }
}

namespace EntityStates.Huntress
{
    public class ArrowRain : BaseState
    {
        public static float damageCoefficient;
        public static GameObject projectilePrefab;
        public static float arrowRainRadius;
    }
}

namespace EntityStates.Loader
{
    public class FireHook : BaseState
    {
        public override void FixedUpdate() => Chain<On.EntityStates.Loader.FireHook.orig_FixedUpdate>(self => self.fixedAge += Time.fixedDeltaTime)(this);
        public override void OnExit() => Chain<On.EntityStates.Loader.FireHook.orig_OnExit>(self => { })(this);
        public void SetHookReference(GameObject hook) => Chain<On.EntityStates.Loader.FireHook.orig_SetHookReference>((self, h) => { })(this, hook);
    }
}

namespace EntityStates.Mage.Weapon
{
    public class FireLightningBolt : BaseState
    {
        public void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) =>
            Chain<On.EntityStates.Mage.Weapon.FireLightningBolt.orig_ModifyProjectileInfo>((FireLightningBolt self, ref FireProjectileInfo info) => { })(this, ref fireProjectileInfo);
    }

    public class Flamethrower : BaseState
    {
        public float maxDistance = 20f;

        public override void OnEnter() => Chain<On.EntityStates.Mage.Weapon.Flamethrower.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.Merc
{
    public class Uppercut : BaseState
    {
        public static float baseDuration = 1f;
        public static float moveSpeedBonusCoefficient = 1.5f;
        public static AnimationCurve yVelocityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        float duration;

        public override void OnEnter() => Chain<On.EntityStates.Merc.Uppercut.orig_OnEnter>(self => self.duration = baseDuration / self.attackSpeedStat)(this);
    }

    public class WhirlwindBase : BaseState
    {
        public float baseDuration = 1f;
        public float moveSpeedBonusCoefficient = 1f;
        protected float duration;

        public override void OnEnter() => Chain<On.EntityStates.Merc.WhirlwindBase.orig_OnEnter>(self => self.duration = self.baseDuration / self.attackSpeedStat)(this);
    }

    public class Assaulter2 : BasicMeleeAttack
    {
        public override void OnEnter() => Chain<On.EntityStates.Merc.Assaulter2.orig_OnEnter>(self => self.EnterMelee())(this);
    }

    public class FocusedAssaultDash : BasicMeleeAttack
    {
        public override void OnEnter() => Chain<On.EntityStates.Merc.FocusedAssaultDash.orig_OnEnter>(self => self.EnterMelee())(this);
    }

    public class EvisDash : BaseState
    {
        public static float dashPrepDuration = 0.2f;
        public static float dashDuration = 0.3f;

        public override void OnEnter() => Chain<On.EntityStates.Merc.EvisDash.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.Merc.Weapon
{
    public class GroundLight2 : BasicMeleeAttack
    {
        public int step;

        public override void AuthorityModifyOverlapAttack(OverlapAttack overlapAttack) =>
            Chain<On.EntityStates.Merc.Weapon.GroundLight2.orig_AuthorityModifyOverlapAttack>((self, attack) => { })(this, overlapAttack);
    }
}

namespace EntityStates.Railgunner.Weapon
{
    public class BaseFireSnipe : GenericBulletBaseState
    {
        public float selfKnockbackForce = 1000f;
        public float appliedKnockback;

        public void OnFireBulletAuthority(Ray aimRay) =>
            Chain<On.EntityStates.Railgunner.Weapon.BaseFireSnipe.orig_OnFireBulletAuthority>((self, ray) => self.appliedKnockback = self.selfKnockbackForce)(this, aimRay);
    }

    public class FireSnipeHeavy : BaseFireSnipe { }
    public class FireSnipeLight : BaseFireSnipe { }

    public class FireSnipeCryo : BaseFireSnipe
    {
        public void ModifyBullet(BulletAttack bulletAttack) =>
            Chain<On.EntityStates.Railgunner.Weapon.FireSnipeCryo.orig_ModifyBullet>((self, attack) => { })(this, bulletAttack);
    }

    public class FireMineBlinding : BaseState
    {
        public void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) =>
            Chain<On.EntityStates.Railgunner.Weapon.FireMineBlinding.orig_ModifyProjectileInfo>((FireMineBlinding self, ref FireProjectileInfo info) => { })(this, ref fireProjectileInfo);
    }
}

namespace EntityStates.Treebot
{
    public class TreebotFireFruitSeed : BaseState
    {
        public float damageCoefficient = 3.3f;
        public float baseDuration = 0.5f;

        public override void OnEnter() => Chain<On.EntityStates.Treebot.TreebotFireFruitSeed.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.Treebot.Weapon
{
    public class FireSonicBoom : BaseState
    {
        public static AnimationCurve shoveSuitabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1000f, 0f));
        public GameObject fireEffectPrefab;
        public float airKnockbackDistance = 10f;

        public override void OnEnter() => Chain<On.EntityStates.Treebot.Weapon.FireSonicBoom.orig_OnEnter>(self => { })(this);
    }
}

namespace EntityStates.VoidSurvivor.Weapon
{
    public class ChargeCrushHealth : BaseState
    {
        public float baseDuration = 1f;

        public override void OnEnter() => Chain<On.EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth.orig_OnEnter>(self => { })(this);
    }

    public class CrushCorruption : BaseState
    {
        public float selfHealFraction = 0.25f;

        public override void OnEnter() => Chain<On.EntityStates.VoidSurvivor.Weapon.CrushCorruption.orig_OnEnter>(self => { })(this);
    }

    public class CrushHealth : BaseState
    {
        public float selfHealFraction = -0.25f;
        public float baseDuration = 1f;

        public override void OnEnter() => Chain<On.EntityStates.VoidSurvivor.Weapon.CrushHealth.orig_OnEnter>(self => { })(this);
    }
}
