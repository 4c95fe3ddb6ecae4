/*
 * Counts consecutive hit ticks per target id with two dictionaries swapped each tick; Hit returns
 * true on every TicksPerRuin-th consecutive tick, then restarts that streak.
 */
using System.Collections.Generic;

namespace FendaRel;

sealed class LaserRuinCounter
{
    Dictionary<int, int> previous = new();
    Dictionary<int, int> current = new();

    internal void BeginTick()
    {
        var retired = previous;
        previous = current;
        current = retired;
        current.Clear();
    }

    internal bool Hit(int target)
    {
        if (current.ContainsKey(target)) return false;
        int streak = previous.TryGetValue(target, out int ticks) ? ticks + 1 : 1;
        bool apply = streak >= FalseSonBalance.TicksPerRuin;
        current[target] = apply ? 0 : streak;
        return apply;
    }
}
