using System.Linq;

namespace Busted.Core;

// How a protection gap stops being reported as one long stretch.
public sealed record GapRules(
    double Tolerance = 150,
    double StartupGrace = 600,
    double UpdateGrace = 900,
    double ReportAfter = 1200);

public static class GapClassifier
{
    // Stretches covering every second from the first to the last mark. A gap
    // breaks the run when telemetry stopped for a while, the host re-started,
    // or the device was powered off.
    public static List<Stretch> Classify(
        IEnumerable<AliveMark> marks,
        PowerEvidence evidence,
        GapRules rules = null)
    {
        rules ??= new GapRules();
        var ordered = marks.OrderBy(m => m.At).ToList();
        var result = new List<Stretch>();

        for (var i = 0; i + 1 < ordered.Count; i++)
        {
            var a = ordered[i];
            var b = ordered[i + 1];
            // Marks with the same time add nothing, so a zero-length stretch is never made.
            if (b.At <= a.At)
            {
                continue;
            }

            // Marks at most Tolerance apart, 150 seconds by default, on the same boot count as one
            // running stretch, classified by the earlier mark.
            if (b.At - a.At <= rules.Tolerance && a.Boot == b.Boot)
            {
                result.Add(new Stretch(a.At, b.At, Running(a)));
                continue;
            }

            result.AddRange(Gap(a, b, evidence, rules));
        }

        return Merge(result);
    }

    // What gets reported: a stretch that ran unprotected for at least
    // ReportAfter without a recorded off period or boot.
    public static List<Stretch> Reportable(IEnumerable<Stretch> stretches, GapRules rules = null)
    {
        rules ??= new GapRules();
        var result = new List<Stretch>();
        foreach (var s in stretches)
        {
            if (s.Kind is not (StretchKind.UnprotectedInUse or StretchKind.UnexplainedAwake))
            {
                continue;
            }

            // Touching stretches of the two reportable kinds join even when their kinds differ;
            // the joined one becomes Mixed.
            if (result.Count > 0 && result[^1].End == s.Start)
            {
                var prev = result[^1];
                result[^1] = new Stretch(prev.Start, s.End, prev.Kind == s.Kind ? s.Kind : StretchKind.Mixed);
            }
            else
            {
                result.Add(s);
            }
        }

        // The threshold applies to the joined length, so two touching 700-second pieces are
        // reported, 1400 against 1200.
        return result.Where(s => s.Seconds >= rules.ReportAfter).ToList();
    }

    private static StretchKind Running(AliveMark m) =>
        m.Protecting ? StretchKind.Protected : m.InUse ? StretchKind.UnprotectedInUse : StretchKind.UnprotectedIdle;

    private static List<Stretch> Gap(AliveMark a, AliveMark b, PowerEvidence evidence, GapRules rules)
    {
        var result = new List<Stretch>();
        if (a.Boot != b.Boot)
        {
            // The host restarted in between. Time up to a recorded shutdown is
            // awake time; from there to the boot the device was off, or waiting
            // for the boot that finishes an update; a short grace after the
            // boot is startup; only what follows is awake time the host must
            // account for.
            var boots = evidence.Boots.Where(t => t > a.At && t <= b.At).ToList();
            // With several boots in the gap, the last one decides; with none recorded, the later
            // mark's time stands in for it, so no Starting stretch follows.
            var boot = boots.Count > 0 ? boots.Max() : b.At;
            var offs = evidence.Shutdowns.Where(t => t > a.At && t <= boot).ToList();
            double? off = offs.Count > 0 ? offs.Max() : null;

            var runsFrom = a.At;
            // Awake time before a shutdown is counted only if the earlier mark did not already say
            // the device was going off, and only if it exceeds Tolerance.
            if (off is { } offAt && a.Note is not (MarkNote.Off or MarkNote.ShuttingDown) && offAt - a.At > rules.Tolerance)
            {
                result.AddRange(Awake(a.At, offAt, a.Note, evidence, rules));
                runsFrom = offAt;
            }

            if (boot > runsFrom)
            {
                // An update may take UpdateGrace plus StartupGrace, 1500 seconds by default, from
                // the last mark to the boot before the wait counts as plain PoweredOff.
                var kind = a.Note == MarkNote.Updating && boot - a.At <= rules.UpdateGrace + rules.StartupGrace
                    ? StretchKind.AwaitingBoot
                    : StretchKind.PoweredOff;
                result.Add(new Stretch(runsFrom, boot, kind));
            }

            if (b.At > boot)
            {
                // Startup is capped at StartupGrace after the boot; with a boot at 1000 and the
                // next mark at 1300, all 300 seconds are Starting.
                var bootedUntil = Math.Min(b.At, boot + rules.StartupGrace);
                result.Add(new Stretch(boot, bootedUntil, StretchKind.Starting));
                if (b.At > bootedUntil)
                {
                    result.AddRange(Awake(bootedUntil, b.At, MarkNote.None, evidence, rules));
                }
            }

            return result;
        }

        return Awake(a.At, b.At, a.Note, evidence, rules);
    }

    private static List<Stretch> Awake(double start, double end, MarkNote note, PowerEvidence evidence, GapRules rules)
    {
        // Sleeps are clipped to the gap and dropped when nothing is left, so one sleep that runs
        // past either end only covers the gap's part.
        var sleeps = evidence.Sleeps
            .Select(s => new Interval(Math.Max(s.Start, start), Math.Min(s.End, end)))
            .Where(s => s.End > s.Start)
            .OrderBy(s => s.Start)
            .ToList();

        // Evidence with nothing in it says nothing: no record overrides the
        // answer given at the time. A recorded sleep is always believed, even
        // when it only covers part of the stop.
        if (sleeps.Count == 0 && note == MarkNote.Asleep)
        {
            return [new Stretch(start, end, StretchKind.Asleep)];
        }

        var result = new List<Stretch>();
        var cursor = start;
        // The update allowance is shared across every awake piece between sleeps, not renewed
        // after each sleep.
        var updateLeft = note == MarkNote.Updating ? rules.UpdateGrace : 0;

        void Classify(double from, double to)
        {
            if (to <= from)
            {
                return;
            }

            if (updateLeft > 0)
            {
                var done = Math.Min(to, from + updateLeft);
                result.Add(new Stretch(from, done, StretchKind.Updating));
                updateLeft -= done - from;
                from = done;
            }

            if (to <= from)
            {
                return;
            }

            // Without activity records there is no way to tell idle from use, so the whole awake
            // piece counts as unexplained.
            if (evidence.Activity is null)
            {
                result.Add(new Stretch(from, to, StretchKind.UnexplainedAwake));
                return;
            }

            var at = from;
            // Activity intervals are assumed not to overlap one another; the cursor only moves
            // forward, so overlapped parts are counted once.
            foreach (var iv in evidence.Activity.OrderBy(a => a.Start))
            {
                if (iv.End <= at || iv.Start >= to)
                {
                    continue;
                }

                var s = Math.Max(iv.Start, at);
                var e = Math.Min(iv.End, to);
                if (s > at)
                {
                    result.Add(new Stretch(at, s, StretchKind.AwakeIdle));
                }

                result.Add(new Stretch(s, e, StretchKind.UnexplainedAwake));
                at = e;
            }

            if (to > at)
            {
                result.Add(new Stretch(at, to, StretchKind.AwakeIdle));
            }
        }

        foreach (var sleep in sleeps)
        {
            if (sleep.Start > cursor)
            {
                Classify(cursor, sleep.Start);
            }

            // Sleeps may overlap; the start is moved up to the cursor so no time is counted as
            // asleep twice.
            var from = Math.Max(cursor, sleep.Start);
            if (sleep.End > from)
            {
                result.Add(new Stretch(from, sleep.End, StretchKind.Asleep));
            }

            cursor = Math.Max(cursor, sleep.End);
        }

        Classify(cursor, end);
        return result;
    }

    /// <summary>
    /// Joins touching stretches of one kind and drops empty ones; the input must already be in time
    /// order.
    /// </summary>
    private static List<Stretch> Merge(List<Stretch> stretches)
    {
        var merged = new List<Stretch>();
        foreach (var s in stretches)
        {
            if (s.End <= s.Start)
            {
                continue;
            }

            if (merged.Count > 0 && merged[^1].Kind == s.Kind && merged[^1].End == s.Start)
            {
                merged[^1] = new Stretch(merged[^1].Start, s.End, s.Kind);
            }
            else
            {
                merged.Add(s);
            }
        }

        return merged;
    }
}
