// Stand-in for the control panel's SDK (ModuleShared): the types a module is built from and
// hands back to the panel, with only the members that the module uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
	public abstract class AppModule
	{
		public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
		public virtual void PostInit() { }
		public virtual bool HasFrontendContent => false;
		public abstract IEnumerable<SettingStore> SettingStores { get; }
	}

	// The running application, which the panel starts and stops.
	public interface IApplicationWrapper
	{
		ApplicationState State { get; }
		ActionResult Start();
		void Stop();
	}

	public abstract class WebMethodsBase { }

	// JSON text that the web API returns as it is.
	public class JSONRawResponse
	{
		public string Data { get; }
		public JSONRawResponse(string data) { Data = data; }
	}

	public class ActionResult
	{
		public bool Status { get; private set; }
		public string Reason { get; private set; }

		public static ActionResult Success => new ActionResult { Status = true };
		public static ActionResult FailureReason(string reason) => new ActionResult { Status = false, Reason = reason };
	}

	public class SimpleUser
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}

	public enum ApplicationState { Stopped, Starting, Ready, Stopping, Failed }

	public enum SupportedOS { Windows, Linux }

	public enum TaskState { Running, Completed, Failed }

	public interface IPlatformInfo
	{
		SupportedOS OS { get; }
	}

	public interface ILogger
	{
		void Debug(string message);
		void Info(string message);
		void Activity(string message);
		void Warning(string message);
		void Error(string message);
		void WriteException(Exception ex);
	}

	public interface IConfigSerializer
	{
		T Load<T>(string fileName, bool createIfMissing, object context) where T : new();
	}

	public interface IRunningTasksManager
	{
		RunningTask CreateTask(string name, string description, bool hidden, bool showProgress, bool cancellable, object owner, bool fastUpdates, bool important);
	}

	public class RunningTask
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public TaskState State { get; private set; } = TaskState.Running;
		public string EndReason { get; private set; }
		public int ProgressPercent { get; set; }

		public void End(TaskState state, string reason)
		{
			(State, EndReason) = (state, reason);
			Utilities.DefaultLogger.Activity($"Task '{Name}' ended: {state} {reason}");
		}
	}

	public static class Utilities
	{
		public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

		public static IEnumerable<T> EnumerableFrom<T>(params T[] items) => items;

		// Downloads url to path, showing progress on task; a failed download ends the task, a good one only when endTask.
		public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask task, bool endTask, string userAgent)
		{
			using var client = new WebClient { Headers = { [HttpRequestHeader.UserAgent] = userAgent } };
			client.DownloadProgressChanged += (s, e) => task.ProgressPercent = e.ProgressPercentage;
			try
			{
				await client.DownloadFileTaskAsync(url, path);
			}
			catch (Exception ex)
			{
				task.End(TaskState.Failed, ex.Message);
				return false;
			}
			if (endTask)
				task.End(TaskState.Completed, "");
			return true;
		}

		public static string RegexReplace(this string input, string pattern, string replacement, RegexOptions options = RegexOptions.None) =>
			Regex.Replace(input, pattern, replacement, options);
	}

	public static class SelectionSources
	{
		// This machine's IPv4 and IPv6 addresses.
		public static List<string> IPSelectionSourcev6(object context, IApplicationWrapper app) => NetworkInterface.GetAllNetworkInterfaces()
			.SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToList();
	}
}
