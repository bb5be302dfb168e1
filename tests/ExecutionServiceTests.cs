/*
 * Runs the simulated execution service from start to end on a Bench. Ready plugs SN1 and builds
 * the service over that instrument's engine. NewSession builds a session on SN1 with a given
 * number of new steps. Record turns every execution event and run-log entry into a string, kept in
 * the order they arrive. The tests cover the pre-execution checks, the event order of a full run,
 * a step order passed to prepare, pausing, aborting, user actions, and a failed connection. The
 * run raises its events after ExecuteSession returns, so each test waits with Bench.Until before
 * it checks the recorded sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Stubs;
using Xunit;

namespace Brimerel.MIP.Tests
{
    public class ExecutionServiceTests
    {
        [Fact]
        public void PreExecutionChecksPassOnTheConnectedInstrumentAndListWhatFails()
        {
            using (var bench = new Bench())
            {
                var execution = Ready(bench);
                IList<PreExecutionInformation> information;

                // A one-step session on the connected SN1 passes and reports nothing.
                Assert.True(execution.RunPreExecutionChecks(NewSession(bench, 1), null, out information));
                Assert.Empty(information);

                var other = NewSession(bench, 1);
                // Only the instrument changes here, so the single message that fails names X9.
                other.Instrument = new Instrument { SerialNumber = "X9" };
                Assert.False(execution.RunPreExecutionChecks(other, null, out information));
                Assert.Equal(new[] { "The session's instrument X9 is not the connected instrument." }, information.Select(i => i.Message));

                // A protocol with zero steps fails with only the no-step message.
                Assert.False(execution.RunPreExecutionChecks(NewSession(bench, 0), null, out information));
                Assert.Equal(new[] { "The protocol has no step." }, information.Select(i => i.Message));

                // After SN1's connection is closed, the only reported failure is the lost
                // connection.
                bench.Service.CloseConnection("SN1", true);
                Assert.False(execution.RunPreExecutionChecks(NewSession(bench, 1), null, out information));
                Assert.Equal(new[] { "The instrument is not connected." }, information.Select(i => i.Message));
            }
        }

        [Fact]
        public async Task SessionRunsOnTheSimulatedInstrumentAndItsEventsReachTheCaller()
        {
            using (var bench = new Bench())
            {
                var execution = Ready(bench);
                var session = NewSession(bench, 2);
                var logs = new List<ExecutionLog>();
                var events = Record(execution, session, logs);

                Assert.True(await execution.ExecuteSessionPrepare(session));
                Assert.True(execution.ExecuteSession(session));
                Assert.True(execution.IsEngineExecuting());

                Bench.Until(() => events.Contains("AllDataSaved"));
                // Each step gives StepStarted, a started and a measured run-log entry, one
                // Response and then StepEnded. After all steps come SessionExecuted and then
                // AllDataSaved.
                Assert.Equal(new[]
                {
                    "StepStarted S1", "RunLog Step 1 started.", "RunLog Step 1 measured.", "Response", "StepEnded S1",
                    "StepStarted S2", "RunLog Step 2 started.", "RunLog Step 2 measured.", "Response", "StepEnded S2",
                    "SessionExecuted", "AllDataSaved"
                }, events);
                Assert.False(execution.IsEngineExecuting());
                // The session's version is the PlatformVersion "2.1" that Ready passed in.
                Assert.Equal("2.1", session.Version);

                // A step notification leaves the step id unset; other entries carry theirs.
                Assert.Null(logs[0].StepId);
                Assert.Equal((int)MessageType.StepNotification, logs[0].MessageType);
                // logs[1] is the "Step 1 measured." entry.
                Assert.Equal(session.Protocol.ProtocolSteps[0].Id, logs[1].StepId);
                Assert.Equal((int)MessageType.Info, logs[1].MessageType);
                // Every entry carries the very same User instance as the session.
                Assert.All(logs, l => Assert.Same(session.User, l.User));
            }
        }

        [Fact]
        public async Task PrepareWithAStepOrderRunsTheStepsInThatOrder()
        {
            using (var bench = new Bench())
            {
                var execution = Ready(bench);
                var session = NewSession(bench, 2);
                var steps = session.Protocol.ProtocolSteps.ToList();
                var events = Record(execution, session, new List<ExecutionLog>());

                // The ids are given as S2 then S1. Record named the steps in their original order,
                // so S2 is expected to start first.
                Assert.True(await execution.ExecuteSessionPrepare(session, new List<Guid> { steps[1].Id, steps[0].Id }));
                execution.ExecuteSession(session);

                Bench.Until(() => events.Contains("AllDataSaved"));
                Assert.Equal(new[] { "StepStarted S2", "StepStarted S1" }, events.Where(e => e.StartsWith("StepStarted")));
            }
        }

        [Fact]
        public async Task PauseHoldsTheRunAndAbortEndsIt()
        {
            using (var bench = new Bench())
            {
                var execution = Ready(bench);
                var engine = bench.Creator.GetEngine("SN1");
                var session = NewSession(bench, 3);
                var steps = session.Protocol.ProtocolSteps;
                var logs = new List<ExecutionLog>();
                var events = Record(execution, session, logs);
                // This handler pauses the run when S1 starts and aborts at once when any other
                // step starts.
                execution.StepStarted += (s, e) =>
                {
                    if (e.StepId == steps[0].Id)
                    {
                        execution.Pause(true);
                    }
                    else
                    {
                        execution.Abort(AbortType.AbortNowNoActions);
                    }
                };
                await execution.ExecuteSessionPrepare(session);
                execution.ExecuteSession(session);

                Bench.Until(() => events.Contains("StepEnded S1"));
                // The 150 ms wait gives S2 time to start if the pause did not hold, which makes
                // the next assertion meaningful.
                Thread.Sleep(150);
                Assert.DoesNotContain("StepStarted S2", events);
                Assert.Equal(steps[0].Id, execution.GetCurrentStepId());
                Assert.True(execution.HasPause());
                Assert.Equal("SN1", execution.SerialNumber());
                var answer = new UserAnswer();
                execution.HandleUserAction(answer);
                // The user action reaches the engine as the same instance.
                Assert.Same(answer, engine.LastUserAction);

                execution.Pause(false);
                Bench.Until(() => events.Contains("AllDataSaved"));
                // Skip(5) drops S1's five events. S2 is aborted before it is measured, so no
                // Response or SessionExecuted follows; the run ends with the abort log,
                // SessionAborted and AllDataSaved.
                Assert.Equal(new[] { "StepStarted S2", "RunLog Step 2 started.", "RunLog Run aborted.", "SessionAborted", "AllDataSaved" }, events.Skip(5));
                Assert.False(execution.IsEngineExecuting());
                Assert.False(engine.TakingCommands());
                var aborted = logs.Last();
                // The last log entry is the abort, with severity 2, Error type and no step id.
                Assert.Equal(2, aborted.Severity);
                Assert.Equal((int)MessageType.Error, aborted.MessageType);
                Assert.Null(aborted.StepId);
            }
        }

        [Fact]
        public async Task FailedConnectionRaisesExecutionErrorAndPrepareGivesFalse()
        {
            using (var bench = new Bench())
            {
                var execution = Ready(bench);
                var errors = new List<string>();
                execution.ExecutionError += (s, e) => errors.Add(e.ErrorMessage);
                // Pull removes SN1 and marks its engine as unplugged, so the connection made in
                // prepare fails.
                bench.Poller.Pull("SN1");

                Assert.False(await execution.ExecuteSessionPrepare(NewSession(bench, 1)));
                // The failure is raised once through ExecutionError, with this message.
                Assert.Equal(new[] { "Could not initialize connection" }, errors);
            }
        }

        /// <summary>
        /// Plugs SN1 in and builds the plug-in's execution service on its engine.
        /// </summary>
        private static ExecutionService Ready(Bench bench)
        {
            bench.Plug("SN1");
            // The PlatformVersion given here is the value that a run writes into session.Version.
            return new SimulatedExecutionService(bench.Service.GetExistingEngine("SN1"), bench.Store.Log, bench.Store.Publisher, bench.Store.Authorization, new ApplicationInformation { PlatformVersion = "2.1" });
        }

        private static Session NewSession(Bench bench, int steps)
        {
            // The instrument comes from the same service as the connected engine, so the
            // instrument check passes.
            var session = new Session { Id = Guid.NewGuid(), User = bench.Store.User, Instrument = bench.Service.GetInstrument("SN1"), Protocol = new Protocol { Id = Guid.NewGuid() } };
            for (var i = 0; i < steps; i++)
            {
                session.Protocol.AddStep(new ProtocolStep { Id = Guid.NewGuid() });
            }

            return session;
        }

        /// <summary>
        /// Records the run's events in order, naming the steps S1, S2... as the session first held them.
        /// </summary>
        private static List<string> Record(ExecutionService execution, Session session, List<ExecutionLog> logs)
        {
            // The ids are captured before the run, so step names stay fixed even if prepare
            // reorders the steps.
            var ids = session.Protocol.ProtocolSteps.Select(s => s.Id).ToList();
            var events = new List<string>();
            Action<string> add = e =>
            {
                // Handlers may be called at the same time, so the lock keeps the list writes from
                // interleaving.
                lock (events)
                {
                    events.Add(e);
                }
            };
            // An id that is not in the list gives IndexOf -1, which is named "S0".
            execution.StepStarted += (s, e) => add("StepStarted S" + (ids.IndexOf(e.StepId) + 1));
            execution.StepEnded += (s, e) => add("StepEnded S" + (ids.IndexOf(e.StepId) + 1));
            execution.NewResponse += (s, e) => add("Response");
            execution.SessionExecuted += (s, e) => add("SessionExecuted");
            execution.SessionAborted += (s, e) => add("SessionAborted");
            execution.AllDataSaved += (s, e) => add("AllDataSaved");
            // Each run-log entry is kept whole for the field checks and also recorded as a string,
            // so its place among the events can be asserted.
            execution.RunLogDatas.Subscribe(l =>
            {
                logs.Add(l);
                add("RunLog " + l.Message);
            });
            return events;
        }

        /// <summary>
        /// An empty package is enough, because the test checks only that the same instance reaches
        /// the engine.
        /// </summary>
        private class UserAnswer : IUserActionPackage
        {
        }
    }
}
