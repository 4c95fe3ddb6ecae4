/*
 * Serves as the entry point the loader creates: the plug-in's config switches decide which
 * survivor change sets exist, and every set it creates goes into one list. Awake must bind the
 * config through ChangeGroups before anything asks whether a group is enabled. Each change set is
 * recorded and then enabled through the generic Enable helper, and OnDestroy walks that list
 * backwards, disposing each set inside its own try so a failing Dispose is logged and does not
 * stop the others.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace FendaRel
{
    /// <summary>
    /// The class the loader creates. Awake binds the switches and enables each survivor that has a
    /// group switched on; OnDestroy disposes them all, newest first.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public sealed class FendaRelPlugin : BaseUnityPlugin
    {
        internal const string GUID = "FendaRel";
        internal const string Name = "FendaRel";
        internal const string Version = "1.0.0";

        /// <summary>
        /// Holds every change set in creation order; OnDestroy relies on this order to undo them in
        /// reverse.
        /// </summary>
        private readonly List<IDisposable> changes = new List<IDisposable>();

        private void Awake()
        {
            // Binding must come first, because Enabled and Any below read the switches it sets up.
            ChangeGroups.Bind(Config);
            // Mercenary content is registered before any change set is enabled, and only when its
            // Primary group is on.
            if (ChangeGroups.Enabled("Mercenary", "Primary")) MercenaryChanges.RegisterContent(Logger);
            // Survivors are visited in the order of ChangeGroups.Groups' keys; a key with no
            // matching case below is skipped without any message.
            foreach (var survivor in ChangeGroups.Groups.Keys)
            {
                if (!ChangeGroups.Any(survivor)) continue;
                switch (survivor)
                {
                    // Every change set gets the plug-in's own Logger, so all their messages carry
                    // this plug-in's source name.
                    case "Commando": Enable(new CommandoChanges(Logger), c => c.Enable()); break;
                    case "Artificer": Enable(new ArtificerChanges(Logger), c => c.Enable()); break;
                    case "Bandit": Enable(new BanditChanges(Logger), c => c.Enable()); break;
                    case "Captain": Enable(new CaptainChanges(Logger), c => c.Enable()); break;
                    case "Huntress": Enable(new HuntressChanges(Logger), c => c.Enable()); break;
                    case "REX": Enable(new RexChanges(Logger), c => c.Enable()); break;
                    case "MUL-T": Enable(new MultChanges(Logger), c => c.Enable()); break;
                    case "Engineer": Enable(new EngineerChanges(Logger), c => c.Enable()); break;
                    case "Loader": Enable(new LoaderChanges(Logger), c => c.Enable()); break;
                    case "Acrid": Enable(new AcridChanges(Logger), c => c.Enable()); break;
                    case "Mercenary": Enable(new MercenaryChanges(Logger), c => c.Enable()); break;
                    case "Railgunner": Enable(new RailgunnerChanges(Logger), c => c.Enable()); break;
                    case "Void Fiend": Enable(new VoidFiendChanges(Logger), c => c.Enable()); break;
                    case "False Son": Enable(new FalseSonChanges(Logger), c => c.Enable()); break;
                    case "Seeker": Enable(new SeekerChanges(Logger), c => c.Enable()); break;
                    case "CHEF": Enable(new ChefChanges(Logger), c => c.Enable()); break;
                    case "Drifter": Enable(new DrifterChanges(Logger), c => c.Enable()); break;
                    case "Operator": Enable(new OperatorChanges(Logger), c => c.Enable()); break;
                }
            }
            // These two install nothing, but are created like the others.
            Enable(new AcolyteChanges(Logger), c => c.Enable());
            // Unlike the survivors above, these two are created and enabled whatever the switches
            // say.
            Enable(new EnforcerChanges(Logger), c => c.Enable());
        }

        /// <summary>
        /// The changes are recorded before Enable runs, so OnDestroy disposes them even if Enable
        /// throws.
        /// </summary>
        private void Enable<T>(T change, Action<T> enable) where T : IDisposable
        {
            changes.Add(change);
            enable(change);
        }

        private void OnDestroy()
        {
            // Disposing newest first lets a later change be undone before an earlier one it may
            // build on.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                try { changes[i].Dispose(); } catch (Exception error) { Logger.LogError(error); }
            }
            // Clearing the list makes a second OnDestroy do nothing.
            changes.Clear();
        }
    }
}
