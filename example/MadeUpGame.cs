/*
 * Builds a minimal host around the game's types so a plug-in can run outside the game. Load sets
 * both network flags, makes sure a GlobalEventManager exists, and adds every BepInPlugin-tagged
 * BaseUnityPlugin type from the given assembly as a component of one host object, so the plug-ins'
 * Awake hooks are installed first. LoadCatalogs then creates skills, skill families, bodies,
 * buffs, projectiles, a master and a networked prefab with a few preset numbers, registers each
 * group with its catalog, and invokes RoR2Application.onLoad last. StartClient hands a new
 * NetworkClient to the listeners of onStartClientGlobal. The calls are meant to run as Load,
 * LoadCatalogs, StartClient, then Unload, because the plug-in subscribes to those events during
 * Load.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates.EngiTurret.EngiTurretWeapon;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRelExample
{
    /// <summary>
    /// The host's part: loads a plug-in as the BepInEx loader does and raises the stand-in game's
    /// catalog loads with made-up entries, named as the game names them.
    /// </summary>
    public sealed class MadeUpGame
    {
        /// <summary>
        /// The single object that carries every plug-in component; it is null until Load runs, and
        /// Unload destroys it, which tears down all plug-ins at once.
        /// </summary>
        public GameObject PluginHost;
        /// <summary>
        /// These fields, and the ones below, are filled only by LoadCatalogs and stay null before
        /// it runs; the host reads them back after the plug-in has had a chance to change them.
        /// </summary>
        public SkillDef Blink, BanditRifle, Neurotoxin, FrenziedLeap, ScrapLauncher, CarbonizerBeam, Firewall;
        public SkillFamily MageUtility, MageSpecial;
        public GameObject MageBody, EngiBody, LoaderBody, ToolbotBody, VoidSurvivorBody;
        public GameObject ArrowRain, IceWall, ScrapGrenade, PolarMine, PolarField, Syringe, FruitSeed, CrocoBreath, CorruptedFlood, FirewallShield;
        public BuffDef MercExpose, Fruiting;
        public GameObject TurretMaster, FruitPack;

        /// <summary>
        /// Creates the plug-in component on a new object, as the loader does with each
        /// BaseUnityPlugin type that carries BepInPlugin.
        /// </summary>
        public void Load(Assembly plugin)
        {
            // Both flags are set so that code guarded by NetworkServer.active, such as
            // OperatorChanges.HoldStart, and client-side code both run in this one process.
            NetworkServer.active = NetworkClient.active = true;
            // Unity's bool check is false for a missing or destroyed object, so a second Load
            // reuses the existing manager instead of adding another one.
            if (!GlobalEventManager.instance) new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            PluginHost = new GameObject("BepInEx_Manager");
            // Only concrete plug-in types carrying BepInPlugin are added, because the
            // BaseUnityPlugin constructor reads that attribute's Name and GUID and would fail
            // without it.
            foreach (var type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                PluginHost.AddComponent(type);
        }

        /// <summary>
        /// Destroying the host removes every plug-in component, so each plug-in's OnDestroy gets to
        /// undo its changes.
        /// </summary>
        public void Unload() => UnityEngine.Object.Destroy(PluginHost);

        /// <summary>
        /// Starts a client as the game does once the plug-ins are loaded, and tells the game's
        /// listeners about it.
        /// </summary>
        public void StartClient()
        {
            // The client is stored on the singleton before the event fires, so a handler removal
            // that reads NetworkManager.singleton.client later, as OperatorChanges does, finds
            // this same client.
            var client = NetworkManager.singleton.client = new NetworkClient();
            // The null-conditional invoke means nothing happens when no plug-in subscribed;
            // OperatorChanges registers its refund message handler here.
            RoR2.Networking.NetworkManagerSystem.onStartClientGlobal?.Invoke(client);
        }

        /// <summary>
        /// Builds a SkillDef that sets only the name token, base recharge interval and stock; for
        /// example, Skill("BANDIT2_PRIMARY_ALT_NAME", 0f, 4) gives four charges and no cooldown.
        /// </summary>
        static SkillDef Skill(string token, float cooldown, int stock = 1)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.skillNameToken = token;
            skill.baseRechargeInterval = cooldown;
            skill.baseMaxStock = stock;
            return skill;
        }

        /// <summary>
        /// Components are added in the order given, and a type listed twice is added twice, which
        /// is how TurretMaster ends up with two AISkillDriver components.
        /// </summary>
        static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        /// <summary>
        /// A new Sprite is assigned so the buff's icon is never null for code that reads it.
        /// </summary>
        static BuffDef Buff(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = new Sprite();
            return buff;
        }

        /// <summary>
        /// Each family holds exactly one variant; a null unlock leaves that variant without an
        /// unlockable.
        /// </summary>
        static SkillFamily Family(string name, SkillDef skill, UnlockableDef unlock = null)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, unlockableDef = unlock } };
            return family;
        }

        /// <summary>
        /// Raises the catalog loads in the game's order, then RoR2Application.onLoad.
        /// </summary>
        public void LoadCatalogs()
        {
            // Plug-in code identifies skills by these name tokens, as OperatorChanges does when it
            // compares skillNameToken.
            Blink = Skill("HUNTRESS_UTILITY_NAME", 8f);
            BanditRifle = Skill("BANDIT2_PRIMARY_ALT_NAME", 0f, 4);
            Neurotoxin = Skill("CROCO_SECONDARY_NAME", 2f);
            FrenziedLeap = Skill("CROCO_UTILITY_ALT1_NAME", 10f, 2);
            ScrapLauncher = Skill("TOOLBOT_PRIMARY_ALT2_NAME", 1.5f, 4);
            CarbonizerBeam = Skill("ENGI_SPECIAL_ALT1_NAME", 0f);
            // This skill is given FireBeam as its activation state, so code that recognises the
            // skill by its state type can find it.
            CarbonizerBeam.activationState = new EntityStates.SerializableEntityStateType(typeof(FireBeam));
            Firewall = Skill("DRONETECH_UTILITY_ALT_NAME", 12f);
            // Every catalog in this method is filled before onLoad is invoked at the end, so
            // handlers on onLoad see all entries.
            SkillCatalog.SetSkillDefs(new[] { Blink, BanditRifle, Neurotoxin, FrenziedLeap, ScrapLauncher, CarbonizerBeam, Firewall });

            // Only the special family's variant gets this unlockable; the utility family's variant
            // has none.
            var flyUp = ScriptableObject.CreateInstance<UnlockableDef>();
            flyUp.cachedName = "Skills.Mage.FlyUp";
            flyUp.nameToken = "MAGE_FLYUP_UNLOCK_NAME";
            MageUtility = Family("MageBodyUtilityFamily", Skill("MAGE_UTILITY_ICE_NAME", 12f));
            MageSpecial = Family("MageBodySpecialFamily", Skill("MAGE_SPECIAL_LIGHTNING_NAME", 8f), flyUp);
            SkillCatalog.SetSkillFamilies(new[] { MageUtility, MageSpecial });

            MageBody = Prefab("MageBody", typeof(CharacterBody));
            EngiBody = Prefab("EngiBody", typeof(CharacterBody));
            // These preset numbers are what PrintValues reads back, so any change the plug-in
            // makes shows up there.
            EngiBody.GetComponent<CharacterBody>().baseDamage = 14f;
            EngiBody.GetComponent<CharacterBody>().levelDamage = 2.8f;
            LoaderBody = Prefab("LoaderBody", typeof(CharacterBody));
            LoaderBody.GetComponent<CharacterBody>().baseMaxHealth = 160f;
            LoaderBody.GetComponent<CharacterBody>().baseArmor = 20f;
            ToolbotBody = Prefab("ToolbotBody", typeof(CharacterBody));
            // This body also carries a VoidSurvivorController alongside its CharacterBody.
            VoidSurvivorBody = Prefab("VoidSurvivorBody", typeof(CharacterBody), typeof(VoidSurvivorController));
            BodyCatalog.SetBodyPrefabs(new[] { MageBody, EngiBody, LoaderBody, ToolbotBody, VoidSurvivorBody });

            MercExpose = Buff("bdMercExpose");
            Fruiting = Buff("bdFruiting");
            BuffCatalog.SetBuffDefs(new[] { MercExpose, Fruiting });

            ArrowRain = Prefab("HuntressArrowRain", typeof(ProjectileController), typeof(ProjectileDotZone));
            // The Arrow Rain state's static prefab and coefficient are set directly, since state
            // code reads those statics rather than a catalog entry.
            EntityStates.Huntress.ArrowRain.projectilePrefab = ArrowRain;
            EntityStates.Huntress.ArrowRain.damageCoefficient = 2.25f;
            IceWall = Prefab("MageIcewallPillarProjectile", typeof(ProjectileController), typeof(ProjectileDamage));
            ScrapGrenade = Prefab("ToolbotGrenadeLauncherProjectile", typeof(ProjectileController), typeof(ProjectileImpactExplosion));
            ScrapGrenade.GetComponent<ProjectileImpactExplosion>().blastRadius = 8f;
            PolarField = Prefab("RailgunnerMineAltDetonated", typeof(BuffWard), typeof(SphereCollider), typeof(SlowDownProjectiles), typeof(TeamFilter));
            // A chained assignment gives both the BuffWard and its SphereCollider the same 10-unit
            // radius.
            PolarField.GetComponent<BuffWard>().radius = PolarField.GetComponent<SphereCollider>().radius = 10f;
            PolarMine = Prefab("RailgunnerMineAlt", typeof(ProjectileController), typeof(ProjectileExplosion), typeof(ProjectileFuse));
            PolarMine.GetComponent<ProjectileExplosion>().blastRadius = 10f;
            // PolarField is created first so the mine can name it as the child it spawns; both are
            // registered with the projectile catalog below.
            PolarMine.GetComponent<ProjectileExplosion>().childrenProjectilePrefab = PolarField;
            PolarMine.GetComponent<ProjectileFuse>().fuse = 1f;
            Syringe = Prefab("SyringeProjectileHealing", typeof(ProjectileController));
            Syringe.GetComponent<ProjectileController>().procCoefficient = 0.5f;
            FruitSeed = Prefab("TreebotFruitSeedProjectile", typeof(ProjectileController), typeof(ProjectileDamage));
            FruitSeed.GetComponent<ProjectileDamage>().damageType = DamageType.FruitOnHit;
            CrocoBreath = Prefab("CrocoBreathProjectile", typeof(ProjectileController), typeof(ProjectileDotZone));
            // This prefab carries the ProjectileShield whose BlockProjectile OperatorChanges
            // patches; ShieldStart finds prefabs through ProjectileCatalog, so this entry must be
            // registered.
            FirewallShield = Prefab("ShieldProjectile50", typeof(ProjectileController), typeof(ProjectileShield));
            CorruptedFlood = Prefab("VoidSurvivorCorruptedFloodProjectile", typeof(ProjectileController), typeof(ProjectileSimple), typeof(ProjectileImpactExplosion));
            // Speed 70 over a 5-second lifetime lets the flood travel up to 350 units, and the
            // explosion's own 5-second lifetime matches it.
            CorruptedFlood.GetComponent<ProjectileSimple>().desiredForwardSpeed = 70f;
            CorruptedFlood.GetComponent<ProjectileSimple>().lifetime = 5f;
            CorruptedFlood.GetComponent<ProjectileImpactExplosion>().blastRadius = 10f;
            CorruptedFlood.GetComponent<ProjectileImpactExplosion>().lifetime = 5f;
            ProjectileCatalog.SetProjectilePrefabs(new[] { ArrowRain, IceWall, ScrapGrenade, PolarMine, PolarField, Syringe, FruitSeed, CrocoBreath, CorruptedFlood, FirewallShield });

            TurretMaster = Prefab("EngiWalkerTurretMaster", typeof(AISkillDriver), typeof(AISkillDriver));
            // Only the first of the two drivers is set to chase its move target; the second keeps
            // its default movement type.
            TurretMaster.GetComponents<AISkillDriver>()[0].movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            MasterCatalog.SetEntries(new[] { TurretMaster });

            FruitPack = Prefab("TreebotFruitPack", typeof(NetworkIdentity), typeof(TeamFilter));
            // Passing false to SetParent keeps the trigger's local transform, so it sits at the
            // pack's origin as a child.
            Prefab("PickupTrigger", typeof(HealthPickup)).transform.SetParent(FruitPack.transform, false);
            // This replaces the whole networked-prefab array with one entry rather than adding to
            // it.
            RoR2.ContentManagement.ContentManager.networkedObjectPrefabs = new[] { FruitPack };
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseTotalDuration = 2.2f;
            EntityStates.Engi.EngiWeapon.ChargeGrenades.baseMaxChargeTime = 1.1f;
            // The load event fires last, after every catalog and static field above is set.
            RoR2Application.onLoad?.Invoke();
        }
    }
}
