/*
 * Covers host jobs that sit outside graph handling, mostly through a TestHost and its client
 * calls. Two small subclasses at the end override PlayerAppProcess and PlayerHostDynamo hooks to
 * reach states that a normal host does not enter. Console output is captured by swapping
 * Console.Out. Static state such as Analytics.ReportingAnalytics and the analytics host name is
 * restored in finally blocks, so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dynamo.Logging;
using Dynamo.Models;
using Xunit;

namespace DynamoPlayer.Tests
{
    /// <summary>
    /// The jobs that only the start joins: client registration, subscriptions, server info,
    /// health, analytics, the logger's forwarding and the host's action slot.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void RegistersAClientProcessAndTerminatesIt()
        {
            var host = new TestHost();
            // A child process that sleeps for 30 seconds supplies a live process id to register;
            // the finally block kills it if it is still running.
            var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            try
            {
                host.Call(c => c.PostRegisterClientAsync(new Body { ProcessId = child.Id }));
                // Registration marks the app process as Started.
                Assert.Equal(PlayerAppProcess.AppState.Started, host.Host.AppProcess.State);

                // Terminate ends the registered child within five seconds and sets the state back
                // to None.
                host.Host.AppProcess.Terminate();
                Assert.True(child.WaitForExit(5000));
                Assert.Equal(PlayerAppProcess.AppState.None, host.Host.AppProcess.State);

                // With no app process object, registration throws ApplicationException.
                host.Host.AppProcess = null;
                Assert.Throws<ApplicationException>(() => host.Call(c => c.PostRegisterClientAsync(new Body { ProcessId = child.Id })));
            }
            finally
            {
                if (!child.HasExited)
                {
                    child.Kill();
                }
            }
        }

        [Fact]
        public void PassesSubscriptionsOnAndAnswersServerInfoAndHealth()
        {
            var host = new TestHost();
            var added = new List<WebhookSubscription>();
            host.Host.SubscriberAdded += (s, e) => added.Add(e);
            var subscription = new WebhookSubscription { Url = "http://localhost/hook", Events = new List<string> { "DocumentName" } };
            host.Call(c => c.PostSubscribeAsync(subscription));
            // Assert.Same shows that the handler receives the very subscription object that was
            // posted.
            Assert.Same(subscription, added.Single());

            var info = host.Call(c => c.GetServerInfoAsync());
            // Server info reports API version 0.4, this assembly's version, the Dynamo version and
            // the analytics host name.
            Assert.Equal(("0.4", typeof(PlayerHostDynamo).Assembly.GetName().Version.ToString(), DynamoModel.Version, DynamoModel.HostAnalyticsInfo.HostName),
                (info.ApiVersion, info.PlayerVersion, info.DynamoVersion, info.Host));
            var name = DynamoModel.HostAnalyticsInfo.HostName;
            // A host name of only whitespace is reported as null. The static name is restored in
            // finally because other tests share it.
            DynamoModel.HostAnalyticsInfo.HostName = " ";
            try
            {
                Assert.Null(host.Call(c => c.GetServerInfoAsync()).Host);
            }
            finally
            {
                DynamoModel.HostAnalyticsInfo.HostName = name;
            }

            // Called on the controller directly instead of through Call; the returned task is
            // already complete.
            Assert.True(host.Controller.GetHealthAsync().IsCompleted);
        }

        [Fact]
        public void TracksAClientEventWithItsValueAndAttributes()
        {
            var host = new TestHost();
            // TrackedEvents is static, so it is cleared first and the single recorded line then
            // belongs to this call. The line holds the name, the value 3 and the graph=a
            // attribute.
            Analytics.TrackedEvents.Clear();
            host.Call(c => c.PostTrackEventAsync(new AnalyticsEvent { Name = "Run", Value = 3, Attributes = { ["graph"] = "a" } }));
            Assert.Equal("Run:  = 3 graph=a", Analytics.TrackedEvents.Single());
        }

        [Theory]
        [InlineData("{\"CommandName\":\"Open\",\"EventDescription\":\"graph\"}", true, true)]
        [InlineData("{\"CommandName\":\"Open\"}", true, false)]
        [InlineData("not json", true, false)]
        [InlineData("not json", false, true)]
        public void TrackEventNeedsBothKeysOnlyWhenReporting(string data, bool reporting, bool expected)
        {
            var host = new TestHost();
            Analytics.TrackedEvents.Clear();
            Analytics.ReportingAnalytics = reporting;
            try
            {
                Assert.Equal(expected, host.Workflows.TrackEvent(data));
                Assert.Equal(reporting && expected, Analytics.TrackedEvents.Count == 1);
            }
            finally
            {
                Analytics.ReportingAnalytics = false;
            }
        }

        [Fact]
        public void InstanceCheckLetsAStartGoAheadWithNoProcessName()
        {
            new TestHost();
            // The subclass forbids multiple instances, yet a start whose arguments give only a
            // port still passes the check.
            Assert.True(new SingleInstanceProcess().TestForMultipleInstancesRestriction("--port=9043"));
        }

        [Theory]
        [InlineData(LogLevel.Information, false)]
        [InlineData(LogLevel.Debug, true)]
        public void LoggerPrefixesItsCategoryForwardsToTheHostAndGivesExceptionDetailsOnlyAtDebug(LogLevel level, bool details)
        {
            var host = new TestHost();
            // Messages forwarded to the model's logger carry a [Warning] prefix. At Debug the
            // debug line is forwarded too, and at Information it is dropped. An error forwards its
            // message and its exception's message as separate lines.
            var logger = new DynamoPlayerLogger<HostTests>(new DynamoPlayerLoggerConfiguration { LogLevel = level, DynamoLogLevel = Dynamo.Logging.LogLevel.Warning });
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                logger.LogDebug("debug");
                logger.LogError(new InvalidOperationException("cause"), "failed");
            }
            finally
            {
                Console.SetOut(console);
            }

            var nl = Environment.NewLine;
            Assert.Equal((details ? $"[Warning] debug{nl}" : "") + $"[Warning] failed{nl}[Warning] cause{nl}", host.Model.Logger.LogText);
            // On the console the error appears as HostTests:Error:failed. At Debug it is followed
            // by the exception type and message separated by \n; at Information only a newline
            // follows.
            Assert.Contains($"HostTests:Error:failed{(details ? "\nSystem.InvalidOperationException\ncause\n" : nl)}", output.ToString());
        }

        [Fact]
        public void SlotRefusesWhenTheHostIsNotReadyAndFaultsADismissedAction()
        {
            var host = new SlotHost { Ready = false };
            // When the host is not ready, RunAction throws Busy from the call itself instead of
            // returning a task.
            Assert.Equal(ErrorCode.Busy, Assert.IsType<DynamoApiException>(Record.Exception(() => { host.RunAction(() => 1); })).ErrorCode);

            host.Ready = true;
            var task = host.RunAction(() => 1);
            // Removing the waiting action faults the pending task with the message "Waiting action
            // dismissed".
            host.Dismiss();
            Assert.Equal("Waiting action dismissed", task.Exception?.InnerException.Message);
        }

        [Fact]
        public void ActionResultReachesTheCallerOnlyAfterItsCompletingPass()
        {
            var host = new TestHost();
            var ran = false;
            var task = host.Host.RunAction(() => ran = true);

            // The frame runs until the dispatcher reaches ApplicationIdle. By then the action has
            // run, but its task is still incomplete.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Assert.True(ran);
            Assert.False(task.IsCompleted);

            // Only a further pump completes the task, so the caller sees the result one dispatcher
            // pass after the action ran.
            TestHost.Pump(task);
            Assert.Equal(TaskStatus.RanToCompletion, task.Status);
        }

        /// <summary>
        /// Refusing multiple instances makes TestForMultipleInstancesRestriction take its checking
        /// path.
        /// </summary>
        private sealed class SingleInstanceProcess : PlayerAppProcess
        {
            protected override bool MultipleInstancesAllowed() => false;
        }

        /// <summary>
        /// The host is built with a null first argument and its own logger. Ready drives
        /// IsHostReady, RaiseExecutionEvent does nothing, and Dismiss exposes the protected
        /// RemoveWaitingAction to the test.
        /// </summary>
        private sealed class SlotHost : PlayerHostDynamo
        {
            public SlotHost() : base(null, new DynamoPlayerLogger<PlayerHostDynamo>())
            {
            }

            public bool Ready { get; set; }

            public override bool IsHostReady() => Ready;

            public void Dismiss() => RemoveWaitingAction();

            protected override void RaiseExecutionEvent()
            {
            }
        }
    }
}
