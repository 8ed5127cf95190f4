using Busted.Core;

namespace Busted.Tests.Core;

public class GapTests
{
    /// <summary>
    /// No sleeps, boots or shutdowns.
    /// </summary>
    static readonly PowerEvidence None = new([], [], []);

    [Fact]
    public void RunningMarksMakeOneStretchByTheirProtection()
    {
        var marks = new[] { new AliveMark(0, "b1", true, true), new AliveMark(60, "b1", true, true),
                            new AliveMark(120, "b1", false, true), new AliveMark(180, "b1", false, false) };
        // Each stretch takes its kind from the mark that opens it; the last mark only closes the
        // stretch before it.
        Assert.Equal([new Stretch(0, 120, StretchKind.Protected), new Stretch(120, 180, StretchKind.UnprotectedInUse)],
            GapClassifier.Classify(marks, None));
    }

    [Fact]
    public void AGapAcrossABootIsAwakeThenOffThenStarting()
    {
        // A different boot id means a restart between the two marks.
        var marks = new[] { new AliveMark(0, "b1", true, true), new AliveMark(3000, "b2", true, true) };
        var evidence = new PowerEvidence([], Boots: [2000], Shutdowns: [1000]);
        // The 600 seconds after the boot (2000 to 2600) count as starting.
        Assert.Equal([
            new Stretch(0, 1000, StretchKind.UnexplainedAwake), new Stretch(1000, 2000, StretchKind.PoweredOff),
            new Stretch(2000, 2600, StretchKind.Starting), new Stretch(2600, 3000, StretchKind.UnexplainedAwake)],
            GapClassifier.Classify(marks, evidence));
        // A mark that said the PC was going off leaves no awake time before the shutdown.
        marks[0] = marks[0] with { Note = MarkNote.ShuttingDown };
        Assert.Equal(new Stretch(0, 2000, StretchKind.PoweredOff), GapClassifier.Classify(marks, evidence)[0]);
    }

    [Fact]
    public void AnUpdateWaitsForItsBootWithinTheGrace()
    {
        var marks = new[] { new AliveMark(0, "b1", true, true, MarkNote.Updating), new AliveMark(1200, "b2", true, true) };
        // The update covers the gap until the boot at 1000, then starting runs to the next mark.
        Assert.Equal([new Stretch(0, 1000, StretchKind.AwaitingBoot), new Stretch(1000, 1200, StretchKind.Starting)],
            GapClassifier.Classify(marks, new PowerEvidence([], [1000], [])));
        // With the next mark at 3000 and the boot at 1600, the update no longer explains the wait,
        // and the time is powered off.
        marks[1] = marks[1] with { At = 3000 };
        Assert.Equal(new Stretch(0, 1600, StretchKind.PoweredOff),
            GapClassifier.Classify(marks, new PowerEvidence([], [1600], []))[0]);
    }

    [Fact]
    public void SleepsAreBelievedAndAnAsleepNoteStandsWithoutEvidence()
    {
        var marks = new[] { new AliveMark(0, "b1", true, true), new AliveMark(1000, "b1", true, true) };
        Assert.Equal([
            new Stretch(0, 100, StretchKind.UnexplainedAwake), new Stretch(100, 900, StretchKind.Asleep),
            new Stretch(900, 1000, StretchKind.UnexplainedAwake)],
            GapClassifier.Classify(marks, new PowerEvidence([new Interval(100, 900)], [], [])));
        marks[0] = marks[0] with { Note = MarkNote.Asleep };
        Assert.Equal([new Stretch(0, 1000, StretchKind.Asleep)], GapClassifier.Classify(marks, None));
    }

    [Fact]
    public void ReportableJoinsTouchingKindsIntoMixedAndDropsShortOnes()
    {
        var stretches = new[] {
            new Stretch(0, 700, StretchKind.UnprotectedInUse), new Stretch(700, 1400, StretchKind.UnexplainedAwake),
            new Stretch(1400, 2000, StretchKind.Protected), new Stretch(2000, 2700, StretchKind.UnprotectedInUse) };
        // The first two stretches touch and make 1400 seconds of mixed. Protected time is never
        // reported, and the lone 700 seconds at 2000 is too short.
        Assert.Equal([new Stretch(0, 1400, StretchKind.Mixed)], GapClassifier.Reportable(stretches));
        Assert.Equal("mixed", StretchKind.Mixed.Name());
        Assert.Equal("awaiting_boot", StretchKind.AwaitingBoot.Name());
    }
}
