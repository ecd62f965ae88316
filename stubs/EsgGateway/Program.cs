// A small stand-in for the gateway server (ESG), written from what IxleTo sends and expects: the
// real gateway can't be had here. This file reads the command line and starts Gateway.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace EsgGateway
{
    static class Program
    {
        const string Usage = "EsgGateway.exe --cert FILE.pfx [--cert-password PASSWORD] [--port N] [--user NAME --password PASSWORD] [--token TOKEN]";

        /// <summary>
        /// Options come in pairs, name then value. Port 0 (the default) lets the system pick one; the
        /// port in use is printed.
        /// </summary>
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-', '/')] = args[i + 1];
            }
            if (args.Length % 2 != 0 || !options.TryGetValue("cert", out string certFile))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            options.TryGetValue("cert-password", out string certPassword);
            options.TryGetValue("user", out string user);
            options.TryGetValue("password", out string password);
            options.TryGetValue("token", out string token);
            options.TryGetValue("port", out string port);

            var gateway = new Gateway(new X509Certificate2(certFile, certPassword), user, password, token, Console.Out);
            gateway.Start(int.Parse(port ?? "0"));
            Console.WriteLine($"EsgGateway listening on 127.0.0.1:{gateway.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
