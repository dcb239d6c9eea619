/*
 * Builds a Dynamo model, a player host, workflows and a controller over a fresh temporary folder,
 * then lets tests call the controller's async methods and wait synchronously. The host's execution
 * thread is the test thread's dispatcher, so each call pumps that dispatcher until its task ends,
 * letting work posted to it run meanwhile.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dynamo.Core;
using Dynamo.Models;
using Dynamo.ViewModels;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DynamoPlayer.Tests
{
    /// <summary>
    /// Joins the player classes to the stand-in model as the example host does, with the test
    /// thread's dispatcher as the execution thread and a preference file in a temporary folder.
    /// </summary>
    internal sealed class TestHost
    {
        public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        public TestHost(bool withUI = false)
        {
            // The "N" format gives a hyphen-free GUID, so every instance gets its own folder.
            Folder = Path.Combine(Path.GetTempPath(), "player-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Set before the model is built, pointing the shared PathManager at this instance's
            // settings file.
            PathManager.Instance.PreferenceFilePath = Path.Combine(Folder, "DynamoSettings.xml");
            Model = new DynamoModel(withUI);
            Host = new PlayerHostDynamoDefault(Model, new DynamoPlayerLogger<PlayerHostDynamo>())
            {
                ExecutionThread = Dispatcher.CurrentDispatcher,
                AppProcess = new PlayerAppProcess()
            };
            if (withUI)
            {
                Host.DynamoViewModel = new DynamoViewModel(Model);
            }

            DynamoPlayerLogger.Initialize(Host);
            Workflows = new DynamoModelWorkflows(Host, new DynamoPlayerLogger<DynamoModelWorkflows>());
            Controller = new DynamoControllerImplementation(Host, Workflows, new DynamoPlayerLogger<DynamoControllerImplementation>());
        }

        public string Folder { get; }
        public DynamoModel Model { get; }
        public PlayerHostDynamoDefault Host { get; }
        public DynamoModelWorkflows Workflows { get; }
        public IDynamoController Controller { get; }

        public static string Data(string name) => Path.Combine(DataFolder, name);

        public T Call<T>(Func<IDynamoController, Task<T>> call)
        {
            var task = call(Controller);
            Pump(task);
            // The task has already ended here, so this never blocks; it rethrows a failure's
            // exception directly rather than wrapped.
            return task.GetAwaiter().GetResult();
        }

        public void Call(Func<IDynamoController, Task> call)
        {
            var task = call(Controller);
            Pump(task);
            task.GetAwaiter().GetResult();
        }

        /// <summary>Runs the dispatcher until the task ends.</summary>
        public static void Pump(Task task)
        {
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            // The continuation runs whether the task succeeds, faults or is cancelled, and ends
            // the frame through the dispatcher, so PushFrame always returns.
            task.ContinueWith(_ => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false)));
            Dispatcher.PushFrame(frame);
        }
    }
}
