/*
 * xUnit creates one of these per test class through IClassFixture and disposes it after the last
 * test. The constructor makes the shared folder, starts the server process and polls the port
 * until it accepts TCP connections. Dispose stops the process before deleting the folder and
 * everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace FTP.Tests
{
    // Runs Debian's pyftpdlib on 127.0.0.1:21, the port that FTP.Open always uses, sharing a new temporary folder.
    public class ServerFixture : IDisposable
    {
        public const string User = "tester", Password = "secret";
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process server;

        public ServerFixture()
        {
            Directory.CreateDirectory(Root);
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -d \"{Root}\" -u {User} -P {Password}")
                { UseShellExecute = false, RedirectStandardError = true });
            // Reading stderr asynchronously drains the redirected pipe so the server cannot block
            // on a full buffer.
            server.BeginErrorReadLine();
            // Retries every 100 ms; after 100 tries (about 10 seconds) or once the process has
            // exited, the filter fails and the SocketException escapes the constructor.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", 21).Close(); return; }
                catch (SocketException) when (tries < 100 && !server.HasExited) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
