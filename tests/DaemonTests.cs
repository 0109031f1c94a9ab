/*
 * Runs LaunchUnixDaemon on a thread and checks that a client is answered by a backend. It expects
 * a second launch on the same lock file to throw while the first holds the lock. SIGTERM should
 * end the daemon and its backend.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using Codice.CM.Daemon;
using Mono.Unix.Native;
using Xunit;

namespace Codice.Frontend.Tests
{
  public class DaemonTests
  {
    [Fact]
    public void DaemonServesAloneUntilSignalled()
    {
      TestFrontend frontend = new TestFrontend();
      string lockFile = Path.GetTempFileName();

      Thread daemon = new Thread(() => Daemon.LaunchUnixDaemon(frontend.Runner, lockFile));
      daemon.Start();

      int pid = int.Parse(
        Regex.Match(frontend.Ask("daemon"), "^plasticd (\\d+): daemon$").Groups[1].Value);

      Assert.Throws<InvalidOperationException>(
        () => Daemon.LaunchUnixDaemon(frontend.Runner, lockFile));
      Assert.True(daemon.IsAlive);

      // Signals the whole test process. The daemon's UnixSignal wait receives it, and the daemon
      // goes on to CleanUp.
      Syscall.kill(Syscall.getpid(), Signum.SIGTERM);
      Assert.True(daemon.Join(30000));
      TestFrontend.WaitFor(() => !TestFrontend.IsPlasticd(pid));
    }
  }
}
