// Stand-in for the game's own assembly (namespace RoR2 and its parts, and JunkPickup), which no
// registry serves here. Fields hold values and methods do the plainest thing that lets the plug-in
// run; every method the plug-in hooks runs its On.* hooks through HookDispatch. No gameplay is
// rebuilt: where a job's flow passes from one game method into another, the step is taken plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using static MonoMod.RuntimeDetour.HookDispatch;

namespace RoR2
{
    public class Language
    {
        /// The game's own text for a token is the token itself here.
        public string GetLocalizedStringByToken(string token) =>
            Chain<On.RoR2.Language.orig_GetLocalizedStringByToken>((self, t) => t)(this, token);
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        public static Action onFixedUpdate;
    }

    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }

    public struct TeamMask
    {
        public int mask;
        public static TeamMask all => new TeamMask { mask = -1 };
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, Shock5s = 1 << 0, BypassArmor = 1 << 1, PoisonOnHit = 1 << 2, BlightOnHit = 1 << 3,
        FruitOnHit = 1 << 4, LunarRuin = 1 << 5, Freeze2s = 1 << 6, Stun1s = 1 << 7,
    }

    [Flags]
    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DoT = 32 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new DamageTypeCombo { damageType = a.damageType | b.damageType, damageSource = a.damageSource | b.damageSource };
    }

    public struct ProcChainMask
    {
        public uint mask;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public float procCoefficient = 1f;
        public Vector3 position;
        public bool crit;
        public bool rejected;
        public bool delayedDamageSecondHalf;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }

        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public TeamIndex attackerTeamIndex;
        public TeamIndex victimTeamIndex;
        public float damageDealt;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathServer;

        void Awake() => instance = this;

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => ProcessHitEnemy(damageInfo, victim);
        /// <summary>
        /// OnHitAll does nothing in this stub. In the game, it runs the on-hit effects that apply
        /// to every hit, not only hits on enemies.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim) =>
            Chain<On.RoR2.GlobalEventManager.orig_ProcessHitEnemy>((self, info, v) => { })(this, damageInfo, victim);
    }

    public class BuffDef : ScriptableObject
    {
        static int nextIndex;

        /// <summary>
        /// Each BuffDef takes its index from a static counter when it is created, and SetBuffDefs
        /// never changes it. In the game, BuffCatalog gives each BuffDef its index from its
        /// position in the array passed to SetBuffDefs.
        /// </summary>
        public BuffDef() { buffIndex = (BuffIndex)nextIndex++; }

        public BuffIndex buffIndex;
        public Sprite iconSprite;
        public Color buffColor;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool ignoreGrowthNectar;

        internal static BuffDef Named(string name)
        {
            var def = CreateInstance<BuffDef>();
            def.name = name;
            return def;
        }
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];

        public static void SetBuffDefs(BuffDef[] newBuffDefs) =>
            Chain<On.RoR2.BuffCatalog.orig_SetBuffDefs>(defs => buffDefs = defs)(newBuffDefs);
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef ArmorBoost = BuffDef.Named("bdArmorBoost");
            public static readonly BuffDef Slow50 = BuffDef.Named("bdSlow50");
            public static readonly BuffDef HiddenInvincibility = BuffDef.Named("bdHiddenInvincibility");
            public static readonly BuffDef CrocoRegen = BuffDef.Named("bdCrocoRegen");
            public static readonly BuffDef Weak = BuffDef.Named("bdWeak");
            public static readonly BuffDef Fruiting = BuffDef.Named("bdFruiting");
        }
    }

    public static class JunkContent
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow30 = BuffDef.Named("bdSlow30");
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef lunarruin = BuffDef.Named("bdLunarRuin");
            public static readonly BuffDef RevitalizeBuff = BuffDef.Named("bdRevitalizeBuff");
            public static readonly BuffDef SeekerRevivedOnce = BuffDef.Named("bdSeekerRevivedOnce");
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static readonly BuffDef DisableDefenses = BuffDef.Named("bdDisableDefenses");
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];

        /// Gives each prefab's CharacterBody its index.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) =>
            Chain<On.RoR2.BodyCatalog.orig_SetBodyPrefabs>(prefabs =>
            {
                bodyPrefabs = prefabs;
                for (int i = 0; i < prefabs.Length; i++)
                    if (prefabs[i].GetComponent<CharacterBody>() is CharacterBody body) body.bodyIndex = (BodyIndex)i;
            })(newBodyPrefabs);

        public static string GetBodyName(BodyIndex bodyIndex) =>
            bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex].name : null;

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int index = Array.FindIndex(bodyPrefabs, p => p.name == bodyName);
            return index < 0 ? BodyIndex.None : (BodyIndex)index;
        }
    }

    public static class MasterCatalog
    {
        public static GameObject[] masterPrefabs = new GameObject[0];

        public static void SetEntries(GameObject[] newMasterPrefabs) =>
            Chain<On.RoR2.MasterCatalog.orig_SetEntries>(prefabs => masterPrefabs = prefabs)(newMasterPrefabs);
    }

    public static class ProjectileCatalog
    {
        static GameObject[] projectilePrefabs = new GameObject[0];

        /// Gives each prefab's ProjectileController its index.
        public static void SetProjectilePrefabs(GameObject[] newProjectilePrefabs) =>
            Chain<On.RoR2.ProjectileCatalog.orig_SetProjectilePrefabs>(prefabs =>
            {
                projectilePrefabs = prefabs;
                for (int i = 0; i < prefabs.Length; i++)
                    if (prefabs[i].GetComponent<ProjectileController>() is ProjectileController controller) controller.catalogIndex = i;
            })(newProjectilePrefabs);

        public static GameObject GetProjectilePrefab(int projectileIndex) =>
            projectileIndex >= 0 && projectileIndex < projectilePrefabs.Length ? projectilePrefabs[projectileIndex] : null;
    }

    public class SceneDef : ScriptableObject
    {
        public bool blockOrbitalSkills;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
    }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> members = new List<TeamComponent>();
        public TeamIndex teamIndex;

        void OnEnable() => members.Add(this);
        void OnDisable() => members.Remove(this);

        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            members.Where(m => m.teamIndex == teamIndex).ToArray();
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;
        public bool seekerRevivedOnce;
        public bool seekerRevitalize;
        public bool seekerSelfRevive;

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public bool isConnected = true;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f, baseArmor, baseDamage = 12f, levelDamage = 2.4f, damage = 12f;
        public float baseAcceleration = 80f, acceleration = 80f, baseMoveSpeed = 7f, moveSpeed = 7f;
        public bool isSprinting;
        public bool hasEffectiveAuthority = true;
        public CharacterMaster master;
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();

        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;

        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef.buffIndex, out var count) ? count : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) => AddBuff(buffDef.buffIndex);
        public void AddBuff(BuffIndex buffType) => buffs[buffType] = (buffs.TryGetValue(buffType, out var count) ? count : 0) + 1;
        public void RemoveBuff(BuffDef buffDef) => RemoveBuff(buffDef.buffIndex);
        public void RemoveBuff(BuffIndex buffType)
        {
            if (buffs.TryGetValue(buffType, out var count) && count > 0) buffs[buffType] = count - 1;
        }
        public void AddBuffAuthority(BuffIndex buffType) => AddBuff(buffType);
        public void RemoveBuffAuthority(BuffIndex buffType) => RemoveBuff(buffType);
        public void AddUnmanagedBuff(BuffIndex buffType, int count)
        {
            for (int i = 0; i < count; i++) AddBuff(buffType);
        }
        public void RemoveUnmanagedBuff(BuffDef buffDef, int count)
        {
            for (int i = 0; i < count; i++) RemoveBuff(buffDef);
        }

        /// A buff that cannot stack has its one timer refreshed instead of gaining a stack.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            var existing = timedBuffs.FirstOrDefault(b => b.buffIndex == buffDef.buffIndex);
            if (!buffDef.canStack && existing != null && HasBuff(buffDef))
            {
                existing.timer = Math.Max(existing.timer, duration);
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });
            AddBuff(buffDef);
        }

        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            var oldest = timedBuffs.Where(b => b.buffIndex == buffDef.buffIndex).OrderBy(b => b.timer).FirstOrDefault();
            if (oldest == null) return;
            timedBuffs.Remove(oldest);
            RemoveBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            int removed = timedBuffs.RemoveAll(b => b.buffIndex == buffDef.buffIndex);
            for (int i = 0; i < removed; i++) RemoveBuff(buffDef);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public const float lowHealthFraction = 0.25f;
        public float health = 100f, fullHealth = 100f, shield, fullShield, barrier;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public bool isHealthLow => (health + shield) / fullCombinedHealth <= lowHealthFraction;

        public void AddBarrier(float value) => barrier = Math.Min(barrier + value, fullCombinedHealth);
        public float Heal(float amount)
        {
            var before = health;
            health = Math.Min(fullHealth, health + amount);
            return health - before;
        }

        public static void TriggerHealthPotion(HealthComponent healthComponent) => healthComponent.Heal(healthComponent.fullHealth * 0.75f);

        public void TakeDamageForce(Vector3 force, bool alwaysApply, bool disableAirControlUntilCollision)
        {
            var motor = body ? body.characterMotor : null;
            if (motor) motor.velocity += force / motor.mass;
            else if (GetComponent<Rigidbody>() is Rigidbody rigidbody && rigidbody) rigidbody.velocity += force / rigidbody.mass;
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            Chain<On.RoR2.HealthComponent.orig_TakeDamage>((self, info) => self.TakeDamageProcess(info))(this, damageInfo);

        /// Lowers health, then reports the damage and, at zero health, the death.
        public void TakeDamageProcess(DamageInfo damageInfo) =>
            Chain<On.RoR2.HealthComponent.orig_TakeDamageProcess>((self, info) =>
            {
                if (!self.alive || info.rejected) return;
                // Only health falls here, capped at what is left. Barrier, shield, armor and crit
                // play no part, whereas the game takes damage from barrier and shield first and
                // scales it by armor and crit.
                var dealt = Math.Min(info.damage, self.health);
                self.health -= dealt;
                self.UpdateLastHitTime(dealt, info.position, false, info.attacker, false, false);
                var report = new DamageReport(info, self, dealt);
                GlobalEventManager.onServerDamageDealt?.Invoke(report);
                if (!self.alive) GlobalEventManager.onCharacterDeathServer?.Invoke(report);
            })(this, damageInfo);

        public void UpdateLastHitTime(float damageValue, Vector3 damagePosition, bool damageIsSilent, GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage) =>
            Chain<On.RoR2.HealthComponent.orig_UpdateLastHitTime>((self, d, p, s, a, dd, f) => { })(
                this, damageValue, damagePosition, damageIsSilent, attacker, delayedDamage, firstHitOfDelayedDamage);
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        public struct EntityEqualityComparer : IEqualityComparer<HurtBox>
        {
            public bool Equals(HurtBox a, HurtBox b) => a.healthComponent == b.healthComponent;
            public int GetHashCode(HurtBox hurtBox) => hurtBox.healthComponent ? hurtBox.healthComponent.GetHashCode() : 0;
        }
    }

    public class HitBox : MonoBehaviour
    {
        public bool showAsSphere;
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, LunarRuin }

        class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float timer;
            public float totalDuration;
            public float damage;
        }

        readonly List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victimObject) => victimObject ? victimObject.GetComponent<DotController>() : null;

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Any(s => s.dotIndex == dotIndex);

        /// Adds one stack to the victim's controller, creating it if needed.
        public static void InflictDot(ref InflictDotInfo inflictDotInfo) =>
            Chain<On.RoR2.DotController.orig_InflictDot_refInflictDotInfo>((ref InflictDotInfo info) =>
            {
                if (!info.victimObject) return;
                var controller = FindDotController(info.victimObject) ?? info.victimObject.AddComponent<DotController>();
                var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
                // Every call adds one more stack with no cap, and each evaluation deals the
                // stack's full damage. In the game, each DoT ticks at its own interval and damage
                // coefficient, and some DoTs refresh or limit their stacks.
                controller.dotStackList.Add(new DotStack
                {
                    dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = info.duration,
                    totalDuration = info.duration, damage = info.damageMultiplier * (attackerBody ? attackerBody.damage : 1f),
                });
            })(ref inflictDotInfo);

        /// Deals each stack of the index through the victim's TakeDamage, with this controller's
        /// object as inflictor, and drops the stacks that ran out.
        public void EvaluateDotStacksForType(DotIndex dotIndex, float dt, out int remainingActive)
        {
            var evaluate = Chain<On.RoR2.DotController.orig_EvaluateDotStacksForType>((DotController self, DotIndex index, float deltaTime, out int remaining) =>
            {
                var victim = self.GetComponent<HealthComponent>();
                foreach (var stack in self.dotStackList.Where(s => s.dotIndex == index).ToArray())
                {
                    stack.timer -= deltaTime;
                    if (victim) victim.TakeDamage(new DamageInfo { attacker = stack.attackerObject, inflictor = self.gameObject, damage = stack.damage, dotIndex = index });
                    if (stack.timer <= 0f) self.dotStackList.Remove(stack);
                }
                remaining = self.dotStackList.Count(s => s.dotIndex == index);
            });
            evaluate(this, dotIndex, dt, out remainingActive);
        }
    }

    public class CrocoDamageTypeController : MonoBehaviour
    {
        public SkillDef blightSkillDef;
        public GenericSkill passiveSkillSlot;

        public DamageTypeCombo GetDamageType() =>
            Chain<On.RoR2.CrocoDamageTypeController.orig_GetDamageType>(self =>
                self.passiveSkillSlot && self.passiveSkillSlot.skillDef == self.blightSkillDef ? DamageType.BlightOnHit : DamageType.PoisonOnHit)(this);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public int stock = 1, maxStock = 1;
        public float rechargeStopwatch;

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public float GetFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval : 0f;

        public bool CanExecute() => Chain<On.RoR2.GenericSkill.orig_CanExecute>(self => self.stock > 0)(this);
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 aimOrigin;
        public Vector3 aimDirection = Vector3.forward;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
        public bool resetVelocity;
        public bool ignoreGroundStick;
        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public float mass = 100f;
        public bool isGrounded;

        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        public void ApplyForceImpulse(ref PhysForceInfo forceInfo)
        {
            if (forceInfo.resetVelocity) velocity = Vector3.zero;
            velocity += forceInfo.massIsOne ? forceInfo.force : forceInfo.force / mass;
        }

        public void AfterCharacterUpdate(float deltaTime) =>
            Chain<On.RoR2.CharacterMotor.orig_AfterCharacterUpdate>((self, dt) => { })(this, deltaTime);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.EntityState state;
        public EntityStates.EntityState nextState;

        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName) =>
            obj.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        /// Exits the current state and enters the new one.
        public void SetState(EntityStates.EntityState newState) =>
            Chain<On.RoR2.EntityStateMachine.orig_SetState>((self, next) =>
            {
                self.nextState = null;
                self.state?.OnExit();
                self.state = next;
                next.outer = self;
                next.OnEnter();
            })(this, newState);

        /// Queues the state; FixedUpdate enters it.
        public void SetNextState(EntityStates.EntityState newNextState) =>
            Chain<On.RoR2.EntityStateMachine.orig_SetNextState>((self, next) => self.nextState = next)(this, newNextState);

        public void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public EntityStateMachine targetStateMachine;
        public float stunDuration;

        /// <summary>
        /// The stun duration is only stored here. In the game, this call moves the target state
        /// machine into a stun state for that time.
        /// </summary>
        public void SetStun(float duration) => stunDuration = duration;
    }

    public class OverlapAttack
    {
        public float procCoefficient = 1f;
        public HitBoxGroup hitBoxGroup;
        public int fireCount;

        /// <summary>
        /// Only the fire count changes here, and the result is always false. In the game, the
        /// attack damages whatever hurt boxes overlap its hit boxes, adds them to hitResults, and
        /// returns whether anything was hit.
        /// </summary>
        public bool Fire(List<HurtBox> hitResults = null)
        {
            fireCount++;
            return false;
        }

        public void Reset() => Chain<On.RoR2.OverlapAttack.orig_Reset>(self => self.fireCount = 0)(this);
    }

    public struct LayerIndex
    {
        public LayerMask mask;
        public static LayerIndex world => new LayerIndex { mask = 1 << 11 };
        public static LayerIndex entityPrecise => new LayerIndex { mask = 1 << 22 };
    }

    public class BulletAttack
    {
        public float procCoefficient = 1f;
        public float radius;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public LayerMask stopperMask;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public struct BulletHit
        {
            public HurtBox hitHurtBox;
            public Vector3 point;
            public float distance;
        }

        /// Nothing is there to hit in this stand-in.
        public void Fire() { }
    }

    public class HealingWard : MonoBehaviour
    {
        public float radius;
        public float healPoints;
        public float healFraction;

        /// Heals each team member inside the radius by the flat and fractional amounts.
        public void HealOccupants() => Chain<On.RoR2.HealingWard.orig_HealOccupants>(self =>
        {
            var filter = self.GetComponent<TeamFilter>();
            if (!filter) return;
            foreach (var member in TeamComponent.GetTeamMembers(filter.teamIndex))
            {
                var health = member.GetComponent<HealthComponent>();
                if (health && (member.transform.position - self.transform.position).sqrMagnitude <= self.radius * self.radius)
                    health.Heal(self.healPoints + health.fullHealth * self.healFraction);
            }
        })(this);
    }

    public class BuffWard : MonoBehaviour
    {
        public float radius;

        void OnEnable() => Chain<On.RoR2.BuffWard.orig_OnEnable>(self => { })(this);
        void OnDisable() => Chain<On.RoR2.BuffWard.orig_OnDisable>(self => { })(this);
    }

    public class GravitatePickup : MonoBehaviour
    {
        public Rigidbody rigidbody;
        public Transform gravitateTarget;
        public TeamFilter teamFilter;
    }

    public class HealthPickup : MonoBehaviour
    {
        public float flatHealing;
        public float fractionalHealing;
    }

    public class SeekerController : MonoBehaviour
    {
        public void UnlockPalmBlastEffects(byte gate) =>
            Chain<On.RoR2.SeekerController.orig_UnlockPalmBlastEffects>((self, g) => { })(this, gate);
    }

    public class FalseSonController : MonoBehaviour { }

    public class VoidSurvivorController : MonoBehaviour
    {
        public float corruptionPerSecondOutOfCombat;
    }

    public class CameraRigController : MonoBehaviour { }

    public class LocalUser
    {
        public CameraRigController cameraRigController;
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
    }

    public static class FriendlyFireManager
    {
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) =>
            !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeamIndex;
    }

    /// Finds the hurt boxes of living bodies within maxDistanceFilter of searchOrigin.
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public TeamMask teamMaskFilter;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxAngleFilter = 180f;
        public float maxDistanceFilter = float.PositiveInfinity;
        public bool filterByLoS = true;
        public SortMode sortMode;
        List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>
        /// The result depends only on distance. teamMaskFilter, maxAngleFilter, filterByLoS and
        /// sortMode are ignored here, whereas the game uses them to filter and sort the hurt boxes.
        /// </summary>
        public void RefreshCandidates() => candidates = CharacterBody.readOnlyInstancesList
            .Where(b => (b.corePosition - searchOrigin).sqrMagnitude <= maxDistanceFilter * maxDistanceFilter)
            .SelectMany(b => b.GetComponentsInChildren<HurtBox>()).ToList();

        public void FilterOutGameObject(GameObject gameObject) =>
            candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public static class Trajectory
    {
        public static float CalculateInitialYSpeedForHeight(float height, float gravity) => (float)Math.Sqrt(Math.Max(0f, -2f * gravity * height));
    }

    public static class TrajectoryAimAssist
    {
        /// <summary>
        /// The ray is left unchanged here. In the game, this method bends the aim ray toward a
        /// nearby target according to strength.
        /// </summary>
        public static void ApplyTrajectoryAimAssist(ref Ray aimRay, float maxDistance, GameObject owner, float strength) { }
    }

    public static class Util
    {
        /// <summary>
        /// No sound is played in this stub. The returned id is the absolute value of the string's
        /// hash, or 0 when the object is missing, whereas the game posts the sound event and
        /// returns its playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) =>
            Chain<On.RoR2.Util.orig_PlaySound_string_GameObject>((s, g) => g ? (uint)Math.Abs(s.GetHashCode()) : 0u)(soundString, gameObject);

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) => !networkIdentity || networkIdentity.hasAuthority;
        public static bool HasEffectiveAuthority(GameObject gameObject) => !gameObject || HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());

        /// No colliders exist in this stand-in, so a ray hits nothing.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > float.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static GameObject[] networkedObjectPrefabs = new GameObject[0];
    }
}

namespace RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public static Action<NetworkClient> onStartClientGlobal;
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }

        public MovementType movementType;
        public bool shouldSprint;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool attackSpeedBuffsRestockSpeed;
        public float attackSpeedBuffsRestockSpeed_Multiplier = 1f;
        public string[] keywordTokens = new string[0];

        public EntityStates.EntityState InstantiateNextState(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.SkillDef.orig_InstantiateNextState>((self, slot) =>
                (EntityStates.EntityState)Activator.CreateInstance(self.activationState.stateType))(this, skillSlot);
    }

    /// Orbital skills are unavailable in a scene that blocks them.
    public class CaptainOrbitalSkillDef : SkillDef
    {
        public Sprite disabledIcon;
        public string disabledNameToken;
        public string disabledDescriptionToken;

        static bool Available => !(SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.blockOrbitalSkills);

        public Sprite GetCurrentIcon(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentIcon>((self, slot) => Available ? self.icon : self.disabledIcon)(this, skillSlot);
        public string GetCurrentNameToken(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentNameToken>((self, slot) => Available ? self.skillNameToken : self.disabledNameToken)(this, skillSlot);
        public string GetCurrentDescriptionToken(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.CaptainOrbitalSkillDef.orig_GetCurrentDescriptionToken>((self, slot) => Available ? self.skillDescriptionToken : self.disabledDescriptionToken)(this, skillSlot);
        public bool CanExecute(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.CaptainOrbitalSkillDef.orig_CanExecute>((self, slot) => Available && slot.stock > 0)(this, skillSlot);
        public bool IsReady(GenericSkill skillSlot) =>
            Chain<On.RoR2.Skills.CaptainOrbitalSkillDef.orig_IsReady>((self, slot) => Available && slot.stock > 0)(this, skillSlot);
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];

        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }
    }

    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];

        public static void SetSkillDefs(SkillDef[] newSkillDefs) =>
            Chain<On.RoR2.Skills.SkillCatalog.orig_SetSkillDefs>(defs => allSkillDefs = defs)(newSkillDefs);

        public static void SetSkillFamilies(SkillFamily[] newSkillFamilies) =>
            Chain<On.RoR2.Skills.SkillCatalog.orig_SetSkillFamilies>(families => allSkillFamilies = families)(newSkillFamilies);
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public float damage;
        public float force;
    }

    public class ProjectileController : MonoBehaviour
    {
        public int catalogIndex = -1;
        public float procCoefficient = 1f;
        public bool isPrediction;
        public GameObject owner;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        public void OnCollisionEnter(Collision collision) =>
            Chain<On.RoR2.Projectile.ProjectileController.orig_OnCollisionEnter>((self, c) => { })(this, collision);

        public void Start() => Chain<On.RoR2.Projectile.ProjectileController.orig_Start>(self => { })(this);
        void OnDestroy() => Chain<On.RoR2.Projectile.ProjectileController.orig_OnDestroy>(self => { })(this);
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public DamageTypeCombo damageType;
    }

    public class ProjectileDotZone : MonoBehaviour
    {
        public bool isSphereOverlap = true;

        public void Start() => Chain<On.RoR2.Projectile.ProjectileDotZone.orig_Start>(self => { })(this);
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;

        public void AddToDamageCoefficient(float bonus) =>
            Chain<On.RoR2.Projectile.ProjectileOverlapAttack.orig_AddToDamageCoefficient>((self, b) => self.damageCoefficient += b)(this, bonus);
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
        public AttackerFiltering blastAttackerFiltering;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject childrenProjectilePrefab;
    }

    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        public float lifetime;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime;
    }

    public class ProjectileFuse : MonoBehaviour
    {
        public float fuse;
    }

    public class ProjectileStickOnImpact : MonoBehaviour
    {
        public bool stuck;
    }

    public class SlowDownProjectiles : MonoBehaviour { }
    public class ProjectileShield : MonoBehaviour { }
}

namespace RoR2
{
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
    }
}

namespace RoR2.UI
{
    public class HudElement : MonoBehaviour
    {
        public CharacterBody targetCharacterBody;
    }

    public class CrosshairController : MonoBehaviour
    {
        public SkillStockSpriteDisplay[] skillStockSpriteDisplays = new SkillStockSpriteDisplay[0];

        public struct SkillStockSpriteDisplay
        {
            public GameObject target;
            public int minimumStockCountToBeValid;
            public int maximumStockCountToBeValid;
        }

        public HudElement hudElement => GetComponent<HudElement>();

        void Awake() => Chain<On.RoR2.UI.CrosshairController.orig_Awake>(self => { })(this);
        public void LateUpdate() => Chain<On.RoR2.UI.CrosshairController.orig_LateUpdate>(self => { })(this);
    }
}

public class JunkPickup : MonoBehaviour
{
    public RoR2.GravitatePickup gravitatePickup;

    public void FixedUpdate() => Chain<On.JunkPickup.orig_FixedUpdate>(self => { })(this);
}
