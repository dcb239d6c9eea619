/*
 * Base host that holds at most one player action in a single slot and leaves the execution loop to
 * a subclass. The public RunAction wraps a function in a PlayerAction, stores it, marks it
 * WaitingToRun and calls RaiseExecutionEvent. The subclass loop later calls the protected
 * RunAction to execute it and RemovePlayerItemInProgress to publish its result, usually only while
 * IsDynamoModelBusy is false. The host also shuts down or saves preferences on exit and forwards
 * subscriber events.
 */
using Dynamo.Configuration;
using Dynamo.Controls;
using Dynamo.Core;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DynamoPlayer
{
    public abstract class PlayerHostDynamo : IPlayerHost
    {
        /// <summary>
        /// The single action slot; set by the public RunAction, cleared by
        /// RemovePlayerItemInProgress or RemoveWaitingAction.
        /// </summary>
        private IPlayerAction _action;
        private DynamoViewModel _dynamoViewModel;

        public PlayerHostDynamo(DynamoModel dynamoModel, IDynamoPlayerLogger<PlayerHostDynamo> logger)
        {
            Logger = logger;
            _action = null;
            DynamoModel = dynamoModel;
        }

        public event EventHandler<WebhookSubscription> SubscriberAdded;
        public event EventHandler<CallbackEvent> SendToSubscribers;

        public DynamoViewModel DynamoViewModel
        {
            get { return _dynamoViewModel ?? throw new ApplicationException("Dynamo ViewModel not set."); }
            set => _dynamoViewModel = value;
        }

        public Watch3DView View3d { get; protected set; }

        public DynamoModel DynamoModel { get; set; }

        /// <summary>
        /// A current workspace that is not a HomeWorkspaceModel, or a null model, throws instead of
        /// returning null.
        /// </summary>
        public HomeWorkspaceModel CurrentWorkspace => DynamoModel?.CurrentWorkspace as HomeWorkspaceModel
            ?? throw new ApplicationException("Workspace unavailable.");

        public PlayerAppProcess AppProcess { get; set; }

        protected IDynamoPlayerLogger Logger { get; }

        /// <summary>
        /// Whether there is player action set and it requires UI to run 
        /// </summary>
        protected bool ActionRequiresUI => HasAction() && _action.RequiresUI;

        public void HandleHostShutdown()
        {
            // A UI-less model is shut down here; a host whose model never started only saves
            // preferences to the preference file path.
            if (DynamoModel?.State == DynamoModel.DynamoModelState.StartedUIless)
            {
                try
                {
                    DynamoModel.ShutDown(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to shutdown ui-less DynamoModel {ex.Message}");
                }
            }
            else
            {
                if (DynamoModel == null || DynamoModel.State == DynamoModel.DynamoModelState.NotStarted)
                {
                    var preferenceSettings = PreferenceSettings.Instance;
                    var pm = PathManager.Instance;
                    preferenceSettings.Save(pm.PreferenceFilePath);
                }
            }
        }

        public DynamoModel.DynamoModelState GetDynamoModelState()
        {
            if (DynamoModel == null)
            {
                return DynamoModel.DynamoModelState.NotStarted;
            }

            // Headless use case
            if (DynamoModel.IsTestMode)
            {
                // Test mode reports StartedUIless whatever State says.
                return DynamoModel.DynamoModelState.StartedUIless;
            }

            return DynamoModel.State;

        }

        public Task<TReturnType> RunAction<TReturnType>(Func<TReturnType> action, bool requiresUI = false) {
            // The base IsHostReady always returns true, so only overrides can refuse a request.
            if (!IsHostReady())
            {
                throw new DynamoApiException("Busy, denying request.", ErrorCode.Busy);
            }
            var newAction = new PlayerAction<TReturnType>(action, requiresUI);
            _action = newAction;
            // Set after storing so that Execute's guard passes; any other status would make
            // Execute fault the task.
            newAction.Status = ActionStatus.WaitingToRun;
            RaiseExecutionEvent();
            // Returned at once; it resolves only after the subclass loop has called Execute and
            // then Complete.
            return newAction.Result;
        }

        public Task RunAction(Action action, bool requiresUI = false)
        {
            // Adapts an Action to the Func pipeline; the bool result is hidden behind the
            // non-generic Task.
            return RunAction(() =>
            {
                action();
                return true;
            }, requiresUI);
        }

        public virtual bool IsHostReady()
        {
            return true;
        }

        protected abstract void RaiseExecutionEvent();

        public virtual void ExecuteNode(NodeModel node)
        {
            Logger.LogError("ExecuteNode not implemented in current host configuration");
        }

        public void Subscribe(WebhookSubscription body)
        {
            SubscriberAdded?.Invoke(this, body);
        }

        protected bool IsDynamoModelBusy()
        {
            // A missing or unstarted model counts as idle, so actions can run before the model
            // starts.
            if (DynamoModel == null || GetDynamoModelState() == DynamoModel.DynamoModelState.NotStarted)
            {
                return false;
            }
            // Busy while the scheduler has any pending task or one in progress.
            return DynamoModel?.Scheduler?.HasPendingTasks == true || DynamoModel?.Scheduler?.HasTaskInProgress == true;
        }

        protected virtual bool CanSchedulePlayerItem()
        {
            return HasAction();
        }

        protected bool HasAction()
        {
            return _action != null;
        }

        protected bool HasActionWaiting()
        {
            return !(_action is null) && _action.Status == ActionStatus.WaitingToRun;
        }

        protected void RemovePlayerItemInProgress()
        {
            if (!(_action is null) && _action.Status == ActionStatus.RanToCompletion)
            {
                var itemToRemove = _action;
                // The slot is emptied before Complete, so code that resumes on the result already
                // sees no current action.
                _action = null;
                itemToRemove.Complete();
            }
        }

        protected void RunAction()
        {
            // Only a waiting action runs, so extra calls per loop pass do nothing.
            if (!(_action is null) && _action.Status == ActionStatus.WaitingToRun)
                _action.Execute();
        }

        protected void SendDocumentName(string name)
        {
            SendToSubscribers?.Invoke(this, new DocumentNameEvent() { DocumentName = name });
        }

        protected void RemoveWaitingAction()
        {
            if (HasActionWaiting())
            {
                // Only a waiting action is dismissed; a running or finished one stays in the slot.
                _action.SetException("Waiting action dismissed");
                _action = null;
            }
        }
    }
}
