using System;

namespace FendaRel {
  // Duration end points are accumulated from previous samples. Multiplying a sample
  // index by an arbitrary measured fixed interval can stop one sample early.
  internal sealed class MovementWindow {
    private float elapsed;

    internal float Take(float duration, float deltaTime) {
      // Capped at the time left, so the taken intervals sum exactly to duration and are zero
      // afterwards.
      float interval = Math.Max(0f, Math.Min(deltaTime, duration - elapsed));
      elapsed += interval;
      return interval;
    }
  }
}
