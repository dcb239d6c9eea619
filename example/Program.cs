/*
 * Runs the player's controller as a console program that answers one request per input line. Main
 * builds the host model, a PlayerHostDynamoDefault around it, the workflows and the controller. It
 * then keeps the main thread in a dispatcher loop while a background thread reads standard input.
 * Serve turns each line into a call on the dispatcher thread, and Resolve makes the call's
 * relative paths full. Host events are printed as they are raised. When input ends, the host is
 * shut down on the dispatcher and the loop exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dynamo.Core;
using Dynamo.Models;
using Dynamo.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DynamoPlayer.Example
{
    /// <summary>
    /// Does the host's part: starts the stand-in model, joins the player classes to it and passes
    /// each request line of standard input ("MethodName [json arguments]") to the IDynamoController.
    /// Usage: Example.exe [--ui] [preference file]; the preference file defaults to one beside the exe.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Auto type names let a request pick the concrete class of an abstract parameter with a
        /// $type entry, for example a PathGraphTarget where GraphTarget is declared; without them
        /// an abstract GraphTarget could not be created.
        /// </summary>
        private static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        /// <summary>
        /// All output goes through these settings, so null members are left out of the printed JSON
        /// instead of being written as null.
        /// </summary>
        private static readonly JsonSerializerSettings Writer = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private static int Main(string[] args)
        {
            // --ui may appear anywhere; the first other argument is the preference file and any
            // further ones are ignored, so "--ui prefs.xml" gives ui true and prefs.xml.
            var ui = args.Contains("--ui");
            var preferences = args.FirstOrDefault(a => a != "--ui") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DynamoSettings.xml");
            // This must be set before the model is made, because the model's constructor loads the
            // preferences from this path; a relative path is made full from the current directory.
            PathManager.Instance.PreferenceFilePath = Path.GetFullPath(preferences);
            var model = new DynamoModel(ui);
            // This is the main thread's dispatcher, and both the host and Serve post work to it;
            // that work only runs while PushFrame below is running.
            var dispatcher = Dispatcher.CurrentDispatcher;
            var host = new PlayerHostDynamoDefault(model, new DynamoPlayerLogger<PlayerHostDynamo>())
            {
                ExecutionThread = dispatcher,
                AppProcess = new PlayerAppProcess()
            };
            if (ui)
            {
                // The view model is only made with --ui, which also started the model in the UI
                // state.
                host.DynamoViewModel = new DynamoViewModel(model);
            }

            DynamoPlayerLogger.Initialize(host);
            var workflows = new DynamoModelWorkflows(host, new DynamoPlayerLogger<DynamoModelWorkflows>());
            var controller = new DynamoControllerImplementation(host, workflows, new DynamoPlayerLogger<DynamoControllerImplementation>());
            host.SubscriberAdded += (s, e) => Console.WriteLine("subscriber " + JsonConvert.SerializeObject(e, Writer));
            host.SendToSubscribers += (s, e) => Console.WriteLine($"event {e.GetType().Name} {JsonConvert.SerializeObject(e, Writer)}");

            // Main blocks in PushFrame on this frame until the reading thread clears Continue.
            var frame = new DispatcherFrame();
            // The thread is a background thread, so a blocked ReadLine does not keep the process
            // alive once Main returns.
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // Blank lines and lines starting with # are skipped without a reply.
                    if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                    {
                        Console.WriteLine("> " + line);
                        Console.WriteLine(Serve(controller, dispatcher, line.Trim()));
                    }
                }

                // This runs after the last reply, on the dispatcher: the host shuts down first,
                // then the loop is released so that Main returns 0.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    host.HandleHostShutdown();
                    frame.Continue = false;
                }));
            }) { IsBackground = true }.Start();
            Dispatcher.PushFrame(frame);
            return 0;
        }

        /// <summary>
        /// Runs one request on the dispatcher thread and waits for its task: the result as JSON,
        /// "ok" for a call without one, or the error.
        /// </summary>
        private static string Serve(IDynamoController controller, Dispatcher dispatcher, string line)
        {
            // The method name is the text before the first space, so "GetFoldersListAsync ["p1"]"
            // gives GetFoldersListAsync and the arguments ["p1"]; a line without a space has no
            // arguments.
            var split = line.IndexOf(' ');
            var name = split < 0 ? line : line.Substring(0, split);
            // The lookup is by name alone, so the interface's method names must stay unique for
            // GetMethod to find one.
            var method = typeof(IDynamoController).GetMethod(name);
            if (method == null)
            {
                return $"error: no request {name}";
            }

            // This carries the Task returned by the call, or the exception it threw synchronously,
            // from the dispatcher back to the reading thread.
            var started = new TaskCompletionSource<Task>();
            try
            {
                var json = split < 0 ? new JArray() : JArray.Parse(line.Substring(split));
                // Arguments are positional: element i goes to parameter i, missing elements are
                // read as JSON null and extra ones are ignored. Each value then passes through
                // Resolve.
                var arguments = method.GetParameters().Select((p, i) => Resolve((json.ElementAtOrDefault(i) ?? JValue.CreateNull()).ToObject(p.ParameterType, Reader))).ToArray();
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        started.SetResult((Task)method.Invoke(controller, arguments));
                    }
                    catch (Exception e)
                    {
                        // Reflection wraps an exception thrown by the method in
                        // TargetInvocationException; unwrapping it keeps a DynamoApiException
                        // visible to the handler below.
                        started.SetException(e is TargetInvocationException t ? t.InnerException : e);
                    }
                }));
                // This blocks until the dispatcher has run the call; both Result and Wait wrap
                // failures in AggregateException.
                var task = started.Task.Result;
                task.Wait();
                // For a Task<T>, the Result property is read and printed as JSON; a plain Task
                // gives "ok".
                return method.ReturnType.IsGenericType ? JsonConvert.SerializeObject(method.ReturnType.GetProperty("Result").GetValue(task), Writer) : "ok";
            }
            catch (Exception e)
            {
                // Only one level of AggregateException is unwrapped. A DynamoApiException prints
                // its code name, its message and its Details when they are set.
                var error = (e as AggregateException)?.InnerException ?? e;
                return error is DynamoApiException api
                    ? $"error {api.ErrorCode}: {api.Message}{(api.Details == null ? "" : " " + api.Details)}"
                    : $"error: {error.Message}";
            }
        }

        /// <summary>
        /// Makes the relative paths of a request (its "...Path" texts, also within a graph target)
        /// full paths from the current directory.
        /// </summary>
        private static object Resolve(object value)
        {
            // Only objects from the API models' assembly are changed; null, strings, Guids and all
            // other types come back as given.
            if (value?.GetType().Assembly != typeof(GraphTarget).Assembly)
            {
                return value;
            }

            foreach (var property in value.GetType().GetProperties())
            {
                // Every non-empty string property whose name ends in Path, such as
                // DependenciesPath, is replaced in place; an absolute path is only normalized.
                if (property.PropertyType == typeof(string) && property.Name.EndsWith("Path") && property.GetValue(value) is string path && path.Length > 0)
                {
                    property.SetValue(value, Path.GetFullPath(path));
                }
                else if (property.PropertyType == typeof(GraphTarget))
                {
                    // A nested target, such as RunGraph.Target, is walked the same way, and no
                    // assignment is needed because the object is changed in place.
                    Resolve(property.GetValue(value));
                }
            }

            return value;
        }
    }
}
