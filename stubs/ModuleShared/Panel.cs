// Stand-in for the control panel's own side that hosts a module: its logger, settings loader,
// platform info, task list, and the WEB_STANDIN_URL network setting.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace ModuleShared
{
	public class ConsoleLogger : ILogger
	{
		public void Debug(string message) => Write("Debug", message);
		public void Info(string message) => Write("Info", message);
		public void Activity(string message) => Write("Activity", message);
		public void Warning(string message) => Write("Warning", message);
		public void Error(string message) => Write("Error", message);
		public void WriteException(Exception ex) => Write("Error", ex.ToString());

		protected virtual void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
	}

	// Loads settings from <fileName, else the module's name>.json in the working folder, else defaults.
	public class JsonConfigSerializer : IConfigSerializer
	{
		public T Load<T>(string fileName, bool createIfMissing, object context) where T : new()
		{
			string path = string.IsNullOrEmpty(fileName) ? typeof(T).Assembly.GetName().Name + ".json" : fileName;
			return File.Exists(path)
				? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })
				: new T();
		}
	}

	public class PlatformInfo : IPlatformInfo
	{
		public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
	}

	public class RunningTasksManager : IRunningTasksManager
	{
		public RunningTask CreateTask(string name, string description, bool hidden, bool showProgress, bool cancellable, object owner, bool fastUpdates, bool important) =>
			new RunningTask { Name = name, Description = description };
	}

	// Sends every http(s)://HOST/PATH?Q that WebRequest.Create makes to <stand-in URL>HOST/PATH?Q.
	public class StandInNetwork : IWebRequestCreate
	{
		private static string standInUrl;

		public static void Use(string url)
		{
			if (standInUrl == null)
			{
				WebRequest.RegisterPrefix("http://", new StandInNetwork());
				WebRequest.RegisterPrefix("https://", new StandInNetwork());
			}
			standInUrl = url;
		}

		public WebRequest Create(Uri uri) => WebRequest.CreateHttp(standInUrl + uri.Host + uri.PathAndQuery);
	}
}
