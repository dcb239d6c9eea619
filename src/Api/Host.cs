/*
 * Sets out the contract between the player and its host. IPlayerHost runs actions, either with a
 * result or without one, and raises events when a webhook subscriber is added or when a callback
 * event is to be sent. IPlayerAction and ActionStatus describe a unit of work and its stage.
 * ErrorCode and DynamoApiException carry a request failure back to the caller with a code and
 * optional details.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DynamoPlayer
{
    public interface IPlayerHost
    {
        event EventHandler<WebhookSubscription> SubscriberAdded;
        event EventHandler<CallbackEvent> SendToSubscribers;

        Task<TReturnType> RunAction<TReturnType>(Func<TReturnType> action, bool requiresUI = false);
        Task RunAction(Action action, bool requiresUI = false);
        void Subscribe(WebhookSubscription body);
        void HandleHostShutdown();
    }

    public interface IPlayerAction
    {
        ActionStatus Status { get; set; }
        bool RequiresUI { get; }
        void Execute();
        void Complete();
        void SetException(string message);
    }

    public enum ActionStatus
    {
        Created,
        WaitingToRun,
        Running,
        RanToCompletion
    }

    /// <summary>
    /// StringEnumConverter writes and reads the member name, such as "Busy", so renaming a member
    /// changes the JSON that clients see.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorCode
    {
        Busy,
        BadInput,
        NotTrusted
    }

    public class DynamoApiException : Exception
    {
        public DynamoApiException(string message, ErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Details stays null with the shorter constructor, and the example console prints it only
        /// when it is set.
        /// </summary>
        public DynamoApiException(string message, ErrorCode errorCode, string details) : this(message, errorCode)
        {
            Details = details;
        }

        public ErrorCode ErrorCode { get; }
        public string Details { get; }
    }
}
