using System;
using System.Collections.Generic;
using System.Threading;

namespace BriveRel.Runtime.Internal;

/// <summary>
/// Four 256-slot wheels at second, minute, hour and day granularity; timers cascade toward the
/// second wheel as time advances.
/// </summary>
internal sealed class HierarchicalTimerWheel
{
    private const int WheelSize = 256;
    private const long SecondTicks = TimeSpan.TicksPerSecond;
    private const long MinuteTicks = TimeSpan.TicksPerMinute;
    private const long HourTicks = TimeSpan.TicksPerHour;
    private const long DayTicks = TimeSpan.TicksPerDay;

    private readonly List<PendingTimer>[] _secondWheel = CreateWheel();
    private readonly List<PendingTimer>[] _minuteWheel = CreateWheel();
    private readonly List<PendingTimer>[] _hourWheel = CreateWheel();
    private readonly List<PendingTimer>[] _dayWheel = CreateWheel();
    private readonly Lock _sync = new();
    private long _baseTicks;

    internal sealed class PendingTimer
    {
        internal PendingTimer(
            TenantId tenantId,
            WorkflowInstanceId instanceId,
            string timerId,
            DateTimeOffset deadline)
        {
            TenantId = tenantId;
            InstanceId = instanceId;
            TimerId = timerId;
            Deadline = deadline;
        }

        internal TenantId TenantId { get; }

        internal WorkflowInstanceId InstanceId { get; }

        internal string TimerId { get; }

        internal DateTimeOffset Deadline { get; }

        internal bool IsDue { get; set; }
    }

    internal void Arm(PendingTimer timer, DateTimeOffset now)
    {
        var deadlineTicks = timer.Deadline.UtcTicks;
        var nowTicks = now.UtcTicks;
        var remainingTicks = deadlineTicks - nowTicks;
        lock (_sync)
        {
            // The first call anchors slot numbering on a whole revolution of the second wheel; a
            // zero value means no call has anchored it yet.
            if (_baseTicks == 0)
            {
                _baseTicks = nowTicks - nowTicks % (SecondTicks * WheelSize);
            }

            // Timers already due go to the next second slot, flagged so the next sweep of that
            // slot returns them.
            if (remainingTicks <= 0)
            {
                timer.IsDue = true;
                _secondWheel[(int)(((nowTicks - _baseTicks) / SecondTicks + 1) % WheelSize)].Add(timer);
                return;
            }

            if (remainingTicks < SecondTicks * WheelSize)
            {
                // Slot is the elapsed seconds since base plus seconds remaining, wrapped; e.g. 300
                // s elapsed and 10 s left gives (300+10)%256 = 54.
                var slot = (int)(((nowTicks - _baseTicks) / SecondTicks + remainingTicks / SecondTicks) % WheelSize);
                _secondWheel[slot].Add(timer);
                return;
            }

            if (remainingTicks < MinuteTicks * WheelSize)
            {
                // Coarser wheels index by the absolute deadline, matching the cascade in Advance.
                var slot = (int)((deadlineTicks / MinuteTicks) % WheelSize);
                _minuteWheel[slot].Add(timer);
                return;
            }

            if (remainingTicks < HourTicks * WheelSize)
            {
                var slot = (int)((deadlineTicks / HourTicks) % WheelSize);
                _hourWheel[slot].Add(timer);
                return;
            }

            // Anything at or beyond 256 hours lands here; beyond 256 days the slot wraps and
            // shares a bucket with nearer timers.
            var daySlot = (int)((deadlineTicks / DayTicks) % WheelSize);
            _dayWheel[daySlot].Add(timer);
        }
    }

    internal IReadOnlyList<PendingTimer> Advance(DateTimeOffset now)
    {
        var due = new List<PendingTimer>();
        lock (_sync)
        {
            var nowTicks = now.UtcTicks;
            if (_baseTicks == 0)
            {
                _baseTicks = nowTicks - nowTicks % (SecondTicks * WheelSize);
            }

            // The buckets for the current day, hour and minute are cascaded down on every call,
            // coarsest first, so timers reach the second wheel before its slot is swept.
            PromoteWheel(_dayWheel, _hourWheel, DayTicks, nowTicks, due);
            PromoteWheel(_hourWheel, _minuteWheel, HourTicks, nowTicks, due);
            PromoteWheel(_minuteWheel, _secondWheel, MinuteTicks, nowTicks, due);

            // Only the single slot for the current second is swept, so Advance must be called at
            // least once per second or slots are skipped.
            var secondIndex = (int)(((nowTicks - _baseTicks) / SecondTicks) % WheelSize);
            PromoteDue(_secondWheel[secondIndex], due);
            // Timers in this slot not yet due move on to the next second's slot.
            _secondWheel[(secondIndex + 1) % WheelSize].AddRange(_secondWheel[secondIndex]);
            _secondWheel[secondIndex].Clear();
        }

        return due;
    }

    private static void PromoteDue(List<PendingTimer> bucket, List<PendingTimer> due)
    {
        // Walks backwards so RemoveAt does not shift unvisited entries.
        for (var i = bucket.Count - 1; i >= 0; i--)
        {
            var timer = bucket[i];
            // Compares against the live clock, not the now passed to Advance.
            if (timer.IsDue || timer.Deadline <= DateTimeOffset.UtcNow)
            {
                due.Add(timer);
                bucket.RemoveAt(i);
            }
        }
    }

    private static void PromoteWheel(
        List<PendingTimer>[] source,
        List<PendingTimer>[] target,
        long tickSize,
        long nowTicks,
        List<PendingTimer> due)
    {
        var index = (int)((nowTicks / tickSize) % WheelSize);
        var targetTicks = tickSize == DayTicks ? HourTicks : tickSize == HourTicks ? MinuteTicks : SecondTicks;
        foreach (var timer in source[index])
        {
            if (timer.Deadline <= DateTimeOffset.UtcNow)
            {
                due.Add(timer);
            }
            else
            {
                // Timers not yet due drop into the slot of their deadline on the finer wheel.
                target[(int)((timer.Deadline.UtcTicks / targetTicks) % WheelSize)].Add(timer);
            }
        }

        source[index].Clear();
    }

    private static List<PendingTimer>[] CreateWheel()
    {
        var wheel = new List<PendingTimer>[WheelSize];
        for (var i = 0; i < WheelSize; i++)
        {
            wheel[i] = new List<PendingTimer>();
        }

        return wheel;
    }
}
