// Stand-in for the IL.* hook namespaces that MonoMod's HookGen makes from the game, which no registry
// serves here. Adding a manipulator records it in ILHooks under the method's full name; the game's
// IL is not here, so nothing is rewritten until a host's part runs the manipulator on a Cecil method.
using MonoMod.Cil;

namespace IL.EntityStates.Chef
{
    public static class IceBox
    {
        /// <summary>
        /// Adding a manipulator here only records it, and removing it only drops the record.
        /// HookGen's generated event instead rewrites the game method as soon as a manipulator is
        /// added, and undoes that edit on removal.
        /// </summary>
        public static event ILContext.Manipulator FireBoostedIceCube
        {
            add => ILHooks.Add("EntityStates.Chef.IceBox.FireBoostedIceCube", value);
            remove => ILHooks.Remove("EntityStates.Chef.IceBox.FireBoostedIceCube", value);
        }

        public static event ILContext.Manipulator FireIceCube
        {
            add => ILHooks.Add("EntityStates.Chef.IceBox.FireIceCube", value);
            remove => ILHooks.Remove("EntityStates.Chef.IceBox.FireIceCube", value);
        }
    }

    public static class YesChef
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Chef.YesChef.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Chef.YesChef.OnEnter", value);
        }
    }
}

namespace IL.EntityStates.Commando.CommandoWeapon
{
    public static class FireBarrage
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Commando.CommandoWeapon.FireBarrage.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Commando.CommandoWeapon.FireBarrage.OnEnter", value);
        }

        public static event ILContext.Manipulator FireBullet
        {
            add => ILHooks.Add("EntityStates.Commando.CommandoWeapon.FireBarrage.FireBullet", value);
            remove => ILHooks.Remove("EntityStates.Commando.CommandoWeapon.FireBarrage.FireBullet", value);
        }
    }
}

namespace IL.EntityStates.Drifter
{
    public static class ChargeTornadoSlam
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Drifter.ChargeTornadoSlam.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Drifter.ChargeTornadoSlam.OnEnter", value);
        }
    }

    public static class TornadoSlam
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Drifter.TornadoSlam.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Drifter.TornadoSlam.OnEnter", value);
        }

        public static event ILContext.Manipulator UpdateDirection
        {
            add => ILHooks.Add("EntityStates.Drifter.TornadoSlam.UpdateDirection", value);
            remove => ILHooks.Remove("EntityStates.Drifter.TornadoSlam.UpdateDirection", value);
        }
    }
}

namespace IL.EntityStates.FalseSon
{
    public static class LaserFatherBurstPrep
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.FalseSon.LaserFatherBurstPrep.OnEnter", value);
        }
    }

    public static class LaserFatherCharged
    {
        public static event ILContext.Manipulator FireBullet
        {
            add => ILHooks.Add("EntityStates.FalseSon.LaserFatherCharged.FireBullet", value);
            remove => ILHooks.Remove("EntityStates.FalseSon.LaserFatherCharged.FireBullet", value);
        }

        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.FalseSon.LaserFatherCharged.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.FalseSon.LaserFatherCharged.FixedUpdate", value);
        }
    }

    public static class StepBrothers
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.FalseSon.StepBrothers.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.FalseSon.StepBrothers.OnEnter", value);
        }
    }
}

namespace IL.EntityStates.Mage
{
    public static class FlyUpState
    {
        public static event ILContext.Manipulator HandleMovements
        {
            add => ILHooks.Add("EntityStates.Mage.FlyUpState.HandleMovements", value);
            remove => ILHooks.Remove("EntityStates.Mage.FlyUpState.HandleMovements", value);
        }

        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Mage.FlyUpState.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Mage.FlyUpState.OnEnter", value);
        }
    }
}

namespace IL.EntityStates.Mage.Weapon
{
    public static class FireEarthShards
    {
        public static event ILContext.Manipulator PlayAttackEffect
        {
            add => ILHooks.Add("EntityStates.Mage.Weapon.FireEarthShards.PlayAttackEffect", value);
            remove => ILHooks.Remove("EntityStates.Mage.Weapon.FireEarthShards.PlayAttackEffect", value);
        }
    }

    public static class Flamethrower
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.Mage.Weapon.Flamethrower.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Mage.Weapon.Flamethrower.FixedUpdate", value);
        }
    }

    public static class PrepWall
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.Mage.Weapon.PrepWall.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Mage.Weapon.PrepWall.FixedUpdate", value);
        }

        public static event ILContext.Manipulator OnExit
        {
            add => ILHooks.Add("EntityStates.Mage.Weapon.PrepWall.OnExit", value);
            remove => ILHooks.Remove("EntityStates.Mage.Weapon.PrepWall.OnExit", value);
        }
    }
}

namespace IL.EntityStates.Merc
{
    public static class Assaulter2
    {
        public static event ILContext.Manipulator AuthorityFixedUpdate
        {
            add => ILHooks.Add("EntityStates.Merc.Assaulter2.AuthorityFixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Merc.Assaulter2.AuthorityFixedUpdate", value);
        }
    }

    public static class EvisDash
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.Merc.EvisDash.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Merc.EvisDash.FixedUpdate", value);
        }

        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Merc.EvisDash.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Merc.EvisDash.OnEnter", value);
        }
    }

    public static class FocusedAssaultDash
    {
        public static event ILContext.Manipulator AuthorityFixedUpdate
        {
            add => ILHooks.Add("EntityStates.Merc.FocusedAssaultDash.AuthorityFixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Merc.FocusedAssaultDash.AuthorityFixedUpdate", value);
        }
    }

    public static class PrepAssaulter2
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Merc.PrepAssaulter2.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Merc.PrepAssaulter2.OnEnter", value);
        }
    }

    public static class Uppercut
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.Merc.Uppercut.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Merc.Uppercut.FixedUpdate", value);
        }

        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Merc.Uppercut.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Merc.Uppercut.OnEnter", value);
        }
    }

    public static class WhirlwindBase
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add("EntityStates.Merc.WhirlwindBase.FixedUpdate", value);
            remove => ILHooks.Remove("EntityStates.Merc.WhirlwindBase.FixedUpdate", value);
        }
    }
}

namespace IL.EntityStates.Treebot.Weapon
{
    public static class FireSonicBoom
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.Treebot.Weapon.FireSonicBoom.OnEnter", value);
        }
    }
}

namespace IL.EntityStates.VoidSurvivor.Weapon
{
    public static class FireHandBeam
    {
        public static event ILContext.Manipulator OnEnter
        {
            add => ILHooks.Add("EntityStates.VoidSurvivor.Weapon.FireHandBeam.OnEnter", value);
            remove => ILHooks.Remove("EntityStates.VoidSurvivor.Weapon.FireHandBeam.OnEnter", value);
        }
    }
}

namespace IL.RoR2
{
    public static class BulletAttack
    {
        public static event ILContext.Manipulator IsSniperTargetHit
        {
            add => ILHooks.Add("RoR2.BulletAttack.IsSniperTargetHit", value);
            remove => ILHooks.Remove("RoR2.BulletAttack.IsSniperTargetHit", value);
        }
    }

    public static class CharacterBody
    {
        public static event ILContext.Manipulator ComputeTamperedHeartBonus
        {
            add => ILHooks.Add("RoR2.CharacterBody.ComputeTamperedHeartBonus", value);
            remove => ILHooks.Remove("RoR2.CharacterBody.ComputeTamperedHeartBonus", value);
        }
    }

    public static class GlobalEventManager
    {
        public static event ILContext.Manipulator OnCharacterDeath
        {
            add => ILHooks.Add("RoR2.GlobalEventManager.OnCharacterDeath", value);
            remove => ILHooks.Remove("RoR2.GlobalEventManager.OnCharacterDeath", value);
        }

        public static event ILContext.Manipulator OnCharacterHitGroundServer
        {
            add => ILHooks.Add("RoR2.GlobalEventManager.OnCharacterHitGroundServer", value);
            remove => ILHooks.Remove("RoR2.GlobalEventManager.OnCharacterHitGroundServer", value);
        }

        public static event ILContext.Manipulator ProcDeathMark
        {
            add => ILHooks.Add("RoR2.GlobalEventManager.ProcDeathMark", value);
            remove => ILHooks.Remove("RoR2.GlobalEventManager.ProcDeathMark", value);
        }
    }

    public static class HealthComponent
    {
        public static event ILContext.Manipulator GetHealthBarValues
        {
            add => ILHooks.Add("RoR2.HealthComponent.GetHealthBarValues", value);
            remove => ILHooks.Remove("RoR2.HealthComponent.GetHealthBarValues", value);
        }

        public static event ILContext.Manipulator TakeDamageProcess
        {
            add => ILHooks.Add("RoR2.HealthComponent.TakeDamageProcess", value);
            remove => ILHooks.Remove("RoR2.HealthComponent.TakeDamageProcess", value);
        }
    }

    public static class ReprieveVehicle
    {
        public static event ILContext.Manipulator FixedUpdateMovement
        {
            add => ILHooks.Add("RoR2.ReprieveVehicle.FixedUpdateMovement", value);
            remove => ILHooks.Remove("RoR2.ReprieveVehicle.FixedUpdateMovement", value);
        }

        public static event ILContext.Manipulator MyFixedUpdate
        {
            add => ILHooks.Add("RoR2.ReprieveVehicle.MyFixedUpdate", value);
            remove => ILHooks.Remove("RoR2.ReprieveVehicle.MyFixedUpdate", value);
        }

        public static event ILContext.Manipulator OnPassengerEnter
        {
            add => ILHooks.Add("RoR2.ReprieveVehicle.OnPassengerEnter", value);
            remove => ILHooks.Remove("RoR2.ReprieveVehicle.OnPassengerEnter", value);
        }
    }

    public static class SeekerController
    {
        public static event ILContext.Manipulator UnlockGateEffects
        {
            add => ILHooks.Add("RoR2.SeekerController.UnlockGateEffects", value);
            remove => ILHooks.Remove("RoR2.SeekerController.UnlockGateEffects", value);
        }
    }
}

namespace IL.RoR2.Projectile
{
    public static class ProjectileShield
    {
        public static event ILContext.Manipulator BlockProjectile
        {
            add => ILHooks.Add("RoR2.Projectile.ProjectileShield.BlockProjectile", value);
            remove => ILHooks.Remove("RoR2.Projectile.ProjectileShield.BlockProjectile", value);
        }
    }
}

namespace IL.RoR2.UI
{
    public static class SniperTargetViewer
    {
        public static event ILContext.Manipulator OnTargetDiscovered
        {
            add => ILHooks.Add("RoR2.UI.SniperTargetViewer.OnTargetDiscovered", value);
            remove => ILHooks.Remove("RoR2.UI.SniperTargetViewer.OnTargetDiscovered", value);
        }
    }
}
