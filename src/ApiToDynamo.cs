/*
 * Converts folder records between the player API's GraphFolder and Dynamo's DynamoPlayerFolder,
 * and turns Dynamo package dependency info into GraphDependency. GraphFolder's flags and Order are
 * nullable, while DynamoPlayerFolder's are not. ToDynamo stores a missing flag as false and a
 * missing Order as -1. ToPlayer maps any negative Order back to null, so an unset order survives a
 * round trip. Dependency enums are mapped name for name, and any unmapped value throws.
 */
using System;
using Dynamo.Configuration;
using Dynamo.Graph.Workspaces;

namespace DynamoPlayer
{
    /// <summary>
    /// Extension methods for conversion between dynamo and player folder and dependency representations.
    /// </summary>
    public static class ApiToDynamo
    {
        /// <summary>
        /// Converts a <see cref="GraphFolder"/> to <see cref="DynamoPlayerFolder"/>.
        /// </summary>
        /// <param name="folder">The folder instance to convert from</param>
        /// <returns>A new DynamoPlayerFolder instance</returns>
        public static DynamoPlayerFolder ToDynamo(this GraphFolder folder) => new DynamoPlayerFolder
        {
            Id = folder.Id,
            DisplayName = folder.DisplayName,
            IsDefault = folder.IsDefault ?? false,
            IsRemovable = folder.IsRemovable ?? false,
            IsValid = folder.IsValid ?? false,
            Order = folder.Order ?? -1,
            Path = folder.Path,
        };

        /// <summary>
        /// Converts a <see cref="DynamoPlayerFolder"/> to <see cref="GraphFolder"/>.
        /// </summary>
        /// <param name="folder">The folder instance to convert from</param>
        /// <returns>A new GraphFolder instance</returns>
        public static GraphFolder ToPlayer(this DynamoPlayerFolder folder) => new GraphFolder
        {
            Id = folder.Id,
            DisplayName = folder.DisplayName,
            Order = folder.Order < 0 ? null : folder.Order,
            Path = folder.Path,
            IsDefault = folder.IsDefault,
            IsRemovable = folder.IsRemovable,
            IsValid = folder.IsValid,
        };

        /// <summary>
        /// Version must be non-null because it is formatted with ToString. An unmapped reference
        /// type or state makes the whole conversion throw.
        /// </summary>
        internal static GraphDependency ToPlayer(this INodeLibraryDependencyInfo packageInfo) => new GraphDependency
        {
            Name = packageInfo.Name,
            Version = packageInfo.Version.ToString(),
            Type = ToGraphDependencyType(packageInfo.ReferenceType),
            State = ToGraphDependencyState(packageInfo.State),
        };

        /// <summary>
        /// Each state maps to the member of the same name. Any other value throws a plain Exception
        /// instead of falling back to a default.
        /// </summary>
        private static GraphDependencyState ToGraphDependencyState(PackageDependencyState state) => state switch
        {
            PackageDependencyState.Loaded => GraphDependencyState.Loaded,
            PackageDependencyState.Warning => GraphDependencyState.Warning,
            PackageDependencyState.Missing => GraphDependencyState.Missing,
            PackageDependencyState.IncorrectVersion => GraphDependencyState.IncorrectVersion,
            PackageDependencyState.RequiresRestart => GraphDependencyState.RequiresRestart,
            _ => throw new Exception("Unknown dependency state"),
        };

        /// <summary>
        /// Each reference type maps to the member of the same name. Values outside these six throw
        /// instead of being passed through.
        /// </summary>
        private static GraphDependencyType ToGraphDependencyType(ReferenceType type) => type switch
        {
            ReferenceType.Custom => GraphDependencyType.Custom,
            ReferenceType.Custom3rdParty => GraphDependencyType.Custom3rdParty,
            ReferenceType.OOTB => GraphDependencyType.OOTB,
            ReferenceType.PythonEngine => GraphDependencyType.PythonEngine,
            ReferenceType.PythonStandardLibrary => GraphDependencyType.PythonStandardLibrary,
            ReferenceType.ZeroTouch => GraphDependencyType.ZeroTouch,
            _ => throw new Exception("Unknown dependency type"),
        };
    }
}
