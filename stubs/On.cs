// Stand-in for the On.* hook namespaces that MonoMod's HookGen makes from the game, which no registry
// serves here. Each hook has its orig_ and hook_ delegates and an event; the stand-in game method
// runs the added hooks through HookDispatch, keyed by the orig_ delegate type.
using MonoMod.RuntimeDetour;

namespace On.EntityStates.Bandit2.Weapon
{
    public static class Bandit2FirePrimaryBase
    {
        public delegate void orig_OnEnter(global::EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Bandit2.Weapon.Bandit2FirePrimaryBase self);
        public static event hook_OnEnter OnEnter
        {
            // Unlike the events MonoMod's HookGen generates, which pass the hook to
            // HookEndpointManager together with the game method to detour, this stub's accessors
            // only pass it to HookDispatch under the nested orig_ delegate type. Each static class
            // declares its own orig_ types, so same-named hooks such as the many OnEnter events
            // still get separate keys.
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class Bandit2FireRifle
    {
        public delegate void orig_ModifyBullet(global::EntityStates.Bandit2.Weapon.Bandit2FireRifle self, global::RoR2.BulletAttack bulletAttack);
        public delegate void hook_ModifyBullet(orig_ModifyBullet orig, global::EntityStates.Bandit2.Weapon.Bandit2FireRifle self, global::RoR2.BulletAttack bulletAttack);
        public static event hook_ModifyBullet ModifyBullet
        {
            add => HookDispatch.Add(typeof(orig_ModifyBullet), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyBullet), value);
        }
    }
}

namespace On.EntityStates
{
    public static class BasicMeleeAttack
    {
        public delegate bool orig_GetShouldFire(global::EntityStates.BasicMeleeAttack self);
        public delegate bool hook_GetShouldFire(orig_GetShouldFire orig, global::EntityStates.BasicMeleeAttack self);
        public static event hook_GetShouldFire GetShouldFire
        {
            add => HookDispatch.Add(typeof(orig_GetShouldFire), value);
            remove => HookDispatch.Remove(typeof(orig_GetShouldFire), value);
        }
    }

    public static class EntityState
    {
        public delegate void orig_Reset(global::EntityStates.EntityState self);
        public delegate void hook_Reset(orig_Reset orig, global::EntityStates.EntityState self);
        public static event hook_Reset Reset
        {
            add => HookDispatch.Add(typeof(orig_Reset), value);
            remove => HookDispatch.Remove(typeof(orig_Reset), value);
        }

        public delegate void orig_Update(global::EntityStates.EntityState self);
        public delegate void hook_Update(orig_Update orig, global::EntityStates.EntityState self);
        public static event hook_Update Update
        {
            add => HookDispatch.Add(typeof(orig_Update), value);
            remove => HookDispatch.Remove(typeof(orig_Update), value);
        }
    }

    public static class GenericBulletBaseState
    {
        public delegate void orig_FireBullet(global::EntityStates.GenericBulletBaseState self, global::UnityEngine.Ray aimRay);
        public delegate void hook_FireBullet(orig_FireBullet orig, global::EntityStates.GenericBulletBaseState self, global::UnityEngine.Ray aimRay);
        public static event hook_FireBullet FireBullet
        {
            add => HookDispatch.Add(typeof(orig_FireBullet), value);
            remove => HookDispatch.Remove(typeof(orig_FireBullet), value);
        }
    }

    public static class GenericCharacterMain
    {
        public delegate void orig_ApplyJumpVelocity(global::RoR2.CharacterMotor characterMotor, global::RoR2.CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault);
        public delegate void hook_ApplyJumpVelocity(orig_ApplyJumpVelocity orig, global::RoR2.CharacterMotor characterMotor, global::RoR2.CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault);
        public static event hook_ApplyJumpVelocity ApplyJumpVelocity
        {
            add => HookDispatch.Add(typeof(orig_ApplyJumpVelocity), value);
            remove => HookDispatch.Remove(typeof(orig_ApplyJumpVelocity), value);
        }

        public delegate void orig_HandleMovements(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_HandleMovements(orig_HandleMovements orig, global::EntityStates.GenericCharacterMain self);
        public static event hook_HandleMovements HandleMovements
        {
            add => HookDispatch.Add(typeof(orig_HandleMovements), value);
            remove => HookDispatch.Remove(typeof(orig_HandleMovements), value);
        }

        public delegate void orig_PerformInputs(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_PerformInputs(orig_PerformInputs orig, global::EntityStates.GenericCharacterMain self);
        public static event hook_PerformInputs PerformInputs
        {
            add => HookDispatch.Add(typeof(orig_PerformInputs), value);
            remove => HookDispatch.Remove(typeof(orig_PerformInputs), value);
        }
    }
}

namespace On.EntityStates.Chef
{
    public static class RolyPoly
    {
        public delegate void orig_OnExit(global::EntityStates.Chef.RolyPoly self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Chef.RolyPoly self);
        public static event hook_OnExit OnExit
        {
            add => HookDispatch.Add(typeof(orig_OnExit), value);
            remove => HookDispatch.Remove(typeof(orig_OnExit), value);
        }

        public delegate void orig_StartRolyPoly(global::EntityStates.Chef.RolyPoly self);
        public delegate void hook_StartRolyPoly(orig_StartRolyPoly orig, global::EntityStates.Chef.RolyPoly self);
        public static event hook_StartRolyPoly StartRolyPoly
        {
            add => HookDispatch.Add(typeof(orig_StartRolyPoly), value);
            remove => HookDispatch.Remove(typeof(orig_StartRolyPoly), value);
        }
    }
}

namespace On.EntityStates.Commando.CommandoWeapon
{
    public static class FireFMJ
    {
        public delegate void orig_ModifyProjectileInfo(global::EntityStates.Commando.CommandoWeapon.FireFMJ self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectileInfo(orig_ModifyProjectileInfo orig, global::EntityStates.Commando.CommandoWeapon.FireFMJ self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectileInfo ModifyProjectileInfo
        {
            add => HookDispatch.Add(typeof(orig_ModifyProjectileInfo), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyProjectileInfo), value);
        }
    }

    public static class FireShotgunBlast
    {
        public delegate void orig_ModifyBulletAttack(global::EntityStates.Commando.CommandoWeapon.FireShotgunBlast self, ref global::RoR2.BulletAttack bulletAttack);
        public delegate void hook_ModifyBulletAttack(orig_ModifyBulletAttack orig, global::EntityStates.Commando.CommandoWeapon.FireShotgunBlast self, ref global::RoR2.BulletAttack bulletAttack);
        public static event hook_ModifyBulletAttack ModifyBulletAttack
        {
            add => HookDispatch.Add(typeof(orig_ModifyBulletAttack), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyBulletAttack), value);
        }
    }
}

namespace On.EntityStates.Commando
{
    public static class DodgeState
    {
        public delegate void orig_OnEnter(global::EntityStates.Commando.DodgeState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Commando.DodgeState self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Croco
{
    public static class Breath
    {
        public delegate void orig_FireProjectile(global::EntityStates.Croco.Breath self);
        public delegate void hook_FireProjectile(orig_FireProjectile orig, global::EntityStates.Croco.Breath self);
        public static event hook_FireProjectile FireProjectile
        {
            add => HookDispatch.Add(typeof(orig_FireProjectile), value);
            remove => HookDispatch.Remove(typeof(orig_FireProjectile), value);
        }
    }

    public static class ChainableLeap
    {
        public delegate global::RoR2.DamageTypeCombo orig_GetBlastDamageType(global::EntityStates.Croco.ChainableLeap self);
        public delegate global::RoR2.DamageTypeCombo hook_GetBlastDamageType(orig_GetBlastDamageType orig, global::EntityStates.Croco.ChainableLeap self);
        public static event hook_GetBlastDamageType GetBlastDamageType
        {
            add => HookDispatch.Add(typeof(orig_GetBlastDamageType), value);
            remove => HookDispatch.Remove(typeof(orig_GetBlastDamageType), value);
        }
    }

    public static class Spawn
    {
        public delegate void orig_OnEnter(global::EntityStates.Croco.Spawn self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Croco.Spawn self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }

        public delegate void orig_OnExit(global::EntityStates.Croco.Spawn self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Croco.Spawn self);
        public static event hook_OnExit OnExit
        {
            add => HookDispatch.Add(typeof(orig_OnExit), value);
            remove => HookDispatch.Remove(typeof(orig_OnExit), value);
        }
    }
}

namespace On.EntityStates.Drone.DroneTech
{
    public static class ChargeShield
    {
        public delegate void orig_OnEnter(global::EntityStates.Drone.DroneTech.ChargeShield self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drone.DroneTech.ChargeShield self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }

        public delegate void orig_OnExit(global::EntityStates.Drone.DroneTech.ChargeShield self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Drone.DroneTech.ChargeShield self);
        public static event hook_OnExit OnExit
        {
            add => HookDispatch.Add(typeof(orig_OnExit), value);
            remove => HookDispatch.Remove(typeof(orig_OnExit), value);
        }
    }
}

namespace On.EntityStates.Drone.DroneWeapon
{
    public static class FireGatling
    {
        public delegate void orig_OnEnter(global::EntityStates.Drone.DroneWeapon.FireGatling self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drone.DroneWeapon.FireGatling self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Engi.Mine
{
    public static class BaseMineArmingState
    {
        public delegate void orig_OnEnter(global::EntityStates.Engi.Mine.BaseMineArmingState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Engi.Mine.BaseMineArmingState self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.FalseSon
{
    public static class LaserFatherCharged
    {
        public delegate void orig_FireBullet(global::EntityStates.FalseSon.LaserFatherCharged self, global::UnityEngine.Transform modelTransform, global::UnityEngine.Ray aimRay, string targetMuzzle, float maxDistance);
        public delegate void hook_FireBullet(orig_FireBullet orig, global::EntityStates.FalseSon.LaserFatherCharged self, global::UnityEngine.Transform modelTransform, global::UnityEngine.Ray aimRay, string targetMuzzle, float maxDistance);
        public static event hook_FireBullet FireBullet
        {
            add => HookDispatch.Add(typeof(orig_FireBullet), value);
            remove => HookDispatch.Remove(typeof(orig_FireBullet), value);
        }

        public delegate void orig_OnEnter(global::EntityStates.FalseSon.LaserFatherCharged self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.FalseSon.LaserFatherCharged self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Loader
{
    public static class FireHook
    {
        public delegate void orig_FixedUpdate(global::EntityStates.Loader.FireHook self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.Loader.FireHook self);
        public static event hook_FixedUpdate FixedUpdate
        {
            add => HookDispatch.Add(typeof(orig_FixedUpdate), value);
            remove => HookDispatch.Remove(typeof(orig_FixedUpdate), value);
        }

        public delegate void orig_OnExit(global::EntityStates.Loader.FireHook self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.Loader.FireHook self);
        public static event hook_OnExit OnExit
        {
            add => HookDispatch.Add(typeof(orig_OnExit), value);
            remove => HookDispatch.Remove(typeof(orig_OnExit), value);
        }

        public delegate void orig_SetHookReference(global::EntityStates.Loader.FireHook self, global::UnityEngine.GameObject hook);
        public delegate void hook_SetHookReference(orig_SetHookReference orig, global::EntityStates.Loader.FireHook self, global::UnityEngine.GameObject hook);
        public static event hook_SetHookReference SetHookReference
        {
            add => HookDispatch.Add(typeof(orig_SetHookReference), value);
            remove => HookDispatch.Remove(typeof(orig_SetHookReference), value);
        }
    }
}

namespace On.EntityStates.Mage.Weapon
{
    public static class FireLightningBolt
    {
        public delegate void orig_ModifyProjectileInfo(global::EntityStates.Mage.Weapon.FireLightningBolt self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectileInfo(orig_ModifyProjectileInfo orig, global::EntityStates.Mage.Weapon.FireLightningBolt self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectileInfo ModifyProjectileInfo
        {
            add => HookDispatch.Add(typeof(orig_ModifyProjectileInfo), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyProjectileInfo), value);
        }
    }

    public static class Flamethrower
    {
        public delegate void orig_OnEnter(global::EntityStates.Mage.Weapon.Flamethrower self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Mage.Weapon.Flamethrower self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Merc
{
    public static class Assaulter2
    {
        public delegate void orig_OnEnter(global::EntityStates.Merc.Assaulter2 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Merc.Assaulter2 self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class EvisDash
    {
        public delegate void orig_OnEnter(global::EntityStates.Merc.EvisDash self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Merc.EvisDash self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class FocusedAssaultDash
    {
        public delegate void orig_OnEnter(global::EntityStates.Merc.FocusedAssaultDash self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Merc.FocusedAssaultDash self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class Uppercut
    {
        public delegate void orig_OnEnter(global::EntityStates.Merc.Uppercut self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Merc.Uppercut self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class WhirlwindBase
    {
        public delegate void orig_OnEnter(global::EntityStates.Merc.WhirlwindBase self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Merc.WhirlwindBase self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Merc.Weapon
{
    public static class GroundLight2
    {
        public delegate void orig_AuthorityModifyOverlapAttack(global::EntityStates.Merc.Weapon.GroundLight2 self, global::RoR2.OverlapAttack overlapAttack);
        public delegate void hook_AuthorityModifyOverlapAttack(orig_AuthorityModifyOverlapAttack orig, global::EntityStates.Merc.Weapon.GroundLight2 self, global::RoR2.OverlapAttack overlapAttack);
        public static event hook_AuthorityModifyOverlapAttack AuthorityModifyOverlapAttack
        {
            add => HookDispatch.Add(typeof(orig_AuthorityModifyOverlapAttack), value);
            remove => HookDispatch.Remove(typeof(orig_AuthorityModifyOverlapAttack), value);
        }
    }
}

namespace On.EntityStates.Railgunner.Weapon
{
    public static class BaseFireSnipe
    {
        public delegate void orig_OnFireBulletAuthority(global::EntityStates.Railgunner.Weapon.BaseFireSnipe self, global::UnityEngine.Ray aimRay);
        public delegate void hook_OnFireBulletAuthority(orig_OnFireBulletAuthority orig, global::EntityStates.Railgunner.Weapon.BaseFireSnipe self, global::UnityEngine.Ray aimRay);
        public static event hook_OnFireBulletAuthority OnFireBulletAuthority
        {
            add => HookDispatch.Add(typeof(orig_OnFireBulletAuthority), value);
            remove => HookDispatch.Remove(typeof(orig_OnFireBulletAuthority), value);
        }
    }

    public static class FireMineBlinding
    {
        public delegate void orig_ModifyProjectileInfo(global::EntityStates.Railgunner.Weapon.FireMineBlinding self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectileInfo(orig_ModifyProjectileInfo orig, global::EntityStates.Railgunner.Weapon.FireMineBlinding self, ref global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectileInfo ModifyProjectileInfo
        {
            add => HookDispatch.Add(typeof(orig_ModifyProjectileInfo), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyProjectileInfo), value);
        }
    }

    public static class FireSnipeCryo
    {
        public delegate void orig_ModifyBullet(global::EntityStates.Railgunner.Weapon.FireSnipeCryo self, global::RoR2.BulletAttack bulletAttack);
        public delegate void hook_ModifyBullet(orig_ModifyBullet orig, global::EntityStates.Railgunner.Weapon.FireSnipeCryo self, global::RoR2.BulletAttack bulletAttack);
        public static event hook_ModifyBullet ModifyBullet
        {
            add => HookDispatch.Add(typeof(orig_ModifyBullet), value);
            remove => HookDispatch.Remove(typeof(orig_ModifyBullet), value);
        }
    }
}

namespace On.EntityStates.Treebot
{
    public static class TreebotFireFruitSeed
    {
        public delegate void orig_OnEnter(global::EntityStates.Treebot.TreebotFireFruitSeed self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Treebot.TreebotFireFruitSeed self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.Treebot.Weapon
{
    public static class FireSonicBoom
    {
        public delegate void orig_OnEnter(global::EntityStates.Treebot.Weapon.FireSonicBoom self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Treebot.Weapon.FireSonicBoom self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On.EntityStates.VoidSurvivor.Weapon
{
    public static class ChargeCrushHealth
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidSurvivor.Weapon.ChargeCrushHealth self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class CrushCorruption
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidSurvivor.Weapon.CrushCorruption self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidSurvivor.Weapon.CrushCorruption self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }

    public static class CrushHealth
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidSurvivor.Weapon.CrushHealth self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidSurvivor.Weapon.CrushHealth self);
        public static event hook_OnEnter OnEnter
        {
            add => HookDispatch.Add(typeof(orig_OnEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnter), value);
        }
    }
}

namespace On
{
    public static class JunkPickup
    {
        public delegate void orig_FixedUpdate(global::JunkPickup self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::JunkPickup self);
        public static event hook_FixedUpdate FixedUpdate
        {
            add => HookDispatch.Add(typeof(orig_FixedUpdate), value);
            remove => HookDispatch.Remove(typeof(orig_FixedUpdate), value);
        }
    }
}

namespace On.RoR2
{
    public static class BodyCatalog
    {
        public delegate void orig_SetBodyPrefabs(global::UnityEngine.GameObject[] newBodyPrefabs);
        public delegate void hook_SetBodyPrefabs(orig_SetBodyPrefabs orig, global::UnityEngine.GameObject[] newBodyPrefabs);
        public static event hook_SetBodyPrefabs SetBodyPrefabs
        {
            add => HookDispatch.Add(typeof(orig_SetBodyPrefabs), value);
            remove => HookDispatch.Remove(typeof(orig_SetBodyPrefabs), value);
        }
    }

    public static class BuffCatalog
    {
        public delegate void orig_SetBuffDefs(global::RoR2.BuffDef[] newBuffDefs);
        public delegate void hook_SetBuffDefs(orig_SetBuffDefs orig, global::RoR2.BuffDef[] newBuffDefs);
        public static event hook_SetBuffDefs SetBuffDefs
        {
            add => HookDispatch.Add(typeof(orig_SetBuffDefs), value);
            remove => HookDispatch.Remove(typeof(orig_SetBuffDefs), value);
        }
    }

    public static class BuffWard
    {
        public delegate void orig_OnDisable(global::RoR2.BuffWard self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.BuffWard self);
        public static event hook_OnDisable OnDisable
        {
            add => HookDispatch.Add(typeof(orig_OnDisable), value);
            remove => HookDispatch.Remove(typeof(orig_OnDisable), value);
        }

        public delegate void orig_OnEnable(global::RoR2.BuffWard self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.BuffWard self);
        public static event hook_OnEnable OnEnable
        {
            add => HookDispatch.Add(typeof(orig_OnEnable), value);
            remove => HookDispatch.Remove(typeof(orig_OnEnable), value);
        }
    }

    public static class CharacterMotor
    {
        public delegate void orig_AfterCharacterUpdate(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_AfterCharacterUpdate(orig_AfterCharacterUpdate orig, global::RoR2.CharacterMotor self, float deltaTime);
        public static event hook_AfterCharacterUpdate AfterCharacterUpdate
        {
            add => HookDispatch.Add(typeof(orig_AfterCharacterUpdate), value);
            remove => HookDispatch.Remove(typeof(orig_AfterCharacterUpdate), value);
        }
    }

    public static class CrocoDamageTypeController
    {
        public delegate global::RoR2.DamageTypeCombo orig_GetDamageType(global::RoR2.CrocoDamageTypeController self);
        public delegate global::RoR2.DamageTypeCombo hook_GetDamageType(orig_GetDamageType orig, global::RoR2.CrocoDamageTypeController self);
        public static event hook_GetDamageType GetDamageType
        {
            add => HookDispatch.Add(typeof(orig_GetDamageType), value);
            remove => HookDispatch.Remove(typeof(orig_GetDamageType), value);
        }
    }

    public static class DotController
    {
        public delegate void orig_EvaluateDotStacksForType(global::RoR2.DotController self, global::RoR2.DotController.DotIndex dotIndex, float dt, out int remainingActive);
        public delegate void hook_EvaluateDotStacksForType(orig_EvaluateDotStacksForType orig, global::RoR2.DotController self, global::RoR2.DotController.DotIndex dotIndex, float dt, out int remainingActive);
        public static event hook_EvaluateDotStacksForType EvaluateDotStacksForType
        {
            add => HookDispatch.Add(typeof(orig_EvaluateDotStacksForType), value);
            remove => HookDispatch.Remove(typeof(orig_EvaluateDotStacksForType), value);
        }

        public delegate void orig_InflictDot_refInflictDotInfo(ref global::RoR2.InflictDotInfo inflictDotInfo);
        public delegate void hook_InflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo orig, ref global::RoR2.InflictDotInfo inflictDotInfo);
        public static event hook_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo
        {
            add => HookDispatch.Add(typeof(orig_InflictDot_refInflictDotInfo), value);
            remove => HookDispatch.Remove(typeof(orig_InflictDot_refInflictDotInfo), value);
        }
    }

    public static class EntityStateMachine
    {
        public delegate void orig_SetNextState(global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newNextState);
        public delegate void hook_SetNextState(orig_SetNextState orig, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newNextState);
        public static event hook_SetNextState SetNextState
        {
            add => HookDispatch.Add(typeof(orig_SetNextState), value);
            remove => HookDispatch.Remove(typeof(orig_SetNextState), value);
        }

        public delegate void orig_SetState(global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        public static event hook_SetState SetState
        {
            add => HookDispatch.Add(typeof(orig_SetState), value);
            remove => HookDispatch.Remove(typeof(orig_SetState), value);
        }
    }

    public static class GenericSkill
    {
        public delegate bool orig_CanExecute(global::RoR2.GenericSkill self);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill self);
        public static event hook_CanExecute CanExecute
        {
            add => HookDispatch.Add(typeof(orig_CanExecute), value);
            remove => HookDispatch.Remove(typeof(orig_CanExecute), value);
        }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_ProcessHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public delegate void hook_ProcessHitEnemy(orig_ProcessHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public static event hook_ProcessHitEnemy ProcessHitEnemy
        {
            add => HookDispatch.Add(typeof(orig_ProcessHitEnemy), value);
            remove => HookDispatch.Remove(typeof(orig_ProcessHitEnemy), value);
        }
    }

    public static class HealingWard
    {
        public delegate void orig_HealOccupants(global::RoR2.HealingWard self);
        public delegate void hook_HealOccupants(orig_HealOccupants orig, global::RoR2.HealingWard self);
        public static event hook_HealOccupants HealOccupants
        {
            add => HookDispatch.Add(typeof(orig_HealOccupants), value);
            remove => HookDispatch.Remove(typeof(orig_HealOccupants), value);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage
        {
            add => HookDispatch.Add(typeof(orig_TakeDamage), value);
            remove => HookDispatch.Remove(typeof(orig_TakeDamage), value);
        }

        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            add => HookDispatch.Add(typeof(orig_TakeDamageProcess), value);
            remove => HookDispatch.Remove(typeof(orig_TakeDamageProcess), value);
        }

        public delegate void orig_UpdateLastHitTime(global::RoR2.HealthComponent self, float damageValue, global::UnityEngine.Vector3 damagePosition, bool damageIsSilent, global::UnityEngine.GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage);
        public delegate void hook_UpdateLastHitTime(orig_UpdateLastHitTime orig, global::RoR2.HealthComponent self, float damageValue, global::UnityEngine.Vector3 damagePosition, bool damageIsSilent, global::UnityEngine.GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage);
        public static event hook_UpdateLastHitTime UpdateLastHitTime
        {
            add => HookDispatch.Add(typeof(orig_UpdateLastHitTime), value);
            remove => HookDispatch.Remove(typeof(orig_UpdateLastHitTime), value);
        }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add => HookDispatch.Add(typeof(orig_GetLocalizedStringByToken), value);
            remove => HookDispatch.Remove(typeof(orig_GetLocalizedStringByToken), value);
        }
    }

    public static class MasterCatalog
    {
        public delegate void orig_SetEntries(global::UnityEngine.GameObject[] newMasterPrefabs);
        public delegate void hook_SetEntries(orig_SetEntries orig, global::UnityEngine.GameObject[] newMasterPrefabs);
        public static event hook_SetEntries SetEntries
        {
            add => HookDispatch.Add(typeof(orig_SetEntries), value);
            remove => HookDispatch.Remove(typeof(orig_SetEntries), value);
        }
    }

    public static class OverlapAttack
    {
        public delegate void orig_Reset(global::RoR2.OverlapAttack self);
        public delegate void hook_Reset(orig_Reset orig, global::RoR2.OverlapAttack self);
        public static event hook_Reset Reset
        {
            add => HookDispatch.Add(typeof(orig_Reset), value);
            remove => HookDispatch.Remove(typeof(orig_Reset), value);
        }
    }

    public static class ProjectileCatalog
    {
        public delegate void orig_SetProjectilePrefabs(global::UnityEngine.GameObject[] newProjectilePrefabs);
        public delegate void hook_SetProjectilePrefabs(orig_SetProjectilePrefabs orig, global::UnityEngine.GameObject[] newProjectilePrefabs);
        public static event hook_SetProjectilePrefabs SetProjectilePrefabs
        {
            add => HookDispatch.Add(typeof(orig_SetProjectilePrefabs), value);
            remove => HookDispatch.Remove(typeof(orig_SetProjectilePrefabs), value);
        }
    }

    public static class SeekerController
    {
        public delegate void orig_UnlockPalmBlastEffects(global::RoR2.SeekerController self, byte gate);
        public delegate void hook_UnlockPalmBlastEffects(orig_UnlockPalmBlastEffects orig, global::RoR2.SeekerController self, byte gate);
        public static event hook_UnlockPalmBlastEffects UnlockPalmBlastEffects
        {
            add => HookDispatch.Add(typeof(orig_UnlockPalmBlastEffects), value);
            remove => HookDispatch.Remove(typeof(orig_UnlockPalmBlastEffects), value);
        }
    }

    public static class Util
    {
        public delegate uint orig_PlaySound_string_GameObject(string soundString, global::UnityEngine.GameObject gameObject);
        public delegate uint hook_PlaySound_string_GameObject(orig_PlaySound_string_GameObject orig, string soundString, global::UnityEngine.GameObject gameObject);
        public static event hook_PlaySound_string_GameObject PlaySound_string_GameObject
        {
            add => HookDispatch.Add(typeof(orig_PlaySound_string_GameObject), value);
            remove => HookDispatch.Remove(typeof(orig_PlaySound_string_GameObject), value);
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_OnCollisionEnter(global::RoR2.Projectile.ProjectileController self, global::UnityEngine.Collision collision);
        public delegate void hook_OnCollisionEnter(orig_OnCollisionEnter orig, global::RoR2.Projectile.ProjectileController self, global::UnityEngine.Collision collision);
        public static event hook_OnCollisionEnter OnCollisionEnter
        {
            add => HookDispatch.Add(typeof(orig_OnCollisionEnter), value);
            remove => HookDispatch.Remove(typeof(orig_OnCollisionEnter), value);
        }

        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);
        public static event hook_Start Start
        {
            add => HookDispatch.Add(typeof(orig_Start), value);
            remove => HookDispatch.Remove(typeof(orig_Start), value);
        }

        public delegate void orig_OnDestroy(global::RoR2.Projectile.ProjectileController self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.Projectile.ProjectileController self);
        public static event hook_OnDestroy OnDestroy
        {
            add => HookDispatch.Add(typeof(orig_OnDestroy), value);
            remove => HookDispatch.Remove(typeof(orig_OnDestroy), value);
        }
    }

    public static class ProjectileDotZone
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileDotZone self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileDotZone self);
        public static event hook_Start Start
        {
            add => HookDispatch.Add(typeof(orig_Start), value);
            remove => HookDispatch.Remove(typeof(orig_Start), value);
        }
    }

    public static class ProjectileOverlapAttack
    {
        public delegate void orig_AddToDamageCoefficient(global::RoR2.Projectile.ProjectileOverlapAttack self, float bonusDamageCoefficient);
        public delegate void hook_AddToDamageCoefficient(orig_AddToDamageCoefficient orig, global::RoR2.Projectile.ProjectileOverlapAttack self, float bonusDamageCoefficient);
        public static event hook_AddToDamageCoefficient AddToDamageCoefficient
        {
            add => HookDispatch.Add(typeof(orig_AddToDamageCoefficient), value);
            remove => HookDispatch.Remove(typeof(orig_AddToDamageCoefficient), value);
        }
    }
}

namespace On.RoR2.Skills
{
    public static class CaptainOrbitalSkillDef
    {
        public delegate bool orig_CanExecute(global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_CanExecute CanExecute
        {
            add => HookDispatch.Add(typeof(orig_CanExecute), value);
            remove => HookDispatch.Remove(typeof(orig_CanExecute), value);
        }

        public delegate string orig_GetCurrentDescriptionToken(global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate string hook_GetCurrentDescriptionToken(orig_GetCurrentDescriptionToken orig, global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_GetCurrentDescriptionToken GetCurrentDescriptionToken
        {
            add => HookDispatch.Add(typeof(orig_GetCurrentDescriptionToken), value);
            remove => HookDispatch.Remove(typeof(orig_GetCurrentDescriptionToken), value);
        }

        public delegate global::UnityEngine.Sprite orig_GetCurrentIcon(global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate global::UnityEngine.Sprite hook_GetCurrentIcon(orig_GetCurrentIcon orig, global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_GetCurrentIcon GetCurrentIcon
        {
            add => HookDispatch.Add(typeof(orig_GetCurrentIcon), value);
            remove => HookDispatch.Remove(typeof(orig_GetCurrentIcon), value);
        }

        public delegate string orig_GetCurrentNameToken(global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate string hook_GetCurrentNameToken(orig_GetCurrentNameToken orig, global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_GetCurrentNameToken GetCurrentNameToken
        {
            add => HookDispatch.Add(typeof(orig_GetCurrentNameToken), value);
            remove => HookDispatch.Remove(typeof(orig_GetCurrentNameToken), value);
        }

        public delegate bool orig_IsReady(global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate bool hook_IsReady(orig_IsReady orig, global::RoR2.Skills.CaptainOrbitalSkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_IsReady IsReady
        {
            add => HookDispatch.Add(typeof(orig_IsReady), value);
            remove => HookDispatch.Remove(typeof(orig_IsReady), value);
        }
    }

    public static class SkillCatalog
    {
        public delegate void orig_SetSkillDefs(global::RoR2.Skills.SkillDef[] newSkillDefs);
        public delegate void hook_SetSkillDefs(orig_SetSkillDefs orig, global::RoR2.Skills.SkillDef[] newSkillDefs);
        public static event hook_SetSkillDefs SetSkillDefs
        {
            add => HookDispatch.Add(typeof(orig_SetSkillDefs), value);
            remove => HookDispatch.Remove(typeof(orig_SetSkillDefs), value);
        }

        public delegate void orig_SetSkillFamilies(global::RoR2.Skills.SkillFamily[] newSkillFamilies);
        public delegate void hook_SetSkillFamilies(orig_SetSkillFamilies orig, global::RoR2.Skills.SkillFamily[] newSkillFamilies);
        public static event hook_SetSkillFamilies SetSkillFamilies
        {
            add => HookDispatch.Add(typeof(orig_SetSkillFamilies), value);
            remove => HookDispatch.Remove(typeof(orig_SetSkillFamilies), value);
        }
    }

    public static class SkillDef
    {
        public delegate global::EntityStates.EntityState orig_InstantiateNextState(global::RoR2.Skills.SkillDef self, global::RoR2.GenericSkill skillSlot);
        public delegate global::EntityStates.EntityState hook_InstantiateNextState(orig_InstantiateNextState orig, global::RoR2.Skills.SkillDef self, global::RoR2.GenericSkill skillSlot);
        public static event hook_InstantiateNextState InstantiateNextState
        {
            add => HookDispatch.Add(typeof(orig_InstantiateNextState), value);
            remove => HookDispatch.Remove(typeof(orig_InstantiateNextState), value);
        }
    }
}

namespace On.RoR2.UI
{
    public static class CrosshairController
    {
        public delegate void orig_Awake(global::RoR2.UI.CrosshairController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CrosshairController self);
        public static event hook_Awake Awake
        {
            add => HookDispatch.Add(typeof(orig_Awake), value);
            remove => HookDispatch.Remove(typeof(orig_Awake), value);
        }

        public delegate void orig_LateUpdate(global::RoR2.UI.CrosshairController self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, global::RoR2.UI.CrosshairController self);
        public static event hook_LateUpdate LateUpdate
        {
            add => HookDispatch.Add(typeof(orig_LateUpdate), value);
            remove => HookDispatch.Remove(typeof(orig_LateUpdate), value);
        }
    }
}
