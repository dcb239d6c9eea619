/*
 * Holds the subset of a saved workspace's JSON that the player reads: author, description, name,
 * thumbnail, documentation link, linting counts and per-extension key/value data. The nested
 * classes reproduce the JSON nesting, so the Dynamo version is reached through View, then Dynamo,
 * then Version.
 */
using System;
using System.Collections.Generic;

namespace DynamoPlayer
{
    // The DynamoWorkspaceJson classes only implement the parts of the
    // workspace data needed for DynamoPlayer.
    internal class DynamoWorkspaceJson
    {
        public string Author { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Each entry pairs an extension name with its own string-to-string data map.
        /// </summary>
        public ExtensionWorkspaceDataJson[] ExtensionWorkspaceData { get; set; }
        public Uri GraphDocumentationURL { get; set; }
        public LintingJson Linting { get; set; }

        public string Name { get; set; }
        public string Thumbnail { get; set; }

        public ViewJson View { get; set; }

        internal class DynamoViewJson
        {
            public string Version { get; set; }
        }

        internal class ExtensionWorkspaceDataJson
        {
            public Dictionary<string, string> Data { get; set; }
            public string Name { get; set; }
        }

        internal class LintingJson
        {
            public string activeLinter { get; set; }
            /// <summary>
            /// The error and warning counts come from the linter named in activeLinter.
            /// </summary>
            public int errorCount { get; set; }
            public int warningCount { get; set; }
        }

        internal class ViewJson
        {
            public DynamoViewJson Dynamo { get; set; }
        }
    }
}
