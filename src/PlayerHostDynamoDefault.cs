/*
 * Default host that drives actions on a WPF Dispatcher. RaiseExecutionEvent queues OnExecute at
 * ApplicationIdle priority. Each pass completes a finished action and runs a waiting one while the
 * model is idle, then requeues itself. For one action: pass 1 executes it, pass 2 completes it and
 * empties the slot, and pass 3 finds no action and stops. ExecutionThread must be set before
 * requests arrive, or they are only logged.
 */
using Dynamo.Controls;
using Dynamo.Models;
using System;
using System.Reflection;
using System.Windows.Threading;

namespace DynamoPlayer
{
    public sealed class PlayerHostDynamoDefault : PlayerHostDynamo
    {
        private readonly Action _executionEvent;
        public Dispatcher ExecutionThread { get; set; }

        public PlayerHostDynamoDefault(DynamoModel dynamoModel, IDynamoPlayerLogger<PlayerHostDynamo> logger)
            : base(dynamoModel, logger)
        {
            // Built once so every BeginInvoke reuses the same delegate.
            _executionEvent += OnExecute;
            if (DynamoModel == null)
            {
                Logger.LogError("Invalid dynamo default host configuration");
                return;
            }

            // Only CLI-mode models get a Helix 3D view here.
            if (dynamoModel.CLIMode)
            {
                View3d = SetUpHelix3DView(dynamoModel);
            }

        }

        /// <summary>
        /// Kept out of the constructor so that a runtime without WPF loads RenderUtils only when a
        /// CLI-mode model needs the view.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Watch3DView SetUpHelix3DView(DynamoModel dynamoModel) => RenderUtils.SetUpHelix3DView(dynamoModel);

        protected override void RaiseExecutionEvent()
        {
            if (ExecutionThread != null)
            {
                // ApplicationIdle lets input and rendering run between polling passes.
                ExecutionThread.BeginInvoke(DispatcherPriority.ApplicationIdle, _executionEvent);
            }
            else
            {
                Logger.LogError("Missing execution thread in dynamo default host configuration");
            }
        }

        private void OnExecute()
        {
            // Ends the loop once the slot is empty.
            if (!HasAction())
                return;

            if (!IsDynamoModelBusy())
            {
                RemovePlayerItemInProgress();
                RunAction();
            }
            // Requeued even while the model is busy, so the loop polls until the scheduler is
            // idle.
            RaiseExecutionEvent();
        }
    }
}
