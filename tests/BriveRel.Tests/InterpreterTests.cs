/*
 * Drives WorkflowInterpreter directly, with no host or stores. The Run helper keeps a history
 * list, replays it into state, asks for the next commands and records their events. Each test then
 * plays the part of workers and callers by adding completion, failure, timer and signal events.
 * The tests cover choice, parallel, loop, try/catch, cron and terminal states, and check that
 * replay refuses histories that contradict the state. Every event is stamped with one fixed
 * instant, so timer durations come out the same on every run.
 */
using BriveRel.Sdk.CSharp;

namespace BriveRel.Tests;

public class InterpreterTests
{
    /// <summary>
    /// 08:30 UTC; the cron test relies on the next 09:00 firing being 30 minutes away.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 2, 8, 30, 0, TimeSpan.Zero);

    /// <summary>A history under test: replays it and appends the events of the chosen commands, as a host's tick does.</summary>
    private sealed class Run(WorkflowDefinition def, string inputJson = "{}")
    {
        /// <summary>
        /// The history opens with the start event at revision 1, carrying the workflow input that
        /// choices and loops read before any activity has run.
        /// </summary>
        public List<HistoryEvent> History { get; } =
            [new WorkflowStartedEvent { Revision = 1, RecordedAt = At, InputJson = inputJson }];

        /// <summary>
        /// Replays the whole history on each read, so the state includes every event added since
        /// the last read.
        /// </summary>
        public InterpreterState State => WorkflowInterpreter.Replay(def, History.ToArray());

        /// <summary>
        /// Asks for the next commands without recording their events, so the history is left
        /// unchanged.
        /// </summary>
        public IReadOnlyList<WorkflowCommand> Next() => WorkflowInterpreter.EvaluateNextCommands(def, State);

        /// <summary>
        /// Renumbers each event so revisions run 1, 2, 3 without gaps. Callers pass Revision = 0,
        /// and `with` gives a copy carrying the real number; for example, the third event added to
        /// a two-event history gets 3.
        /// </summary>
        public void Add(HistoryEvent e) => History.Add(e with { Revision = History.Count + 1 });

        /// <summary>Evaluates, records the events of the commands, and returns the commands.</summary>
        public IReadOnlyList<WorkflowCommand> Step()
        {
            var commands = Next();
            // The step's commands are mapped to events together and appended in order, so the next
            // State read sees them.
            foreach (var e in WorkflowInterpreter.TryMapCommandsToEvents(commands, At).GetValue())
            {
                Add(e);
            }

            return commands;
        }

        /// <summary>
        /// A completion or failure is tied to its activity only by invocation id.
        /// </summary>
        public void Complete(ScheduleActivityCommand c, string output = "{}") =>
            Add(new ActivityCompletedEvent { Revision = 0, RecordedAt = At, InvocationId = c.InvocationId, OutputJson = output });

        public void Fail(ScheduleActivityCommand c) =>
            Add(new ActivityFailedEvent { Revision = 0, RecordedAt = At, InvocationId = c.InvocationId, ErrorCode = "E", ErrorMessage = "boom" });

        public ScheduleActivityCommand Schedules(string activity)
        {
            // Fails the test unless the step produced exactly one command and that command
            // schedules an activity. The schedule is already recorded, so the caller can complete
            // or fail it next.
            var command = Assert.IsType<ScheduleActivityCommand>(Assert.Single(Step()));
            Assert.Equal(activity, command.ActivityName);
            return command;
        }
    }

    [Fact]
    public void Choice_selects_the_case_whose_path_holds_then_runs_it_and_moves_on()
    {
        var run = new Run(Workflow.Define("c", 1).Sequence(s => s
            .Activity<Reserve>()
            .Choice(c => c.Case<Ship>("ship", "$.ship").Case<Pickup>("pickup", "$.pickup"))
            .Activity<Label>()).Build());

        // Reserve's output holds pickup but no ship, so only the pickup case's path holds.
        run.Complete(run.Schedules("Reserve"), "{\"pickup\":true}");
        // The selection is itself a recorded step, and replay then reports the chosen case in the
        // state.
        Assert.Equal("pickup", Assert.IsType<SelectChoiceCommand>(Assert.Single(run.Step())).CaseName);
        Assert.Equal("pickup", run.State.SelectedChoiceCase);
        run.Complete(run.Schedules("Pickup"));
        run.Complete(run.Schedules("Label"), "{\"done\":1}");

        // The workflow's output is the last activity's output.
        Assert.Equal("{\"done\":1}", Assert.IsType<CompleteWorkflowCommand>(Assert.Single(run.Step())).OutputJson);
        Assert.Equal(WorkflowInstanceStatus.Completed, run.State.Status);
    }

    [Fact]
    public void Parallel_forks_every_branch_and_joins_when_all_completed()
    {
        var run = new Run(Workflow.Define("p", 1).Sequence(s => s
            .Parallel(p => p.Activity<Pack>().Activity<Label>())
            .Activity<Ship>()).Build());

        // One step yields the fork first and then one schedule per branch, in branch order.
        var commands = run.Step();
        Assert.IsType<ForkParallelCommand>(commands[0]);
        var branches = commands.Skip(1).Cast<ScheduleActivityCommand>().ToList();
        Assert.Equal(["Pack", "Label"], branches.Select(b => b.ActivityName));

        // Completing only the second branch leaves the join waiting on the first.
        run.Complete(branches[1]);
        Assert.Equal("waiting", Assert.Single(run.Next()).NodeRef);
        run.Complete(branches[0]);
        var join = Assert.IsType<JoinParallelCommand>(Assert.Single(run.Step()));
        // The join carries the same fork id, and recording it clears the active fork.
        Assert.Equal(commands.OfType<ForkParallelCommand>().Single().ForkId, join.ForkId);
        Assert.Null(run.State.ActiveForkId);

        run.Complete(run.Schedules("Ship"));
        Assert.IsType<CompleteWorkflowCommand>(Assert.Single(run.Next()));
    }

    [Fact]
    public void Loop_repeats_its_body_while_the_path_holds_then_continues_after_it()
    {
        var run = new Run(Workflow.Define("l", 1).Sequence(s => s
            .Activity<Reserve>()
            .Loop(5, "$.more", b => b.Activity<Poll>())
            .Activity<Ship>()).Build());

        // The loop's path is checked on entry against the latest output. more is true, so the body
        // starts without an iteration record.
        run.Complete(run.Schedules("Reserve"), "{\"more\":true}");
        run.Complete(run.Schedules("Poll"), "{\"more\":true}");
        // After each pass the path is checked again against the body's output; iteration 1 with
        // Continue true starts a second pass.
        var first = Assert.IsType<RecordLoopIterationCommand>(Assert.Single(run.Step()));
        Assert.Equal((1, true), (first.Iteration, first.Continue));
        run.Complete(run.Schedules("Poll"), "{\"more\":false}");
        var second = Assert.IsType<RecordLoopIterationCommand>(Assert.Single(run.Step()));
        // Poll now reports more as false, so iteration 2 ends the loop even though the cap is 5.
        Assert.Equal((2, false), (second.Iteration, second.Continue));

        run.Complete(run.Schedules("Ship"));
        Assert.IsType<CompleteWorkflowCommand>(Assert.Single(run.Next()));
    }

    [Fact]
    public void Loop_stops_at_its_cap()
    {
        // With no path, only the cap of 2 decides: after the first pass Continue is true, and
        // after the second it is false and Ship follows.
        var run = new Run(Workflow.Define("l", 1).Sequence(s => s.Loop(2, b => b.Activity<Poll>()).Activity<Ship>()).Build());

        run.Complete(run.Schedules("Poll"));
        Assert.True(Assert.IsType<RecordLoopIterationCommand>(Assert.Single(run.Step())).Continue);
        run.Complete(run.Schedules("Poll"));
        Assert.False(Assert.IsType<RecordLoopIterationCommand>(Assert.Single(run.Step())).Continue);

        run.Schedules("Ship");
    }

    [Fact]
    public void A_second_choice_and_a_second_loop_decide_afresh()
    {
        var run = new Run(Workflow.Define("twice", 1).Sequence(s => s
            .Choice(c => c.Case<Ship>("ship", "$.ship").Case<Pickup>("pickup", "$.pickup"))
            .Loop(1, b => b.Activity<Poll>())
            .Choice(c => c.Case<Ship>("ship", "$.ship").Case<Pickup>("pickup", "$.pickup"))
            .Loop(1, b => b.Activity<Poll>())).Build(), "{\"ship\":true}");

        // The first choice reads the workflow input, where ship is true. Its selection is recorded
        // and the returned commands are ignored.
        run.Step();
        run.Complete(run.Schedules("Ship"), "{\"pickup\":true}");
        // Poll's output sets ship to false and pickup to true, and the cap of 1 ends the loop
        // after one pass.
        run.Complete(run.Schedules("Poll"), "{\"ship\":false,\"pickup\":true}");
        Assert.False(Assert.IsType<RecordLoopIterationCommand>(Assert.Single(run.Step())).Continue);
        // The second choice is decided from the latest output, not from the first choice's
        // selection.
        Assert.Equal("pickup", Assert.IsType<SelectChoiceCommand>(Assert.Single(run.Step())).CaseName);
        run.Complete(run.Schedules("Pickup"));

        // The second loop runs its body again although the first loop reached its cap, so the
        // count starts over for each loop.
        run.Schedules("Poll");
    }

    /// <summary>
    /// Each row gives the body kind, the activity that fails (empty for none) and the expected
    /// trace. Activities appear by name, loop records as iterN followed by + to go on or - to stop,
    /// choices by case name, and the final completion as "done". For example, in "loop false at
    /// start" Poll's output has no more, so the loop records iteration 0 as stopping and Ship
    /// follows without Pack.
    /// </summary>
    public static TheoryData<string, string, string> NestedBodies => new()
    {
        { "loop of three steps", "", "Poll, timer, signal, iter1+, Poll, timer, signal, iter2-, Ship, done" },
        { "choice in loop", "", "Poll, a, Pack, iter1+, b, Gift, iter2-, Ship, done" },
        { "loop false at start", "", "Poll, iter0-, Ship, done" },
        { "try of two steps", "", "Risky, Label, Ship, done" },
        { "try of two steps", "Label", "Risky, Label, Fallback, Alert, Ship, done" },
        { "second try after a catch", "Risky", "Risky, Fallback, Label, Ship, done" },
        { "parallel in try", "Pack", "fork, Label, Pack, Fallback, Ship, done" },
        { "try first in loop", "Risky", "Risky, Fallback, Label, iter1+, Risky, Fallback, Label, iter2-, Ship, done" },
        { "loop after a catch that left a loop", "Gift", "Poll, a, Pack, iter1+, b, Gift, Fallback, Label, iter1+, Label, iter2-, Ship, done" },
    };

    /// <summary>Every step of a loop, try or catch body runs before the sequence moves on; each iteration chooses afresh; a catch leaves the fork or loop its try was in.</summary>
    [Theory]
    [MemberData(nameof(NestedBodies))]
    public void Loop_try_and_catch_bodies_run_every_step(string kind, string fails, string expected)
    {
        // Each kind builds a sequence that ends in Ship. "second try after a catch" has no arm of
        // its own and takes the last arm, two try/catch blocks in a row.
        var run = new Run(Workflow.Define("n", 1).Sequence(s => (kind switch
        {
            "loop of three steps" => s.Loop(2, b => b.Activity<Poll>().Timer(TimeSpan.FromSeconds(1)).Signal("go")),
            "choice in loop" => s.Activity<Poll>().Loop(2, b => b.Choice(c => c.Case<Pack>("a", "$.a").Case<Gift>("b", "$.b"))),
            "loop false at start" => s.Activity<Poll>().Loop(2, "$.more", b => b.Activity<Pack>()),
            "try of two steps" => s.TryCatch(t => t.Activity<Risky>().Activity<Label>(), c => c.Activity<Fallback>().Activity<Alert>()),
            "parallel in try" => s.TryCatch(t => t.Parallel(p => p.Activity<Label>().Activity<Pack>()), c => c.Activity<Fallback>()),
            "try first in loop" => s.Loop(2, b => b.TryCatch(t => t.Activity<Risky>(), c => c.Activity<Fallback>()).Activity<Label>()),
            "loop after a catch that left a loop" => s.Activity<Poll>().TryCatch(t => t.Loop(2, b => b.Choice(c => c.Case<Pack>("a", "$.a").Case<Gift>("b", "$.b"))), c => c.Activity<Fallback>()).Loop(2, b => b.Activity<Label>()),
            _ => s.TryCatch(t => t.Activity<Risky>(), c => c.Activity<Fallback>()).TryCatch(t => t.Activity<Label>(), c => c.Activity<Alert>()),
        }).Activity<Ship>()).Build());

        var trace = new List<string>();
        // Steps until the instance completes, at most 20 times; a fork's branches are handled in turn.
        foreach (var command in Enumerable.Range(0, 20).TakeWhile(_ => run.State.Status != WorkflowInstanceStatus.Completed).SelectMany(_ => run.Step()))
        {
            trace.Add(command switch
            {
                ScheduleActivityCommand a => a.ActivityName,
                RecordLoopIterationCommand l => $"iter{l.Iteration}{(l.Continue ? "+" : "-")}",
                SelectChoiceCommand c => c.CaseName,
                ForkParallelCommand => "fork",
                StartTimerCommand => "timer",
                WaitForSignalCommand => "signal",
                _ => command.NodeRef,
            });
            // Answers each command before the next Step runs, since SelectMany calls Step lazily,
            // only once the previous commands are consumed. The chosen activity fails, other
            // activities complete, timers fire and signals arrive.
            switch (command)
            {
                case ScheduleActivityCommand a when a.ActivityName == fails: run.Fail(a); break;
                // Poll's output makes case a hold and Pack's makes case b hold. Everything else
                // returns an empty object, so a path such as $.more is absent and counts as false.
                case ScheduleActivityCommand a: run.Complete(a, a.ActivityName switch { "Poll" => "{\"a\":true}", "Pack" => "{\"b\":true}", _ => "{}" }); break;
                // The fired event names the same timer id the command started.
                case StartTimerCommand t: run.Add(new TimerFiredEvent { Revision = 0, RecordedAt = At, TimerId = t.TimerId }); break;
                case WaitForSignalCommand w: run.Add(new SignalReceivedEvent { Revision = 0, RecordedAt = At, SignalName = w.SignalName, PayloadJson = "{}" }); break;
            }
        }

        Assert.Equal(expected, string.Join(", ", trace));
    }

    [Fact]
    public void A_failure_inside_try_runs_the_catch_and_one_outside_fails_the_instance()
    {
        var run = new Run(Workflow.Define("t", 1).Sequence(s => s
            .Activity<Reserve>()
            .TryCatch(t => t.Activity<Risky>(), c => c.Activity<Fallback>())
            .Activity<Ship>()).Build());

        run.Complete(run.Schedules("Reserve"));
        // Risky fails inside the try, so the instance keeps running and the state marks it as
        // inside the catch.
        run.Fail(run.Schedules("Risky"));
        Assert.Equal((WorkflowInstanceStatus.Running, true), (run.State.Status, run.State.InCatch));
        run.Complete(run.Schedules("Fallback"));
        // Ship is outside the try, so its failure fails the whole instance.
        run.Fail(run.Schedules("Ship"));

        Assert.Equal(WorkflowInstanceStatus.Failed, run.State.Status);
        // Once the instance has failed, evaluation yields only the terminal marker.
        Assert.Equal("terminal", Assert.Single(run.Next()).NodeRef);
    }

    [Fact]
    public void Choice_without_a_matching_case_or_default_fails_the_workflow()
    {
        var run = new Run(Workflow.Define("c", 1).Sequence(s => s
            .Choice(c => c.Case<Ship>("ship", "$.ship"))).Build(), "{\"ship\":false}");

        // ship is false and there is no default, so evaluation returns a failure command instead
        // of throwing.
        var fail = Assert.IsType<FailWorkflowCommand>(Assert.Single(run.Next()));

        Assert.Equal(BriveRelErrors.InterpreterInvariant, fail.ErrorCode);
    }

    [Fact]
    public void Nothing_is_chosen_before_start_while_waiting_or_after_the_end()
    {
        var def = Workflow.Define("s", 1).Sequence(s => s.Signal("go").Activity<Ship>()).Build();
        // Before any start event the empty state yields a pending marker.
        Assert.Equal("pending", WorkflowInterpreter.EvaluateNextCommand(def, InterpreterState.Empty).NodeRef);

        var run = new Run(def);
        Assert.Equal("go", Assert.IsType<WaitForSignalCommand>(Assert.Single(run.Step())).SignalName);
        // While the signal is outstanding, evaluation only reports waiting.
        Assert.Equal("waiting", Assert.Single(run.Next()).NodeRef);
        run.Add(new SignalReceivedEvent { Revision = 0, RecordedAt = At, SignalName = "go", PayloadJson = "{\"x\":1}" });
        var ship = run.Schedules("Ship");
        // The signal's payload becomes the input of the next activity.
        Assert.Equal("{\"x\":1}", ship.InputJson);
        run.Complete(ship);
        run.Step();

        Assert.Equal("terminal", Assert.Single(run.Next()).NodeRef);
    }

    [Fact]
    public void A_cron_wait_becomes_a_timer_stamped_with_the_delay_to_the_next_firing()
    {
        var run = new Run(Workflow.Define("cron", 1).Sequence(s => s.Cron("0 9 * * *")).Build());

        var timer = Assert.IsType<StartTimerCommand>(Assert.Single(run.Next()));
        var started = Assert.IsType<TimerStartedEvent>(Assert.Single(WorkflowInterpreter.TryMapCommandToEvents(timer, At).GetValue()));
        // From 08:30 to the next 09:00 firing, the timer lasts 30 minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), started.Duration);

        var bad = new Run(Workflow.Define("cron", 1).Sequence(s => s.Cron("0 9 *")).Build());
        // A three-field expression passes Build but fails when evaluated, as a failure command
        // with InvalidDefinition.
        Assert.Equal(BriveRelErrors.InvalidDefinition, Assert.IsType<FailWorkflowCommand>(Assert.Single(bad.Next())).ErrorCode);
    }

    public static TheoryData<string> BadHistories => ["unknown invocation", "second start", "after the end", "other signal"];

    [Theory]
    [MemberData(nameof(BadHistories))]
    public void Replay_refuses_a_history_that_contradicts_the_state(string kind)
    {
        var def = Workflow.Define("r", 1).Sequence(s => s.Signal("go")).Build();
        var run = new Run(def);
        // Records the wait for signal "go", so each bad event lands on an instance waiting for
        // that signal.
        run.Step();
        // Each case contradicts the state: a completion for an invocation never scheduled, a
        // second start, a signal with another name, or a cancel after the instance has already
        // ended.
        HistoryEvent bad = kind switch
        {
            "unknown invocation" => new ActivityCompletedEvent { Revision = 0, RecordedAt = At, InvocationId = "nope", OutputJson = "{}" },
            "second start" => new WorkflowStartedEvent { Revision = 0, RecordedAt = At, InputJson = "{}" },
            "after the end" => new WorkflowCanceledEvent { Revision = 0, RecordedAt = At, Reason = "x" },
            _ => new SignalReceivedEvent { Revision = 0, RecordedAt = At, SignalName = "other", PayloadJson = "{}" },
        };
        // The "after the end" case needs a first cancel to end the instance before the bad one
        // arrives.
        if (kind == "after the end")
        {
            run.Add(new WorkflowCanceledEvent { Revision = 0, RecordedAt = At, Reason = "first" });
        }

        run.Add(bad);

        // TryReplay reports the contradiction as an InterpreterInvariant error instead of
        // returning a state.
        Assert.True(WorkflowInterpreter.TryReplay(def, run.History.ToArray()).IsError(out var error));
        Assert.Equal(BriveRelErrors.InterpreterInvariant, error.Code);
    }
}
