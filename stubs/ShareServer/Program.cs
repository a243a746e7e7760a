// Stand-in for the RevitLiteShare share server: console entry point. Port from --port N or SHARESERVER_PORT (default 5080);
// the registration check from --verify sms|captcha (default captcha).
namespace ShareServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 5080;
            string env = Environment.GetEnvironmentVariable("SHARESERVER_PORT");
            if (!string.IsNullOrEmpty(env)) port = int.Parse(env);
            int at = Array.IndexOf(args, "--port");
            if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);

            using (ShareServerHost host = ShareServerHost.Start(port))
            {
                at = Array.IndexOf(args, "--verify");
                if (at >= 0 && at + 1 < args.Length) host.VerifyChannel = args[at + 1];
                Console.WriteLine("Share server stand-in listening on " + host.Url + " and http://localhost:" + port
                    + "; registration check: " + host.VerifyChannel);
                Console.WriteLine("Demo user: " + ShareServerHost.DemoUsername + " / " + ShareServerHost.DemoPassword
                    + " (phone " + ShareServerHost.DemoPhone + "). No licence is ever granted. Ctrl+C stops.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
