/*
 * Checks Artificer's rebalance: the utility and special skill swap, lightning and flamethrower
 * numbers, and the IL patches on earth shards, flight, the ice wall, flamethrower effects and
 * frozen execution. Each IL test builds a small instruction list shaped like the game method, runs
 * the plugin's patch on it through `Patched`, and compares the resulting opcodes. It then invokes
 * the delegate the patch inserted, using `Run`. `Refuses` feeds a slightly altered shape and
 * expects the patch to reject it before editing. Config reloads switch individual changes off, and
 * a reference count keeps the freeze hooks, which Artificer and Railgunner share, installed until
 * neither holds them.
 */
using System;
using System.Linq;
using EntityStates.Mage.Weapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Op = Mono.Cecil.Cil.OpCodes;

namespace FendaRel.Tests
{
    public class ArtificerTests : PluginTest
    {
        const string Shards = "EntityStates.Mage.Weapon.FireEarthShards", Wall = "EntityStates.Mage.Weapon.PrepWall", Fly = "EntityStates.Mage.FlyUpState",
            Flame = "EntityStates.Mage.Weapon.Flamethrower", TakeDamage = "RoR2.HealthComponent.TakeDamageProcess", HealthBar = "RoR2.HealthComponent.GetHealthBarValues";

        /// <summary>
        /// The `Instruction.Create` overload is chosen by the operand's runtime type. Any other
        /// operand, null included, yields an instruction without an operand.
        /// </summary>
        static Instruction I(OpCode op, object operand = null) => operand switch
        {
            FieldReference f => Instruction.Create(op, f),
            MethodReference m => Instruction.Create(op, m),
            float r => Instruction.Create(op, r),
            _ => Instruction.Create(op),
        };

        /// <summary>
        /// Static field loads default to a float field, which matches the coefficient fields read
        /// in the patched methods.
        /// </summary>
        static Instruction Ld(string type, string name, Type fieldType = null) => I(Op.Ldsfld, Field(type, name, fieldType ?? typeof(float)));
        static Instruction Fld(string type, string name, Type fieldType) => I(Op.Ldfld, Field(type, name, fieldType));
        static Instruction Frozen => I(Op.Call, Method("RoR2.HealthComponent", "get_isInFrozenState", typeof(bool)));
        static Instruction Effect => Ld("EntityStates.FrozenState", "executeEffectPrefab", typeof(GameObject));
        static Instruction Cull => I(Op.Stfld, Field("RoR2.HealthComponent", "cullFraction", typeof(float)));
        static Instruction Source => I(Op.Stfld, Field("RoR2.DamageTypeCombo", "damageSource", typeof(DamageSource)));
        static Instruction MoveSpeed => Fld("EntityStates.BaseState", "moveSpeedStat", typeof(float));
        /// <summary>
        /// Names starting with "skill" are looked up as `InputBankTest` fields; every other name is
        /// looked up as a `SkillLocator` field.
        /// </summary>
        static Instruction Skill(string name) => Fld("RoR2." + (name.StartsWith("skill") ? "InputBankTest" : "SkillLocator"), name, typeof(GenericSkill));
        static Instruction Instantiate => I(Op.Call, Method("UnityEngine.Object", "Instantiate", typeof(GameObject), typeof(GameObject)));
        static Instruction Store(string side) => I(Op.Stfld, Field(Flame, side + "FlamethrowerEffectInstance", typeof(GameObject)));

        /// <summary>
        /// Looks up the delegate the patch bound to the instruction at `index` and invokes it with
        /// `args`. The index must point at the inserted `callvirt`, or the lookup fails.
        /// </summary>
        static object Run(ILContext context, int index, params object[] args) => context.Delegates[context.Body.Instructions[index]].DynamicInvoke(args);

        (float, string, string, string, DamageSource) Mage() => (Game.MageBody.GetComponent<CharacterBody>().baseAcceleration, Game.MageUtility.variants.Single().skillDef.skillNameToken,
            Game.MageSpecial.variants.Single().skillDef.skillNameToken, Game.MageSpecial.variants.Single().unlockableDef.nameToken, Game.IceWall.GetComponent<ProjectileDamage>().damageType.damageSource);

        [Fact]
        public void ArtificerJob()
        {
            // With the swap, the lightning skill sits in the utility slot and the ice wall in the
            // special slot. The special unlock becomes the snapfreeze token, acceleration becomes
            // 60, and the ice wall's damage is attributed to Special.
            Assert.Equal((60f, "MAGE_SPECIAL_LIGHTNING_NAME", "MAGE_UTILITY_ICE_NAME", "BALANCEPATCH_SNAPFREEZE_UNLOCK_NAME", DamageSource.Special), Mage());
            Assert.Null(Game.MageUtility.variants.Single().unlockableDef);
            var mage = Make("MageBody", typeof(CharacterBody), typeof(EntityStateMachine));
            var info = new FireProjectileInfo();
            new FireLightningBolt { outer = mage.GetComponent<EntityStateMachine>() }.ModifyProjectileInfo(ref info);
            // The bolt's projectile damage is set to 12 × 3.1; the tolerance covers the float
            // product.
            Assert.Equal(12f * 3.1f, info.damage, 4);
            var bolt = Make("MageLightningboltBasic", typeof(ProjectileController));
            ProjectileCatalog.SetProjectilePrefabs(new[] { bolt });
            // The same hit is made with the server on and then off. Slow30 is applied only on the
            // server.
            Assert.Equal(new[] { true, false }, new[] { true, false }.Select(server =>
            {
                NetworkServer.active = server;
                var victim = Make("Beetle", typeof(CharacterBody), typeof(HealthComponent)).GetComponent<HealthComponent>();
                victim.TakeDamage(new DamageInfo { attacker = mage, inflictor = UnityEngine.Object.Instantiate(bolt), damage = 1f });
                return victim.body.HasBuff(JunkContent.Buffs.Slow30);
            }));
            var flame = new Flamethrower();
            flame.OnEnter();
            Assert.Equal(30f, flame.maxDistance);

            // A second catalog load must not record the changed acceleration as the original.
            BodyCatalog.SetBodyPrefabs(new[] { Game.MageBody });
            Game.Unload();
            // The unload restores the game's own 80 acceleration and the original order, tokens
            // and damage source.
            Assert.Equal((80f, "MAGE_UTILITY_ICE_NAME", "MAGE_SPECIAL_LIGHTNING_NAME", "MAGE_FLYUP_UNLOCK_NAME", DamageSource.NoneSpecified), Mage());
        }

        [Fact]
        public void ArtificerIlEdits()
        {
            // The earth shards' self-knockback is `aimVector * selfKnockbackSpeed`. The patch adds
            // a delegate after the speed load that also receives the aim vector.
            var push = Patched(Shards + ".PlayAttackEffect", I(Op.Ldarg_0), Fld(Shards, "aimVector", typeof(Vector3)), Ld(Shards, "selfKnockbackSpeed"),
                I(Op.Call, Method("UnityEngine.Vector3", "op_Multiply", typeof(Vector3), typeof(Vector3), typeof(float))));
            Assert.Equal(new[] { "ldarg.0", "ldfld", "ldsfld", "ldarg.0", "ldfld", "callvirt", "call" }, OpCodes(push));
            // Aiming straight down gives y = −1, so the multiplier is 1.2 and a speed of 10
            // becomes 12.
            Assert.Equal(12f, (float)Run(push, 5, 10f, Vector3.down), 3);
            var launch = Patched(Fly + ".HandleMovements", I(Op.Ldarg_0), MoveSpeed, I(Op.Ret));
            Assert.Equal(new[] { "ldarg.0", "ldfld", "callvirt", "ret" }, OpCodes(launch));
            // A move speed of 20 is capped to 14, which matches `CappedLaunchSpeed`.
            Assert.Equal(14f, Run(launch, 2, 20f));

            var source = I(Op.Ldc_I4_8);
            Patched(Fly + ".OnEnter", source, Source);
            // The patch rewrites the constant stored into `damageSource` in place, from 8 to 4,
            // instead of inserting new instructions.
            Assert.Equal(Op.Ldc_I4_4, source.OpCode);
            var input = Patched(Wall + ".FixedUpdate", Skill("skill3"));
            var refund = Patched(Wall + ".OnExit", Skill("utility"), Ld(Wall, "damageCoefficient"), Ld(Wall, "damageCoefficient"));
            // The prep wall now reads `skill4` and refunds through `special`. Both
            // `damageCoefficient` loads become the constant 3.
            Assert.Equal(new[] { "skill4", "special", "3", "3" }, input.Body.Instructions.Concat(refund.Body.Instructions).Select(i => i.Operand is FieldReference f ? f.Name : i.Operand.ToString()));

            var flames = Patched(Flame + ".FixedUpdate", Instantiate, Store("left"), Instantiate, Store("right"));
            Assert.Equal(new[] { "call", "callvirt", "stfld", "call", "callvirt", "stfld" }, OpCodes(flames));
            var effect = Make("MageFlamethrowerEffect");
            effect.transform.localScale = new Vector3(1f, 1f, 2f);
            var fire = Make("Fire", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            fire.transform.SetParent(effect.transform, false);
            fire.main.scalingMode = ParticleSystemScalingMode.Local;
            // Index 4 is the delegate after the right-hand `Instantiate`. It returns the same
            // object, having stretched the z scale from 2 to 3 and switched the child particle
            // system to Hierarchy scaling.
            Assert.Same(effect, Run(flames, 4, effect));
            Assert.Equal(3f, effect.transform.localScale.z);
            Assert.Equal(ParticleSystemScalingMode.Hierarchy, fire.main.scalingMode);
        }

        [Fact]
        public void ArtificerPatchesRefuseAChangedLayoutBeforeEditing()
        {
            // Each shape below differs from what its patch expects in one way: a missing
            // `ldarg.0`, the wrong argument, a different constant, a duplicate match, the wrong
            // skill field or a missing second instantiation.
            Refuses(Shards + ".PlayAttackEffect", Fld(Shards, "aimVector", typeof(Vector3)), Ld(Shards, "selfKnockbackSpeed"), I(Op.Ret));
            Refuses(Fly + ".HandleMovements", I(Op.Ldarg_1), MoveSpeed);
            Refuses(Fly + ".OnEnter", I(Op.Ldc_I4_2), Source);
            Refuses(Wall + ".FixedUpdate", Skill("skill3"), Skill("skill3"));
            Refuses(Wall + ".OnExit", Skill("special"), Ld(Wall, "damageCoefficient"), Ld(Wall, "damageCoefficient"));
            Refuses(Flame + ".FixedUpdate", Instantiate, Store("left"), I(Op.Ldnull), Store("right"));
        }

        [Fact]
        public void WithoutTheSwapOnlySnapfreezeDamageChanges()
        {
            // With the utility swap off, the skill slots keep their game order.
            Reload("[Artificer]\nEnableUtilityChanges = false\n");
            Assert.Equal("MAGE_UTILITY_ICE_NAME", Mage().Item2);
            var refund = Patched(Wall + ".OnExit", Skill("utility"), Ld(Wall, "damageCoefficient"), Ld(Wall, "damageCoefficient"));
            // The refund still goes through `utility`, but the damage coefficient still becomes 3.
            Assert.Equal(new[] { "utility", "3", "3" }, refund.Body.Instructions.Select(i => i.Operand is FieldReference f ? f.Name : i.Operand.ToString()));
            // Without the skill read the patch has nothing to anchor on.
            Refuses(Wall + ".OnExit", Ld(Wall, "damageCoefficient"));
        }

        [Fact]
        public void FrozenExecutionIsPerBody()
        {
            Reload("[False Son]\nEnableSpecialChanges = false\n");
            var end = I(Op.Ret);
            // Only the first two 0.3 constants after the frozen check are each followed by a
            // delegate that takes the body. The 0.3 after the effect load is left alone.
            var execution = Patched(TakeDamage, Frozen, Instruction.Create(Op.Brfalse, end), I(Op.Ldc_R4, 0.3f), I(Op.Ldc_R4, 0.3f), Effect, I(Op.Ldc_R4, 0.3f), end);
            Assert.Equal(new[] { "call", "brfalse", "ldc.r4", "ldarg.0", "callvirt", "ldc.r4", "ldarg.0", "callvirt", "ldsfld", "ldc.r4", "ret" }, OpCodes(execution));
            var brother = Make("BrotherBody", typeof(CharacterBody), typeof(HealthComponent)).GetComponent<HealthComponent>();
            var mage = Make("MageBody", typeof(CharacterBody), typeof(HealthComponent)).GetComponent<HealthComponent>();
            BodyCatalog.SetBodyPrefabs(new[] { mage.gameObject, brother.gameObject });
            // The input 0.25 becomes 0.10 for the boss body and 0.30 for Artificer's body. A pot
            // with no `CharacterBody` passes the input through unchanged.
            Assert.Equal(new object[] { 0.10f, 0.30f, 0.25f }, new[] { brother, mage, Make("Pot", typeof(HealthComponent)).GetComponent<HealthComponent>() }.Select(h => Run(execution, 7, 0.25f, h)));
            // The health bar's cull fraction gets the same per-body delegate.
            Assert.Equal(new[] { "call", "ldc.r4", "ldarg.0", "callvirt", "stfld" }, OpCodes(Patched(HealthBar, Frozen, I(Op.Ldc_R4, 0.3f), Cull)));

            Refuses(TakeDamage, I(Op.Ldc_R4, 0.3f), I(Op.Ldc_R4, 0.3f), Effect);
            Refuses(HealthBar, Frozen, I(Op.Ldc_R4, 0.3f), I(Op.Ldc_R4, 0.3f), Cull);
        }

        [Fact]
        public void SharedFreezeStaysWhileArtificerOrRailgunnerHoldsIt()
        {
            const string artificerOff = "[Artificer]\nEnableSecondaryChanges = false\nEnableSpecialChanges = false\n", railgunnerOff = "[Railgunner]\nEnableSpecialChanges = false\n";
            foreach (var config in new[] { artificerOff + railgunnerOff, artificerOff, railgunnerOff, null })
            {
                Reload(config);
                // Exactly one health bar hook exists when either survivor enables the freeze,
                // never two, and none exists when both disable it.
                Assert.Equal(config == artificerOff + railgunnerOff ? 0 : 1, ILHooks.For(HealthBar).Length);
                Assert.Equal(config != artificerOff + railgunnerOff, SharedFreezeChanges.Active);
            }
            Game.Unload();
            Assert.Empty(ILHooks.For(TakeDamage));

            var first = SharedFreezeChanges.Acquire();
            var second = SharedFreezeChanges.Acquire();
            // Disposing the same handle twice releases only once, so the hook survives until the
            // second holder also disposes.
            first.Dispose();
            first.Dispose();
            Assert.Single(ILHooks.For(HealthBar));
            second.Dispose();
            Assert.Empty(ILHooks.For(HealthBar));
        }

        [Fact]
        public void ArtificerFormulas()
        {
            // Launch speed is clamped at 0 below and at 14 above, and passes through in between.
            Assert.Equal(new[] { 0f, 5f, 14f }, new[] { -1f, 5f, 20f }.Select(ArtificerBalance.CappedLaunchSpeed));
            // Aiming up gives no push (0), level aim gives 0.9818, and aiming down caps at 1.2.
            Assert.Equal(new[] { 0f, 0f, 0.9818f, 1.2f, 1.2f }, new[] { 3f, 1f, 0f, -1f, -3f }.Select(y => MathF.Round(ArtificerBalance.TectonicPushMultiplier(y), 4)));
            // The listed boss bodies execute at 0.1; every other body, including a null name,
            // executes at 0.3.
            Assert.Equal(new[] { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.3f, 0.3f }, new[] { "BrotherBody", "BrotherHurtBody", "FalseSonBossBody", "FalseSonBossBodyLunarShard",
                "FalseSonBossBodyBrokenLunarShard", "MageBody", null }.Select(ArtificerBalance.FrozenExecuteFraction));
        }
    }
}
