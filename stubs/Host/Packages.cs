// Stands in for the host's extensions and its package manager: finding package folders (read from their pkg.json) and loading them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Configuration;
using Newtonsoft.Json.Linq;

namespace Dynamo.Extensions
{
    public interface IExtension
    {
    }

    public class ExtensionManager
    {
        private readonly List<IExtension> extensions = new List<IExtension>();

        public IEnumerable<IExtension> Extensions => extensions;

        public void Add(IExtension extension)
        {
            if (extension == null)
            {
                throw new ArgumentNullException(nameof(extension));
            }
            if (!extensions.Contains(extension))
            {
                extensions.Add(extension);
            }
        }
    }
}

namespace Dynamo.PackageManager
{
    using Dynamo.Extensions;

    public class PackageManagerExtension : IExtension
    {
        public PackageLoader PackageLoader { get; } = new PackageLoader();
    }

    public class LoadPackageParams
    {
        public PreferenceSettings Preferences { get; set; }
    }

    public class Package
    {
        public Package(string rootDirectory, string name, Version version)
        {
            RootDirectory = rootDirectory;
            Name = name;
            Version = version;
        }

        public string RootDirectory { get; }
        public string Name { get; }
        public Version Version { get; }
        public bool Loaded { get; internal set; }
    }

    public class PackageLoader
    {
        /// <summary>
        /// The file in a package's root folder that gives its name and version, e.g.
        /// {"name": "MyPackage", "version": "1.2.3"}.
        /// </summary>
        public const string HeaderFileName = "pkg.json";

        private readonly List<Package> localPackages = new List<Package>();

        public IEnumerable<Package> LoadedPackages => localPackages.Where(p => p.Loaded);

        /// <summary>
        /// Returns the package found in the folder, or null when the folder has no readable
        /// pkg.json with a name and a version. A folder already scanned gives its earlier package.
        /// </summary>
        public Package ScanPackageDirectory(string directory)
        {
            var root = Path.GetFullPath(directory);
            var known = localPackages.FirstOrDefault(p => PathsEqual(p.RootDirectory, root));
            if (known != null)
            {
                return known;
            }
            var header = Path.Combine(root, HeaderFileName);
            if (!File.Exists(header))
            {
                return null;
            }
            JObject json;
            try
            {
                json = JObject.Parse(File.ReadAllText(header));
            }
            catch (Exception)
            {
                return null;
            }
            var name = (string)json["name"];
            var version = Dynamo.Core.DependencyVersion.Parse((string)json["version"]);
            if (string.IsNullOrWhiteSpace(name) || version == null)
            {
                return null;
            }
            var package = new Package(root, name, version);
            localPackages.Add(package);
            return package;
        }

        /// <summary>
        /// Loads the scanned packages that lie under one of the custom package folders. Only one
        /// package of a name can be loaded: a later one of the same name stays unloaded.
        /// </summary>
        public void LoadAll(LoadPackageParams loadPackageParams)
        {
            var folders = loadPackageParams.Preferences.CustomPackageFolders.Select(Path.GetFullPath).ToList();
            foreach (var package in localPackages.Where(p => !p.Loaded && folders.Any(f => IsUnder(p.RootDirectory, f))))
            {
                if (!LoadedPackages.Any(p => p.Name == package.Name))
                {
                    package.Loaded = true;
                }
            }
        }

        private static bool PathsEqual(string a, string b) =>
            string.Equals(a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);

        private static bool IsUnder(string path, string folder) =>
            path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
