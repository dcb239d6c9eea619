// Stands in for the host's custom node registry and for the workspace's list of the libraries its graph depends on, with each one's load state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Core;
using Dynamo.PackageManager;
using Newtonsoft.Json.Linq;

namespace Dynamo.Core
{
    internal static class DependencyVersion
    {
        /// <summary>
        /// Null for missing or unreadable text; "1.2" reads as 1.2.0 so both spellings match.
        /// </summary>
        public static Version Parse(string text)
        {
            if (!Version.TryParse(text ?? "", out var v))
            {
                return null;
            }
            return v.Build < 0 ? new Version(v.Major, v.Minor, 0) : v;
        }
    }

    public class CustomNodeInfo
    {
        public CustomNodeInfo(string path, string name, Version version)
        {
            Path = path;
            Name = name;
            Version = version;
        }

        public string Path { get; }
        public string Name { get; }
        /// <summary>Null when the definition file gives none.</summary>
        public Version Version { get; }
    }

    public class CustomNodeManager
    {
        private readonly Dictionary<string, CustomNodeInfo> nodeInfos = new Dictionary<string, CustomNodeInfo>();

        public IEnumerable<CustomNodeInfo> NodeInfos => nodeInfos.Values;

        /// <summary>
        /// Registers the custom node definitions (*.dyf: JSON with "Name" and an optional
        /// "Version") in the folder. A package folder (one with pkg.json, or a package member)
        /// is searched in all its subfolders, and the package folders directly inside the folder
        /// are searched that way too. Unreadable files are skipped; a file registered again
        /// replaces its earlier entry.
        /// </summary>
        public void AddUninitializedCustomNodesInPath(string path, bool isTestMode, bool isPackageMember)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            var isPackage = isPackageMember || IsPackageFolder(path);
            foreach (var file in Directory.EnumerateFiles(path, "*.dyf", isPackage ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                var info = ReadInfo(Path.GetFullPath(file));
                if (info != null)
                {
                    nodeInfos[info.Path] = info;
                }
            }
            if (!isPackage)
            {
                foreach (var dir in Directory.EnumerateDirectories(path).Where(IsPackageFolder))
                {
                    AddUninitializedCustomNodesInPath(dir, isTestMode, true);
                }
            }
        }

        private static bool IsPackageFolder(string dir) => File.Exists(Path.Combine(dir, PackageLoader.HeaderFileName));

        private static CustomNodeInfo ReadInfo(string file)
        {
            try
            {
                var json = JObject.Parse(File.ReadAllText(file));
                var name = (string)json["Name"];
                return string.IsNullOrWhiteSpace(name) ? null
                    : new CustomNodeInfo(file, name, DependencyVersion.Parse((string)json["Version"]));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Dynamo.Graph.Workspaces
{
    public enum ReferenceType
    {
        Custom,
        Custom3rdParty,
        OOTB,
        PythonEngine,
        PythonStandardLibrary,
        ZeroTouch
    }

    public enum PackageDependencyState
    {
        Loaded,
        Warning,
        Missing,
        IncorrectVersion,
        RequiresRestart
    }

    public interface INodeLibraryDependencyInfo
    {
        string Name { get; }
        Version Version { get; }
        ReferenceType ReferenceType { get; }
        PackageDependencyState State { get; }
    }

    public class NodeLibraryDependencyInfo : INodeLibraryDependencyInfo
    {
        public NodeLibraryDependencyInfo(string name, Version version, ReferenceType referenceType, PackageDependencyState state)
        {
            Name = name;
            Version = version;
            ReferenceType = referenceType;
            State = state;
        }

        public string Name { get; }
        public Version Version { get; }
        public ReferenceType ReferenceType { get; }
        public PackageDependencyState State { get; }
    }

    public partial class WorkspaceModel
    {
        private List<INodeLibraryDependencyInfo> nodeLibraryDependencies;

        /// <summary>
        /// Set to true to have NodeLibraryDependencies looked up again on its next read.
        /// </summary>
        public bool ForceComputeWorkspaceReferences { get; set; }

        public IEnumerable<INodeLibraryDependencyInfo> NodeLibraryDependencies
        {
            get
            {
                if (nodeLibraryDependencies == null || ForceComputeWorkspaceReferences)
                {
                    nodeLibraryDependencies = ComputeNodeLibraryDependencies();
                    ForceComputeWorkspaceReferences = false;
                }
                return nodeLibraryDependencies;
            }
        }

        /// <summary>
        /// Reads the graph's NodeLibraryDependencies entries (skipping those without a name or a
        /// known ReferenceType) and gives each the state of the loaded packages and custom node
        /// definitions of its name: Loaded when one has its version (a missing version on either
        /// side matches any), IncorrectVersion when only other versions are loaded, Missing when
        /// none is. An entry without a readable version reports 0.0.0.
        /// </summary>
        private List<INodeLibraryDependencyInfo> ComputeNodeLibraryDependencies()
        {
            var loader = Owner?.ExtensionManager?.Extensions.OfType<PackageManagerExtension>().FirstOrDefault()?.PackageLoader;
            var loaded = (loader?.LoadedPackages.Select(p => (p.Name, p.Version)) ?? Enumerable.Empty<(string, Version)>())
                .Concat(Owner?.CustomNodeManager?.NodeInfos.Select(n => (n.Name, n.Version)) ?? Enumerable.Empty<(string, Version)>())
                .ToList();
            var result = new List<INodeLibraryDependencyInfo>();
            foreach (var entry in NodeLibraryDependencyData?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var name = (string)entry["Name"];
                if (string.IsNullOrEmpty(name) || !Enum.TryParse((string)entry["ReferenceType"], out ReferenceType type) || !Enum.IsDefined(typeof(ReferenceType), type))
                {
                    continue;
                }
                var version = DependencyVersion.Parse((string)entry["Version"]);
                var sameName = loaded.Where(l => l.Item1 == name).ToList();
                var state = sameName.Count == 0 ? PackageDependencyState.Missing
                    : sameName.Any(l => version == null || l.Item2 == null || l.Item2 == version) ? PackageDependencyState.Loaded
                    : PackageDependencyState.IncorrectVersion;
                result.Add(new NodeLibraryDependencyInfo(name, version ?? new Version(0, 0, 0), type, state));
            }
            return result;
        }
    }
}
