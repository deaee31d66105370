// Stands in for the outside web services (SpiGet, Mojang, the version feeds): runs StandInServer as a process.
using System;
using System.Threading;

namespace WebServices
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
			StandInServer server = new StandInServer();
			server.Start(port);
			Console.WriteLine(server.Url);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
