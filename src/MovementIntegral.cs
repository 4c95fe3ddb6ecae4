/*
 * Precomputes the running area under a curve over [0, 1] using 1024 trapezoids, then returns the
 * area up to a clamped time by linear interpolation.
 */
using System;

namespace FendaRel {
  internal sealed class MovementIntegral {
    private readonly float[] area = new float[1025];

    internal MovementIntegral(Func<float, float> curve) {
      float previous = curve(0f);
      for (int i = 1; i < area.Length; i++) {
        float value = curve(i / 1024f);
        area[i] = area[i - 1] + (previous + value) / 2048f;
        previous = value;
      }
    }

    internal float At(float time) {
      float index = Math.Max(0f, Math.Min(1f, time)) * 1024f;
      int low = Math.Min(1023, (int)index);
      return area[low] + (area[low + 1] - area[low]) * (index - low);
    }
  }
}
