// Stand-in for the host program's model and its services (logger, analytics, scheduler,
// preferences, paths, view model), written from what src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dynamo.Configuration;
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Extensions;
using Dynamo.Graph.Workspaces;
using Dynamo.Logging;
using Dynamo.PackageManager;
using Dynamo.Scheduler;
using Dynamo.Utilities;
using Newtonsoft.Json.Linq;

namespace Dynamo
{
    public class HostAnalyticsInfo
    {
        public string HostName { get; set; }
    }
}

namespace Dynamo.Interfaces
{
    public interface ILogger
    {
        void Log(string message);
    }
}

namespace Autodesk.DesignScript.Runtime
{
    /// <summary>Marks whether a library member is offered to graphs.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public IsVisibleInDynamoLibraryAttribute(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; }
    }
}

namespace Dynamo.Engine
{
    public class EngineController
    {
    }
}

namespace Dynamo.Scheduler
{
    /// <summary>
    /// Both flags are plain settable properties in this stub and stay false unless set; in Dynamo
    /// they are read-only and follow the scheduler's task queue.
    /// </summary>
    public class DynamoScheduler
    {
        public bool HasPendingTasks { get; set; }
        public bool HasTaskInProgress { get; set; }
    }
}

namespace Dynamo.Logging
{
    /// <summary>The host logger's levels.</summary>
    public enum LogLevel { Console, File, Warning }

    /// <summary>Writes each message to the console and keeps it in LogText.</summary>
    public class DynamoLogger : Dynamo.Interfaces.ILogger
    {
        private readonly System.Text.StringBuilder _text = new System.Text.StringBuilder();

        public string LogText => _text.ToString();

        public void Log(string message)
        {
            Log(message, LogLevel.Console);
        }

        public void Log(string message, LogLevel level)
        {
            var line = $"[{level}] {message}";
            _text.AppendLine(line);
            Console.WriteLine(line);
        }
    }

    /// <summary>Records tracked events and logs them; no analytics service is reached.</summary>
    public static class Analytics
    {
        public static bool ReportingAnalytics { get; set; }
        public static List<string> TrackedEvents { get; } = new List<string>();

        public static void TrackCommandEvent(string name, string description)
        {
            Track($"{name}: {description}");
        }

        public static void TrackTaskCommandEvent(string name, string description, object value, IDictionary<string, object> parameters)
        {
            Track($"{name}: {description} = {value} {string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value))}");
        }

        private static void Track(string text)
        {
            TrackedEvents.Add(text);
            Console.WriteLine("Analytics event " + text);
        }
    }
}

namespace Dynamo.Utilities
{
    public static class AssemblyHelper
    {
        public static Version GetDynamoVersion(bool includeRevisionNumber = true)
        {
            var version = typeof(AssemblyHelper).Assembly.GetName().Version;
            return includeRevisionNumber ? version : new Version(version.Major, version.Minor, version.Build);
        }
    }
}

namespace DynamoUtilities
{
    public static class PathHelper
    {
        /// <summary>Reads a file and says whether its text is JSON.</summary>
        public static bool isValidJson(string path, out string fileContents, out Exception exception)
        {
            fileContents = string.Empty;
            exception = null;
            try
            {
                fileContents = File.ReadAllText(path);
                JToken.Parse(fileContents);
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
    }
}

namespace Dynamo.Core
{
    public class PathManager
    {
        public static PathManager Instance { get; } = new PathManager();

        /// <summary>Set by the start; by default a file beside the stand-in's assembly.</summary>
        public string PreferenceFilePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DynamoSettings.xml");
    }
}

namespace Dynamo.Configuration
{
    public class DynamoPlayerFolder
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }
        public bool IsRemovable { get; set; }
        public bool IsValid { get; set; }
        public int Order { get; set; }
        public string Path { get; set; }
    }

    public class DynamoPlayerFolderGroup
    {
        public string EntryPoint { get; set; }
        public List<DynamoPlayerFolder> Folders { get; set; } = new List<DynamoPlayerFolder>();
    }

    /// <summary>Preferences kept as XML in the path manager's preference file.</summary>
    public class PreferenceSettings
    {
        private static PreferenceSettings _instance;

        public static PreferenceSettings Instance
        {
            get => _instance ??= Load(PathManager.Instance.PreferenceFilePath);
            internal set => _instance = value;
        }

        public List<string> TrustedLocations { get; set; } = new List<string>();
        public bool DisableTrustWarnings { get; set; }
        public bool EnableDynamoPlayerRenamedWatchAsOutput { get; set; }
        public List<DynamoPlayerFolderGroup> DynamoPlayerFolderGroups { get; set; } = new List<DynamoPlayerFolderGroup>();
        public List<string> CustomPackageFolders { get; set; } = new List<string>();

        /// <summary>A path is trusted when it, or a folder above it, was added.</summary>
        public bool IsTrustedLocation(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var full = Normalize(path);
            return TrustedLocations.Select(Normalize).Any(t => full.Equals(t, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(t + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds an existing folder; false when it does not exist.</summary>
        public bool AddTrustedLocation(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }

            if (!IsTrustedLocation(path))
            {
                TrustedLocations.Add(Normalize(path));
            }

            return true;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(PreferenceSettings)).Serialize(stream, this);
            }
        }

        public static PreferenceSettings Load(string path)
        {
            if (!File.Exists(path))
            {
                return new PreferenceSettings();
            }

            using (var stream = File.OpenRead(path))
            {
                return (PreferenceSettings)new XmlSerializer(typeof(PreferenceSettings)).Deserialize(stream);
            }
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}

namespace Dynamo.Models
{
    /// <summary>
    /// The host's model: it holds the current workspace and opens graphs into it. It starts in the
    /// UI-less state, or in the UI state for use with a DynamoViewModel.
    /// </summary>
    public class DynamoModel
    {
        public enum DynamoModelState { NotStarted, StartedUIless, StartedUI }

        public delegate void DynamoModelHandler(DynamoModel model);

        public DynamoModel(bool startedWithUI = false)
        {
            PreferenceSettings.Instance = PreferenceSettings.Load(PathManager.Instance.PreferenceFilePath);
            ExtensionManager.Add(new PackageManagerExtension());
            ClearCurrentWorkspace();
            State = startedWithUI ? DynamoModelState.StartedUI : DynamoModelState.StartedUIless;
        }

        public event DynamoModelHandler ShutdownCompleted;

        public static string Version => AssemblyHelper.GetDynamoVersion().ToString();
        public static HostAnalyticsInfo HostAnalyticsInfo { get; set; } = new HostAnalyticsInfo { HostName = "Stand-in host" };

        public DynamoModelState State { get; private set; }
        public bool IsTestMode { get; set; }
        public bool CLIMode { get; set; }
        public DynamoScheduler Scheduler { get; } = new DynamoScheduler();
        public DynamoLogger Logger { get; } = new DynamoLogger();
        public EngineController EngineController { get; } = new EngineController();
        public ExtensionManager ExtensionManager { get; } = new ExtensionManager();
        public CustomNodeManager CustomNodeManager { get; } = new CustomNodeManager();
        public WorkspaceModel CurrentWorkspace { get; private set; }

        public void ClearCurrentWorkspace()
        {
            CurrentWorkspace = new HomeWorkspaceModel { Owner = this };
        }

        /// <summary>
        /// This stub ignores forceManualExecutionMode; in Dynamo a true value opens the graph in
        /// manual run mode.
        /// </summary>
        public void OpenFileFromPath(string filePath, bool forceManualExecutionMode = false)
        {
            CurrentWorkspace = WorkspaceModel.FromJson(File.ReadAllText(filePath), this);
            CurrentWorkspace.FileName = filePath;
        }

        public void OpenFileFromJson(string fileContents, bool isTemplate = false)
        {
            CurrentWorkspace = WorkspaceModel.FromJson(fileContents, this);
            CurrentWorkspace.FromJsonGraphId = WorkspaceModel.ComputeGraphIdFromJson(fileContents);
        }

        /// <summary>Saves the preferences and leaves the model not started.</summary>
        public void ShutDown(bool shutdownHost)
        {
            PreferenceSettings.Instance.Save(PathManager.Instance.PreferenceFilePath);
            State = DynamoModelState.NotStarted;
            ShutdownCompleted?.Invoke(this);
        }

        public abstract class RecordableCommand
        {
            public void Execute(DynamoModel model)
            {
                ExecuteCore(model);
            }

            protected abstract void ExecuteCore(DynamoModel model);
        }

        /// <summary>Sets a node's property from text; a node that is not found or a value that does not apply is logged.</summary>
        public class UpdateModelValueCommand : RecordableCommand
        {
            public UpdateModelValueCommand(Guid modelGuid, string name, string value)
            {
                ModelGuid = modelGuid;
                Name = name;
                Value = value;
            }

            public Guid ModelGuid { get; }
            public string Name { get; }
            public string Value { get; }

            protected override void ExecuteCore(DynamoModel model)
            {
                var node = model.CurrentWorkspace.Nodes.FirstOrDefault(n => n.GUID == ModelGuid);
                try
                {
                    if (node == null || !node.UpdateValue(Name, Value))
                    {
                        model.Logger.Log($"Cannot set {Name} of node {ModelGuid}.", LogLevel.Warning);
                    }
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is Newtonsoft.Json.JsonException)
                {
                    model.Logger.Log($"Cannot set {Name} of node {ModelGuid} to '{Value}': {e.Message}", LogLevel.Warning);
                }
            }
        }

        public class OpenFileCommand : RecordableCommand
        {
            public OpenFileCommand(string filePath, bool forceManualExecutionMode = false)
            {
                FilePath = filePath;
                ForceManualExecutionMode = forceManualExecutionMode;
            }

            public string FilePath { get; }
            public bool ForceManualExecutionMode { get; }

            protected override void ExecuteCore(DynamoModel model)
            {
                model.OpenFileFromPath(FilePath, ForceManualExecutionMode);
            }
        }

        public class OpenFileFromJsonCommand : RecordableCommand
        {
            /// <summary>
            /// This stub drops forceManualExecutionMode, whereas Dynamo's command keeps it and
            /// opens the graph in manual run mode when it is true.
            /// </summary>
            public OpenFileFromJsonCommand(string fileContents, bool forceManualExecutionMode = false, bool isTemplate = false)
            {
                FileContents = fileContents;
                IsTemplate = isTemplate;
            }

            public string FileContents { get; }
            public bool IsTemplate { get; }

            protected override void ExecuteCore(DynamoModel model)
            {
                model.OpenFileFromJson(FileContents, IsTemplate);
            }
        }
    }
}

namespace Dynamo.ViewModels
{
    using Dynamo.Models;

    /// <summary>Plain view model over a model started with UI; its open commands open the graph and its view.</summary>
    public class DynamoViewModel
    {
        public DynamoViewModel(DynamoModel model)
        {
            Model = model;
            OpenIfSavedCommand = new Command(p => Open((DynamoModel.OpenFileCommand)p, File.ReadAllText(((DynamoModel.OpenFileCommand)p).FilePath)));
            OpenFromJsonIfSavedCommand = new Command(p => Open((DynamoModel.OpenFileFromJsonCommand)p, ((DynamoModel.OpenFileFromJsonCommand)p).FileContents));
        }

        public DynamoModel Model { get; }
        public System.Windows.Input.ICommand OpenIfSavedCommand { get; }
        public System.Windows.Input.ICommand OpenFromJsonIfSavedCommand { get; }

        private void Open(DynamoModel.RecordableCommand command, string json)
        {
            command.Execute(Model);
            Model.CurrentWorkspace.UpdateWithExtraWorkspaceViewInfo(ExtraWorkspaceViewInfo.ExtraWorkspaceViewInfoFromJson(json));
        }

        private class Command : System.Windows.Input.ICommand
        {
            private readonly Action<object> _execute;

            public Command(Action<object> execute)
            {
                _execute = execute;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _execute(parameter);
        }
    }
}
