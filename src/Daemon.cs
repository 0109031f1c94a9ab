using System;
using System.Runtime.InteropServices;

using Codice.CM.Server;
using log4net;
using Mono.Unix;
using Mono.Unix.Native;

namespace Codice.CM.Daemon
{
  public static class Daemon
  {
    /// <summary>
    /// Runs the runner with no console until SIGTERM or SIGINT, then cleans up. The lock on
    /// lockFile keeps a second daemon out; it goes with the descriptor, so it never outlives this
    /// daemon.
    /// </summary>
    public static void LaunchUnixDaemon(ISystemRunner runner, string lockFile)
    {
      int fd = Syscall.open(lockFile, OpenFlags.O_RDWR | OpenFlags.O_CREAT,
        FilePermissions.DEFFILEMODE);
      UnixMarshal.ThrowExceptionForLastErrorIf(fd);

      try
      {
        if (flock(fd, LOCK_EX | LOCK_NB) != 0)
          throw new InvalidOperationException(string.Format(
            "Another frontend daemon is running: {0} is locked.", lockFile));

        UnixSignal[] signals = new UnixSignal[] {
          new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };

        runner.Init(false);

        int index = UnixSignal.WaitAny(signals);
        mLog.InfoFormat("Got {0}, stopping", signals[index].Signum);

        runner.CleanUp();

        foreach (UnixSignal signal in signals)
          signal.Dispose();
      }
      finally
      {
        Syscall.close(fd);
      }
    }

    [DllImport("libc")]
    static extern int flock(int fd, int operation);

    const int LOCK_EX = 2;
    const int LOCK_NB = 4;

    static readonly ILog mLog = LogManager.GetLogger("Daemon");
  }
}
