using System;
using System.Diagnostics;
using System.ServiceProcess;

using Codice.CM.Server;
using log4net;

namespace Codice.CM.Daemon
{
  public static class ServiceHandler
  {
    /// <summary>
    /// Installs (--installservice) or uninstalls (--uninstallservice) the service with the
    /// service manager's sc command, whose exit code it hands back; false for any other command
    /// line.
    /// </summary>
    public static bool ManageService(string serviceName, string[] args, ref int exitCode)
    {
      string scArgs;
      if (Array.IndexOf(args, "--installservice") >= 0)
        scArgs = string.Format("create \"{0}\" binPath= \"{1} --service\"",
          serviceName, typeof(ServiceHandler).Assembly.Location);
      else if (Array.IndexOf(args, "--uninstallservice") >= 0)
        scArgs = string.Format("delete \"{0}\"", serviceName);
      else
        return false;

      ProcessStartInfo startInfo = new ProcessStartInfo("sc", scArgs);
      startInfo.UseShellExecute = false;

      using (Process sc = Process.Start(startInfo))
      {
        sc.WaitForExit();
        exitCode = sc.ExitCode;
      }

      return true;
    }

    public static void NotifyMessage(string message, string level)
    {
      Console.WriteLine(message);

      if (level == "Warn")
        mLog.Warn(message);
      else
        mLog.Error(message);
    }

    public static void LaunchService(ISystemRunner runner, string serviceName)
    {
      ServiceBase.Run(new RunnerService(runner, serviceName));
    }

    static readonly ILog mLog = LogManager.GetLogger("ServiceHandler");
  }

  /// <summary>
  /// The service that the service manager starts and stops: it runs the runner's Init in a
  /// separate thread, and its CleanUp.
  /// </summary>
  internal class RunnerService : ServiceBase
  {
    internal RunnerService(ISystemRunner runner, string serviceName)
    {
      mRunner = runner;
      ServiceName = serviceName;
    }

    protected override void OnStart(string[] args)
    {
      mRunner.Init(true);
    }

    protected override void OnStop()
    {
      mRunner.CleanUp();
    }

    ISystemRunner mRunner;
  }
}
