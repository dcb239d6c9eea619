/*
 * Wraps a deferred function so that one caller can queue it and a host loop can run it later.
 * Execute runs the function once and either stores its value or faults the Result task. Complete
 * then publishes the stored value, so Execute must come first. Calls made out of order fault the
 * task instead of throwing.
 */
using System;
using System.Threading.Tasks;

namespace DynamoPlayer
{
    internal class PlayerAction<TReturnType> : IPlayerAction
    {
        private readonly TaskCompletionSource<TReturnType> _taskCompletionSource = new TaskCompletionSource<TReturnType>();
        private readonly Func<TReturnType> _action;
        /// <summary>
        /// Held between Execute and Complete, so awaiters of Result resume only when the host calls
        /// Complete.
        /// </summary>
        private TReturnType _result;

        public PlayerAction(Func<TReturnType> action, bool requiresUI)
        {
            _action = action;
            RequiresUI = requiresUI;
        }

        public ActionStatus Status { get; set; }
        public Task<TReturnType> Result { get { return _taskCompletionSource.Task; } }

        public bool RequiresUI { get; private set; }

        public void SetException(string message)
        {
            _taskCompletionSource.TrySetException(new Exception(message));
        }

        public void Complete()
        {
            if (Status != ActionStatus.RanToCompletion)
            {
                // Marking it finished even here lets the host's removal step clear it from its
                // slot.
                this.SetException("Action must ran to completion before forwarding result");
                this.Status = ActionStatus.RanToCompletion;
            }
            else if (_taskCompletionSource.Task.Exception == null)
            {
                // Task.Exception is non-null only for a faulted task, so a function that threw
                // gets no result; SetResult on an already completed source would throw.
                _taskCompletionSource.SetResult(_result);
            }
        }

        public void Execute()
        {
            // A second call, or a call before the host sets WaitingToRun, faults the task instead
            // of running the function again.
            if (Status != ActionStatus.WaitingToRun)
            {
                this.SetException("Action must only be executed once");
                this.Status = ActionStatus.RanToCompletion;
                return;
            }

            try
            {
                this.Status = ActionStatus.Running;
                _result = _action();
            }
            catch (Exception e)
            {
                _taskCompletionSource.SetException(e);
            }
            // Reached after both success and failure, so Complete can tell a finished action from
            // one never run.
            this.Status = ActionStatus.RanToCompletion;
        }
    }
}
