/*
 * Declares an IDisposable change set whose constructor, Enable and Dispose have empty bodies.
 */
using System;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaRel {
  internal sealed class AcolyteChanges : IDisposable {
    internal AcolyteChanges(ManualLogSource log) { }
    internal void Enable() { }
    public void Dispose() { }
  }
}
