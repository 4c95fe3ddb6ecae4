/*
 * Enable installs every hook through Add, which records the removal before the install, so Dispose
 * (also run by Fail after any setup error) undoes exactly what was put in, newest first. State is
 * split between uses, which maps each activator slot's GameObject to its current Firewall record,
 * and shields, which maps each live shield projectile to its record. HoldStart creates a record on
 * the server; HoldEnd marks the hold as ended and notes whether a shield should follow;
 * ShieldStart links the shield; BlockSite and ShieldDamage feed blocks and damage into
 * FirewallUse; ShieldDestroyed unlinks the shield. Both HoldEnd and ShieldDestroyed call
 * TryRefund, which messages the owner's client so its Refund handler can credit the recharge. The
 * description hook is installed even when the Utility switch is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EntityStates.Drone.DroneTech;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel
{
    // FIREWALL: tracks each use on the server, from the hold through its shield's life, and sends
    // the owner's client a cooldown credit when the use neither blocked nor dealt damage.
    internal sealed class OperatorChanges : IDisposable
    {
        private readonly ManualLogSource log;
        /// <summary>
        /// Holds the removal actions in install order; Dispose runs them backwards and then empties
        /// the list.
        /// </summary>
        private readonly List<Action> cleanup = new List<Action>();
        // The latest use per body object, and the use each live shield belongs to.
        private readonly ConditionalWeakTable<GameObject, Firewall> uses = new ConditionalWeakTable<GameObject, Firewall>();
        /// <summary>
        /// This dictionary holds strong references; an entry is dropped when its shield is
        /// destroyed, or when Dispose clears it.
        /// </summary>
        private readonly Dictionary<ProjectileController, Firewall> shields = new Dictionary<ProjectileController, Firewall>();

        internal OperatorChanges(ManualLogSource log)
        {
            this.log = log;
        }

        internal void Enable()
        {
            // Everything sits in one try, so an exception from any install leads to Fail, which
            // removes whatever was already installed.
            try
            {
                if (ChangeGroups.Enabled("Operator", "Utility"))
                {
                    Add(() => On.EntityStates.Drone.DroneTech.ChargeShield.OnEnter += HoldStart,
                        () => On.EntityStates.Drone.DroneTech.ChargeShield.OnEnter -= HoldStart);
                    Add(() => On.EntityStates.Drone.DroneTech.ChargeShield.OnExit += HoldEnd,
                        () => On.EntityStates.Drone.DroneTech.ChargeShield.OnExit -= HoldEnd);
                    Add(() => On.RoR2.Projectile.ProjectileController.Start += ShieldStart,
                        () => On.RoR2.Projectile.ProjectileController.Start -= ShieldStart);
                    Add(() => On.RoR2.Projectile.ProjectileController.OnDestroy += ShieldDestroyed,
                        () => On.RoR2.Projectile.ProjectileController.OnDestroy -= ShieldDestroyed);
                    Add(() => IL.RoR2.Projectile.ProjectileShield.BlockProjectile += BlockSite,
                        () => IL.RoR2.Projectile.ProjectileShield.BlockProjectile -= BlockSite);
                    Add(() => GlobalEventManager.onServerDamageDealt += ShieldDamage,
                        () => GlobalEventManager.onServerDamageDealt -= ShieldDamage);
                    Add(() => NetworkManagerSystem.onStartClientGlobal += RegisterRefund,
                        () => { NetworkManagerSystem.onStartClientGlobal -= RegisterRefund; NetworkManager.singleton.client?.UnregisterHandler(OperatorBalance.RefundMessageId); });
                }
                // The description hook is outside the Utility check; DescriptionEnabled decides
                // for each token whether Operator text replaces the game's.
                Add(() => On.RoR2.Language.GetLocalizedStringByToken += Description,
                    () => On.RoR2.Language.GetLocalizedStringByToken -= Description);
                log.LogInfo("Operator changes ENABLED: FIREWALL's cooldown is halved when it blocks nothing and deals no damage.");
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        private void Add(Action install, Action remove)
        {
            // The removal is recorded before the install, so an install that throws partway still
            // gets its removal attempted during Dispose.
            cleanup.Add(remove);
            install();
        }

        private void Fail(Exception error)
        {
            // Disposing before logging means the hooks are already gone by the time the error is
            // reported.
            Dispose();
            log.LogError($"Operator setup failed; removed its hooks. {error}");
        }

        public void Dispose()
        {
            // Dropping the shield links means that no later shield destruction or damage reaches a
            // record; the uses table is left as it is.
            shields.Clear();
            // Newest first, each removal on its own so one failure does not skip the rest.
            for (int i = cleanup.Count - 1; i >= 0; i--)
            {
                try { cleanup[i](); }
                catch (Exception error) { log.LogError($"Operator hook cleanup failed: {error}"); }
            }
            cleanup.Clear();
        }

        private static bool IsFirewall(GenericSkill slot) =>
            slot && slot.skillDef && slot.skillDef.skillNameToken == OperatorBalance.SkillNameToken;

        private void HoldStart(On.EntityStates.Drone.DroneTech.ChargeShield.orig_OnEnter orig, ChargeShield self)
        {
            orig(self);
            // Records are created only on the server, so on a client uses stays empty and the
            // hooks below find nothing.
            if (NetworkServer.active && IsFirewall(self.activatorSkillSlot))
            {
                // ConditionalWeakTable.Add throws when the key already exists, so the previous use
                // is removed first; shields still linked to that earlier record keep it alive
                // through the shields dictionary.
                uses.Remove(self.activatorSkillSlot.gameObject);
                uses.Add(self.activatorSkillSlot.gameObject, new Firewall { slot = self.activatorSkillSlot });
            }
        }

        private void HoldEnd(On.EntityStates.Drone.DroneTech.ChargeShield.orig_OnExit orig, ChargeShield self)
        {
            orig(self);
            // TryGetValue returns only the most recent use for this body, because HoldStart
            // replaced any earlier one.
            if (IsFirewall(self.activatorSkillSlot) && uses.TryGetValue(self.activatorSkillSlot.gameObject, out Firewall firewall))
            {
                firewall.use.HoldingEnded = true;
                // Settling can happen right here: when the release fires no shield, there is no
                // projectile to wait for.
                firewall.use.ExpectsProjectile = self.releaseFiresShield;
                TryRefund(firewall);
            }
        }

        private void ShieldStart(On.RoR2.Projectile.ProjectileController.orig_Start orig, ProjectileController self)
        {
            orig(self);
            // The prefab is looked up by catalog index because the live projectile is an instance
            // of it; the owner must be the same GameObject as the slot's object, since that is the
            // table key.
            GameObject prefab = ProjectileCatalog.GetProjectilePrefab(self.catalogIndex);
            if (self.owner && prefab && OperatorBalance.IsFirewallProjectile(prefab.name) && uses.TryGetValue(self.owner, out Firewall firewall))
            {
                firewall.use.SawProjectile = true;
                shields[self] = firewall;
            }
        }

        private void ShieldDestroyed(On.RoR2.Projectile.ProjectileController.orig_OnDestroy orig, ProjectileController self)
        {
            if (shields.TryGetValue(self, out Firewall firewall))
            {
                // The shield is unlinked before TryRefund, so ContainsValue no longer counts it,
                // and orig runs last, after the bookkeeping.
                shields.Remove(self);
                TryRefund(firewall);
            }
            orig(self);
        }

        private void BlockSite(ILContext il)
        {
            var c = new ILCursor(il);
            // MoveType.AfterLabel makes branches that jump to the block site also pass through the
            // code emitted here.
            c.Goto(OperatorBalance.ProjectileBlockSite(il.Body), MoveType.AfterLabel);
            // The blocked object stays on the stack: the delegate hands it back to Destroy.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Func<UnityEngine.Object, ProjectileShield, UnityEngine.Object>>((blocked, shield) =>
            {
                // The controller is searched in the parents, since the ProjectileShield may sit on
                // a child object; a missing shield gives null and counts no block.
                ProjectileController controller = shield ? shield.GetComponentInParent<ProjectileController>() : null;
                if (controller && shields.TryGetValue(controller, out Firewall firewall)) firewall.use.Block();
                return blocked;
            });
        }

        private void ShieldDamage(DamageReport report)
        {
            // Only damage whose inflictor is a tracked shield counts; the amount credited to the
            // use is the damage actually dealt.
            GameObject inflictor = report.damageInfo.inflictor;
            ProjectileController controller = inflictor ? inflictor.GetComponent<ProjectileController>() : null;
            if (controller && shields.TryGetValue(controller, out Firewall firewall)) firewall.use.Damage(report.damageDealt);
        }

        private void TryRefund(Firewall firewall)
        {
            // The refund is sent only when TryComplete reports the use as settled and due a
            // refund; it is told whether any live shield still belongs to this use.
            if (!firewall.use.TryComplete(shields.ContainsValue(firewall), out bool refund) || !refund) return;
            NetworkIdentity identity = firewall.slot ? firewall.slot.GetComponent<NetworkIdentity>() : null;
            // clientAuthorityOwner is the connection of the client that has authority over the
            // body, so without one no message is sent.
            if (identity && identity.clientAuthorityOwner != null)
                identity.clientAuthorityOwner.Send(OperatorBalance.RefundMessageId, new RefundMessage { body = firewall.slot.gameObject });
        }

        /// <summary>
        /// Every new client registers the refund handler, so the server's message reaches whichever
        /// client owns the body.
        /// </summary>
        private static void RegisterRefund(NetworkClient client) => client.RegisterHandler(OperatorBalance.RefundMessageId, Refund);

        // Runs on the owner's client: credits the FIREWALL slot of the body the server named.
        private static void Refund(NetworkMessage message)
        {
            GameObject body = message.ReadMessage<RefundMessage>().body;
            // The first skill slot on the named body whose skill is FIREWALL is credited; a body
            // that the client cannot resolve arrives as null and nothing happens.
            GenericSkill slot = body ? body.GetComponents<GenericSkill>().FirstOrDefault(IsFirewall) : null;
            // Adding to rechargeStopwatch moves the recharge forward by the credit computed from
            // the slot's final recharge interval.
            if (slot) slot.rechargeStopwatch += OperatorBalance.CooldownCredit(slot.GetFinalRechargeInterval());
        }

        private static string Description(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // When the switch is off or GetDescription returns null, the game's own text is used.
            return (ChangeGroups.DescriptionEnabled("Operator", token) ? OperatorBalance.GetDescription(token) : null)
                ?? orig(self, token);
        }

        /// <summary>
        /// One record per use, kept so that the refund can find the slot and its body's network
        /// identity.
        /// </summary>
        private sealed class Firewall
        {
            internal readonly FirewallUse use = new FirewallUse();
            internal GenericSkill slot;
        }

        private sealed class RefundMessage : MessageBase
        {
            internal GameObject body;

            /// <summary>
            /// Serialize and Deserialize must stay symmetric: a GameObject goes over the network as
            /// its network identity and is resolved again on the client.
            /// </summary>
            public override void Serialize(NetworkWriter writer) => writer.Write(body);
            public override void Deserialize(NetworkReader reader) => body = reader.ReadGameObject();
        }
    }
}
