/*
 * Runs the bundled PHP built-in web server on a loopback port and publishes its address in Url.
 * Start picks a free port, launches php with the bundled php.ini and the web folder as document
 * root, then polls the port until it accepts connections. Stop kills the process and clears Url so
 * that Start can launch again. Url and the process handle are static state shared by both methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Imlo
{
    /// <summary>
    /// Дастур ёнидаги PHP хизмати (php/php.exe ва web/api.php). Бўш портда
    /// 127.0.0.1 да кўтарилади ва интерфейс шу ердан иш олади.
    /// </summary>
    static class LocalServer
    {
        public static string Url;                 // "http://127.0.0.1:PORT/" ёки null
        static Process proc;

        static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        static string Php { get { return Path.Combine(Dir, "php", "php.exe"); } }
        static string Web { get { return Path.Combine(Dir, "web"); } }

        public static bool Available
        {
            get { return File.Exists(Php) && File.Exists(Path.Combine(Web, "api.php")); }
        }

        /// <summary>Хизматни кўтариб URL қайтаради; ноқулай бўлса — null.</summary>
        public static string Start()
        {
            // While a server is up, repeated calls return the cached Url without launching another
            // process.
            if (Url != null) return Url;
            if (!Available) return null;
            int port = FreePort();
            var psi = new ProcessStartInfo(Php)
            {
                Arguments = "-c \"" + Path.Combine(Dir, "php", "php.ini") +
                            "\" -S 127.0.0.1:" + port + " -t \"" + Web + "\"",
                WorkingDirectory = Web,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try { proc = Process.Start(psi); } catch { return null; }
            // If php does not accept a connection within 8000 ms, the process is killed and Start
            // returns null.
            if (!WaitReady(port, 8000)) { Stop(); return null; }
            Url = "http://127.0.0.1:" + port + "/";
            return Url;
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read back and then released
        /// for php to take.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A connection is tried every 100 ms until ms milliseconds pass; a successful connect
        /// means php is listening, and an exited process ends the wait early with false.
        /// </summary>
        static bool WaitReady(int port, int ms)
        {
            int stop = Environment.TickCount + ms;
            while (Environment.TickCount < stop)
            {
                if (proc != null && proc.HasExited) return false;  // php тўхтади
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                }
                catch { System.Threading.Thread.Sleep(100); }
            }
            return false;
        }

        public static void Stop()
        {
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            // Url is cleared, so the next Start launches a new server.
            proc = null;
            Url = null;
        }
    }
}
