/*
 * Runs a supplied startup routine for the frontend, either inline or on a thread-pool thread, then
 * logs and prints the assembly title, version and elapsed milliseconds. CleanUp tells every
 * registered backend to die.
 */
using System;
using System.Threading;
using System.Reflection;
using Codice.CM.Server;
using log4net;

namespace Codice.Frontend
{
  delegate void FrontendRunnerHandler(PlasticFrontend frontend);

  internal class FrontendRunner : ISystemRunner
  {
    private PlasticFrontend mFrontend = null;
    FrontendRunnerHandler mRun = null;
    public FrontendRunner(
      PlasticFrontend frontend, FrontendRunnerHandler run)
    {
      mFrontend = frontend;
      mRun = run;
    }

    public void Init(bool bInitInSeparateThread)
    {
      // When a separate thread is requested, Init returns right after queuing, so the reported
      // startup time leaves out the routine's own work.
      int iStartTimer = Environment.TickCount;

      if (bInitInSeparateThread)
      {
          ThreadPool.QueueUserWorkItem(InitServicesThread, mFrontend);
      }
      else
      {
          mRun(mFrontend);
      }

      mLog.Info("Frontend server ready");

      var titleAttributes = (AssemblyTitleAttribute)
            Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                typeof(AssemblyTitleAttribute));

      string strFmt = string.Format(
          "{0} frontend daemon up. {1} {2} ms startup time",
          titleAttributes.Title,
          Assembly.GetExecutingAssembly().GetName().Version,
          Environment.TickCount - iStartTimer);

      mLog.Info(strFmt);
      Console.WriteLine(strFmt);
    }

    /// <summary>
    /// Thread-pool callback: the frontend arrives as the state object that was passed to
    /// QueueUserWorkItem.
    /// </summary>
    private void InitServicesThread(object param)
    {
        mRun((PlasticFrontend)param);
    }

    public void CleanUp()
    {
      PlasticBackendServers.KillAll();

      mLog.Debug("Cleanup");
    }

    static readonly ILog mLog = LogManager.GetLogger("FrontendDaemon");
  }
}
