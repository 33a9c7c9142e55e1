// Stand-in that plays the www.garbevo.de online-savings portal for CyraNex on 127.0.0.1.
// Usage: GarbevoPortal <port> [data file]; the data file defaults to portal.json next to the program
// or in the current folder. It does not do TLS or any page CyraNex does not call; Ctrl+C stops it.
namespace GarbevoPortal
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("Usage: GarbevoPortal <port> [data file]");
				return 2;
			}
			string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "portal.json");
			if (args.Length < 2 && !File.Exists(data))
				data = "portal.json";
			PortalServer server = new PortalServer(data);
			server.Start(port);
			Console.WriteLine("GarbevoPortal listening on http://127.0.0.1:" + port + "/ with " + data);
			ManualResetEventSlim stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			stop.Wait();
			server.Stop();
			return 0;
		}
	}
}
