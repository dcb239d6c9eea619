/*
 * Lists every request a client can make. Each returns a Task that completes when the request is
 * done, or a Task<T> when the request has a value to return. The example console calls these
 * methods by reflection: the first word of an input line is the method name and a JSON array gives
 * the arguments in parameter order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DynamoPlayer
{
    /// <summary>
    /// The requests a client can make to the player, independent of the transport.
    /// </summary>
    public interface IDynamoController
    {
        Task GetHealthAsync();
        Task PostCleanAsync();
        Task PostGraphOpenAsync(GraphTarget body);
        Task PostRegisterClientAsync(Body body);
        Task PostTrustAddAsync(FolderPath body);
        Task<Response> PostTrustCheckAsync(FolderPath body);
        Task PostSubscribeAsync(WebhookSubscription body);
        Task<ServerInfo> GetServerInfoAsync();
        Task PostTrackEventAsync(AnalyticsEvent body);
        /// <summary>
        /// Plain string and Guid parameters are passed as JSON values in the same array, for
        /// example ["p1", "f1"] for playerId and folderId.
        /// </summary>
        Task DeleteFolderIdAsync(string playerId, string folderId);
        Task<ICollection<GraphFolder>> GetFoldersListAsync(string playerId);
        Task PostFolderAsync(GraphFolder body, string playerId);
        Task<ICollection<GraphFolder>> PutFolderIdAsync(GraphFolder body, string playerId, string folderId);
        Task<ICollection<GraphInfo>> GetFolderInfoAsync(GraphFolderInfoRequest body);
        Task<GraphInfo> GetGraphInfoAsync(GraphInfoRequest body);
        Task<GraphResult> PostGraphRunAsync(RunGraph body);
        Task<RunNodeResult> PostNodeIdRunAsync(GraphTarget body, Guid nodeId);
    }
}
