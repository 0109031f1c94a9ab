using System.Runtime.InteropServices;
using System.Text;

namespace Codice.CM.Daemon
{
  /// <summary>
  /// Names the running process (what ps and /proc/PID/comm show) through Linux's prctl.
  /// </summary>
  public static class ProcessNameSetter
  {
    public static void SetProcessName(string name)
    {
      prctl(PR_SET_NAME, Encoding.ASCII.GetBytes(name + "\0"), 0, 0, 0);
    }

    [DllImport("libc")]
    static extern int prctl(int option, byte[] arg2, ulong arg3, ulong arg4, ulong arg5);

    const int PR_SET_NAME = 15;
  }
}
