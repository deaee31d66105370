// Example host: the control panel's part in loading the module, and no more. It creates ModuleMain with the
// panel stand-in's classes, calls Init and PostInit, then reads commands, one a line, from standard input:
// start, stop, set <node> <value>, choices <node>, <WebMethod> <JSON object of named arguments>, quit.
using MinecraftModule;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

string standInUrl = Environment.GetEnvironmentVariable("WEB_STANDIN_URL");
if (!string.IsNullOrEmpty(standInUrl))
	StandInNetwork.Use(standInUrl);

var log = new ConsoleLogger();
Utilities.DefaultLogger = log;
var module = new ModuleMain(log, new JsonConfigSerializer(), new PlatformInfo(), new RunningTasksManager());
module.Init(out IApplicationWrapper app, out WebMethodsBase api);
module.PostInit();
SettingStore settings = module.SettingStores.Single();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
	string[] words = line.Trim().Split(' ', 2);
	string rest = words.Length > 1 ? words[1].Trim() : "";
	try
	{
		switch (words[0])
		{
			case "":
				break;
			case "start":
				Print(app.Start());
				break;
			case "stop":
				app.Stop();
				break;
			case "set":
				string[] setting = rest.Split(' ', 2);
				settings.SetValue(setting[0], setting.Length > 1 ? setting[1] : "");
				break;
			case "choices":
				Print(settings.GetSelectionValues(rest, app));
				break;
			default:
				Print(await Call(api, words[0], rest == "" ? new JObject() : JObject.Parse(rest)));
				break;
		}
	}
	catch (Exception ex)
	{
		Console.WriteLine($"[Error] {(ex is TargetInvocationException ? ex.InnerException : ex).Message}");
	}
}
app.Stop();

// Calls a public method of the web API with its arguments by name, as the panel's web API does.
static async Task<object> Call(WebMethodsBase api, string name, JObject args)
{
	MethodInfo method = api.GetType().GetMethod(name) ?? throw new MissingMethodException("No such web method: " + name);
	object[] values = method.GetParameters()
		.Select(p => args.GetValue(p.Name, StringComparison.OrdinalIgnoreCase)?.ToObject(p.ParameterType)
			?? (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null))
		.ToArray();
	object result = method.Invoke(method.IsStatic ? null : api, values);
	if (result is Task task)
	{
		await task;
		result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
	}
	return result;
}

static void Print(object result) => Console.WriteLine(result is JSONRawResponse raw ? raw.Data : JsonConvert.SerializeObject(result));
