using System;
using System.Collections.Generic;

namespace FendaRel {
  // Holds follow-up work until the current damage chain exits, then processes
  // its work queue within the same thread.
  internal sealed class AfterDamageQueue<T> {
    private readonly Queue<T> pending = new Queue<T>();
    private int depth;
    private bool draining;

    internal void Enter() { ++depth; }

    internal void Enqueue(T hit) { pending.Enqueue(hit); }

    internal void Clear() { pending.Clear(); }

    internal void Exit(Action<T> apply) {
      // Only the outermost Exit drains. Items queued by apply are handled in the same loop instead
      // of recursively, and Enter and Exit must pair.
      if (--depth != 0 || draining) { return; }
      draining = true;
      try {
        while (pending.Count > 0) { apply(pending.Dequeue()); }
      } finally { draining = false; }
    }
  }
}
