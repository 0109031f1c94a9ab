using System;

namespace Codice.CM.Daemon
{
  /// <summary>
  /// The command line of a server: flags, and the value that follows a flag.
  /// </summary>
  public class ServerArguments
  {
    public ServerArguments(string[] args)
    {
      mArgs = args;
    }

    public bool Exists(string name)
    {
      return Array.IndexOf(mArgs, name) >= 0;
    }

    /// <summary>
    /// The argument after the flag; null when the flag is absent or has nothing after it.
    /// </summary>
    public string GetArgumentValue(string name)
    {
      int index = Array.IndexOf(mArgs, name);
      if (index < 0 || index + 1 >= mArgs.Length)
        return null;

      return mArgs[index + 1];
    }

    public bool ShowHelp
    {
      get { return Exists("--help"); }
    }

    public bool RunAsDaemon
    {
      get { return Exists("--daemon"); }
    }

    public bool RunAsService
    {
      get { return Exists("--service"); }
    }

    public static bool IsWindows()
    {
      return Environment.OSVersion.Platform != PlatformID.Unix
        && Environment.OSVersion.Platform != PlatformID.MacOSX;
    }

    string[] mArgs;
  }
}
