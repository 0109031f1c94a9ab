/*
 * Runs a front process that accepts client TCP connections and hands each one to a backend
 * process, starting a new backend when none is ready. Main sets up localization and the shared
 * PlasticBackendServers pool, and lets ServiceHandler act on service-management arguments. It then
 * calls Run, which applies command-line and configuration settings and launches daemon, service or
 * console mode with a FrontendRunner built around Startup. Startup starts a background monitor
 * thread and a background client-accept thread, and opens a local remoting endpoint. Backends
 * announce themselves at that endpoint, and each one is added to the same pool that the accept
 * loop draws from.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using log4net;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Daemon;
using Codice.CM.Server;
using Codice.CM.SocketPass;

namespace Codice.Frontend
{
  public class PlasticFrontend
  {
    /// <summary>
    /// Returns the ServiceHandler exit code when ManageService reports that it handled the
    /// arguments, and 0 after Run returns. Any exception is logged, and the process then exits with
    /// 1 instead of returning.
    /// </summary>
    public static int Main(string[] args)
    {
      InitLocalization();

      PlasticBackendServers.Logger = log;
      PlasticBackendServers.BackendArguments = args;

      LoggerSetup.SetLogConfFile("frontend.log.conf");

      try
      {
        // Starts at 1, so 1 is what Main returns if ManageService claims the arguments without
        // setting another code.
        int outExitCode = 1;

        if (ServiceHandler.ManageService(SERVICE_NAME, args, ref outExitCode))
          return outExitCode;

        FrontendArguments serverArgs = new FrontendArguments(args);

        PlasticFrontend server = new PlasticFrontend();
        server.Run(serverArgs);
      }
      catch (System.Exception ex)
      {
        log.Fatal(ex.Message);
        log.Debug(ex.Message + "\n" + ex.StackTrace);
        System.Environment.Exit(1);
      }

      return 0;
    }

    /// <summary>
    /// The steps run in this order: backend launch options and logging come first, then the edition
    /// check, then the choice of config files. Only after that are the pool limits read from
    /// ServerConf. Help is handled next, then the port overrides, and finally the launch mode.
    /// </summary>
    internal void Run(FrontendArguments sargs)
    {
      if (sargs.Exists("--frontend-exec-dir"))
        PlasticBackendServers.BackendDir = sargs.GetArgumentValue("--frontend-exec-dir");

      if (sargs.Exists("--frontend-exec-filename"))
        PlasticBackendServers.BackendExe = sargs.GetArgumentValue("--frontend-exec-filename");

      if (sargs.Exists("--frontend-exec-runtime"))
        PlasticBackendServers.BackendRuntime = sargs.GetArgumentValue("--frontend-exec-runtime");

      if (sargs.Exists("--frontend-dontspawn"))
        PlasticBackendServers.DontSpawn = true;

      // A null argument leaves the choice of log settings to LoggerSetup.
      if (sargs.Exists("--frontend-logconf"))
        LoggerSetup.ConfigureLogging(sargs.GetArgumentValue("--frontend-logconf"));
      else
        LoggerSetup.ConfigureLogging(null);

      CheckOSIsAllowed();

      // Either option alone enters this block. For whichever option is null, SetConfigurationFiles
      // keeps the ConfigFiles default.
      if (sargs.Exists("--remotingfile") || sargs.Exists("--configfile"))
      {
        string remotingFile = sargs.GetArgumentValue("--remotingfile");
        string serverConfigFile = sargs.GetArgumentValue("--configfile");
        SetConfigurationFiles(remotingFile, serverConfigFile);
      }

      // Each configured value overrides the pool default only when it is positive. For example, a
      // max-backends setting of 0 keeps whatever MaxBackends already holds.
      long nMaxMemory = ServerConf.Get().GetBackendMaxMemory();
      if (nMaxMemory > 0)
        PlasticBackendServers.MaxMemory = nMaxMemory;

      int nMaxBackends = ServerConf.Get().GetFrontendMaxBackends();
      if (nMaxBackends > 0)
        PlasticBackendServers.MaxBackends = nMaxBackends;

      int nTimeout = ServerConf.Get().GetFrontendSpawnTimeout();
      if (nTimeout > 0)
        PlasticBackendServers.SpawnTimeout = nTimeout;

      int nSpawnAttempts = ServerConf.Get().GetFrontendSpawnAttempts();
      if (nSpawnAttempts > 0)
        PlasticBackendServers.SpawnAttempts = nSpawnAttempts;

      int nMonitorInterval = ServerConf.Get().GetFrontendCheckInterval();
      if (nMonitorInterval > 0)
        mMonitorIntervalMS = nMonitorInterval;

      // Help is checked only after the edition check and the configuration reads, so a disallowed
      // OS fails with INVALID_OS even when --help is given.
      if (sargs.ShowHelp)
      {
        PrintUsage();
        return;
      }

      if (!ServerArguments.IsWindows())
        ProcessNameSetter.SetProcessName("plastic-frontend");

      // Ports given on the command line replace the configured ones. A value that is not a valid
      // long raises INVALID_PORT_FORMAT.
      if (sargs.Exists("--port"))
        ServerConf.Get().Port = GetPortFromArgument(sargs.GetArgumentValue("--port"));

      if (sargs.Exists("--frontendport"))
        ServerConf.Get().FrontendPort = GetPortFromArgument(sargs.GetArgumentValue("--frontendport"));

      FrontendRunner runner = new FrontendRunner(this, Startup);

      // When both flags are set, daemon mode takes precedence over service mode; console mode is
      // used when neither is set.
      if (sargs.RunAsDaemon)
        LaunchUnixDaemon(runner);
      else if (sargs.RunAsService)
        LaunchService(runner);
      else
        LaunchConsole(runner);

      log.Debug("System finished");
    }

    /// <summary>
    /// Does not start the service when language and users aren't configured, and reports a warning
    /// instead. Exceptions are also reported, not rethrown, so Run continues to its final log line
    /// and Main returns 0.
    /// </summary>
    void LaunchService(FrontendRunner runner)
    {
      try
      {
        if (!ServerConf.Get().AreLanguageAndUsersConfigured)
        {
          string message = Localization.GetString("SERVER_NOT_CONFIGURED_SERVICE");
          ServiceHandler.NotifyMessage(message, "Warn");
          return;
        }

        ServiceHandler.LaunchService(runner, SERVICE_NAME);
      }
      catch (System.Exception ex)
      {
        ServiceHandler.NotifyMessage(ex.Message, "Error");
      }
    }

    /// <summary>
    /// Follows the same configuration guard and error reporting as LaunchService, but starts a Unix
    /// daemon that holds the frontend lock file.
    /// </summary>
    void LaunchUnixDaemon(FrontendRunner runner)
    {
      try
      {
        if (!ServerConf.Get().AreLanguageAndUsersConfigured)
        {
          string message = Localization.GetString("SERVER_NOT_CONFIGURED_SERVICE");
          ServiceHandler.NotifyMessage(message, "Warn");
          return;
        }

        Daemon.LaunchUnixDaemon(runner, PLASTICFRONTEND_LOCK_FILE);
      }
      catch (System.Exception ex)
      {
        ServiceHandler.NotifyMessage(ex.Message, "Error");
      }
    }

    /// <summary>
    /// Initializes the runner, then reads console lines. "backends" calls ShowBackends(false) and
    /// "check" calls ShowBackends(true); any other non-empty line is ignored. An empty line, or end
    /// of input where ReadLine gives null, ends the loop.
    /// </summary>
    void LaunchConsole(FrontendRunner runner)
    {
      try
      {
        if (!ServerConf.Get().AreLanguageAndUsersConfigured)
        {
          Console.WriteLine(Localization.GetString("SERVER_NOT_CONFIGURED_CONSOLE"));
          return;
        }

        runner.Init(false);

        string input;
        do
        {
          input = Console.ReadLine();
          switch (input)
          {
            case "backends":
              PlasticBackendServers.ShowBackends(false);
              break;
            case "check":
              PlasticBackendServers.ShowBackends(true);
              break;
          }
        }
        while (!string.IsNullOrEmpty(input));
      }
      catch (System.Exception ex)
      {
        Console.WriteLine(ex.Message);
        log.Debug(ex.Message + "\n" + ex.StackTrace);
        log.Fatal(ex.Message);
        System.Environment.Exit(1);
      }
      finally
      {
        // Also runs on the early return for an unconfigured server.
        runner.CleanUp();
      }
    }

    /// <summary>
    /// If reading the language from configuration throws, an empty string is passed instead, so
    /// Localization.Init is still called.
    /// </summary>
    static void InitLocalization()
    {
      string sLanguage = null;
      try
      {
        sLanguage = ServerConf.Get().GetLanguage();
      }
      catch (Exception)
      {
        sLanguage = string.Empty;
      }

      Localization.Init(sLanguage);
    }

    internal static void PrintUsage()
    {
      Console.WriteLine("Usage: plasticfrontend.exe [options]");
      Console.WriteLine("  --help                          show this help");
      Console.WriteLine("  --installservice                install the Windows service");
      Console.WriteLine("  --uninstallservice              uninstall the Windows service");
      Console.WriteLine("  --service                       run as a Windows service");
      Console.WriteLine("  --daemon                        run as a Unix daemon");
      Console.WriteLine("  --configfile FILE               server settings (server.conf)");
      Console.WriteLine("  --remotingfile FILE             ports (remoting.conf)");
      Console.WriteLine("  --port PORT                     port for clients");
      Console.WriteLine("  --frontendport PORT             port for backend registration");
      Console.WriteLine("  --frontend-logconf FILE         log4net settings (frontend.log.conf)");
      Console.WriteLine("  --frontend-exec-dir DIR         folder of the backend executable");
      Console.WriteLine("  --frontend-exec-filename FILE   backend executable (plasticd)");
      Console.WriteLine("  --frontend-exec-runtime CMD     runtime that starts the backend");
      Console.WriteLine("  --frontend-dontspawn            never start backends");
    }

    /// <summary>
    /// Starts from a new ConfigFiles and overrides only the paths that were supplied.
    /// </summary>
    void SetConfigurationFiles(string remotingFile, string serverConfigFile)
    {
      ConfigFiles configFiles = new ConfigFiles();

      if (remotingFile != null)
        configFiles.RemotingConfigFile = remotingFile;

      if (serverConfigFile != null)
        configFiles.ServerConfigFile = serverConfigFile;

      ServerConf.SetConfigFiles(configFiles);
    }

    /// <summary>
    /// Checks the edition capability that matches the running OS. Throws INVALID_OS when the
    /// edition lacks it, which stops startup through Main's handler.
    /// </summary>
    void CheckOSIsAllowed()
    {
      bool bIsAllowed;

      if (ServerArguments.IsWindows())
        bIsAllowed = EditionManager.Get().CheckCapability(
            EnumEditionCapabilities.PlasticForWindows);
      else
        bIsAllowed = EditionManager.Get().CheckCapability(
            EnumEditionCapabilities.PlasticForNonWindows);

      if (!bIsAllowed)
        throw new CmException("INVALID_OS");
    }

    /// <summary>
    /// Any parse failure, such as an empty, non-numeric or too-large value, becomes
    /// INVALID_PORT_FORMAT.
    /// </summary>
    long GetPortFromArgument(string arg)
    {
      try
      {
        return long.Parse(arg);
      }
      catch (Exception)
      {
        throw new CmException("INVALID_PORT_FORMAT");
      }
    }

    /* STARTUP */
    void Startup(PlasticFrontend server)
    {
      // Both loops run on background threads, so neither one keeps the process alive by itself.
      // The remoting endpoint is set up only after the client listener thread has started.
      // Registrations that arrive there are routed to FrontendReceivedRegister.
      Thread monitorThread = new Thread(new ThreadStart(server.MonitorBackends));
      monitorThread.IsBackground = true;
      monitorThread.Start();

      Thread clientsThread = new Thread(new ThreadStart(server.ManageClients));
      clientsThread.IsBackground = true;
      clientsThread.Start();

      PlasticFrontendServer remotingServer = SetupRemoting();
      remotingServer.ReceivedRegister +=
          new ReceivedRegisterHandler(FrontendReceivedRegister);
    }

    void MonitorBackends()
    {
      while (true)
      {
        // Sleeps before each check, so the first check runs one full interval after startup.
        Thread.Sleep(mMonitorIntervalMS);
        PlasticBackendServers.Check();
      }
    }

    /// <summary>
    /// Listens on all IPv4 interfaces on the client port with a backlog of 5. Connections are
    /// handled one at a time: each accepted socket goes to a ready backend or a newly spawned one,
    /// or it is closed.
    /// </summary>
    void ManageClients()
    {
      Socket listen_socket = new Socket(
          AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

      int port = (int)ServerConf.Get().Port;

      IPEndPoint local_endpoint = new IPEndPoint(IPAddress.Any, port);
      listen_socket.Bind(local_endpoint);
      listen_socket.Listen(5);

      log.DebugFormat("Going to listen on port {0}", port);

      while (true)
      {
        // Get the client socket
        Socket client_socket = listen_socket.Accept();

        // Find a ready backend
        int pid;
        IPlasticBackendServer ready_be = PlasticBackendServers.FindReady(out pid);

        // Nobody available, launch a new one
        if (ready_be == null)
        {
          log.Debug("No ready backends, forking a new one!");

          ready_be = PlasticBackendServers.Spawn(out pid);
          // A null proxy or a pid of 0 from Spawn counts as a failure. The client connection is
          // dropped and the loop waits for the next one.
          if (ready_be == null || pid == 0)
          {
            // There was an error spawning the backend, close client socket and continue 
            log.Info("Couldn't find a ready backend server, closing socket.");
            client_socket.Close();
            continue;
          }
        }

        log.DebugFormat("Got client socket: {0}",
            client_socket.RemoteEndPoint.ToString());

        // Without a data socket for this pid, the client socket is duplicated for the target
        // process and sent through remoting PassSocket. DuplicateAndClose also closes the local
        // copy. With a data socket, the descriptor is sent over that socket and the backend is
        // told through PassFD.
        Socket be_socket = PlasticBackendServers.Transport(pid);
        if (be_socket == null)
        {
          // Put the socket on the wire and close ours
          var socketInformation = client_socket.DuplicateAndClose(pid);
          ready_be.PassSocket(socketInformation);
          log.DebugFormat("Passed socket to {0}.", pid);
        }
        else
        {
          mFDPasser.SendFDAndClose(client_socket, be_socket);
          ready_be.PassFD();
          client_socket.Close();
          log.DebugFormat("Passed FD to {0}.", pid);
        }
      }
    }

    /// <summary>
    /// Raised through PlasticFrontendServer when a backend registers. It builds a remoting proxy to
    /// the backend's own endpoint at the port the backend announced, and opens the data socket for
    /// its pid. Both are then added to the pool.
    /// </summary>
    static void FrontendReceivedRegister(PlasticSocketPassServerInfo data)
    {
      log.DebugFormat("Got backend on pid {0}", data.Pid);

      IPlasticBackendServer RemoteObject = (IPlasticBackendServer)Activator.GetObject(
        typeof(IPlasticBackendServer),
        "tcp://localhost:" + data.Port.ToString() + "/PlasticBackend.rem");

      Socket data_socket = mFDPasser.BackendSocket(data.Pid, true);

      PlasticBackendServers.Add(data.Pid, data.Port, RemoteObject, data_socket);
    }

    /// <summary>
    /// Exits with -1 when the frontend port is 0. Otherwise it registers a TCP channel on that port
    /// that rejects requests from other machines, and publishes PlasticFrontendServer as a
    /// singleton. It returns a local proxy so Startup can subscribe to the same instance that
    /// backends call.
    /// </summary>
    static PlasticFrontendServer SetupRemoting()
    {
      int frontendPort = (int)ServerConf.Get().FrontendPort;
      if (frontendPort == 0)
      {
        Console.WriteLine("No frontendSocketPort in remoting.conf");
        System.Environment.Exit(-1);
      }

      IDictionary channelProps = new Hashtable();
      channelProps["name"] = "plastic-socket-passing";
      channelProps["port"] = frontendPort.ToString();
      channelProps["rejectRemoteRequests"] = true;

      BinaryServerFormatterSinkProvider serverProvider =
          new BinaryServerFormatterSinkProvider();
      serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

      TcpChannel channel = new TcpChannel(channelProps, null, serverProvider);
      ChannelServices.RegisterChannel(channel, false);

      RemotingConfiguration.RegisterWellKnownServiceType(
          typeof(PlasticFrontendServer), "PlasticFrontend.rem",
          WellKnownObjectMode.Singleton);

      return (PlasticFrontendServer)Activator.GetObject(
        typeof(PlasticFrontendServer),
        "tcp://localhost:" + frontendPort.ToString() + "/PlasticFrontend.rem");
    }

    /// <summary>
    /// Shared by the static and instance members, and handed to the backend pool in Main.
    /// </summary>
    static ILog log = LogManager.GetLogger("Frontend");

    // File lock to ensure only one frontend runs simultaneously.
    private const string PLASTICFRONTEND_LOCK_FILE = "/tmp/plasticfrontend.exe.lock";

    /// <summary>
    /// Shared by ManageClients, which sends descriptors, and FrontendReceivedRegister, which opens
    /// backend data sockets.
    /// </summary>
    static PlasticSocketPassMonoFD mFDPasser = new PlasticSocketPassMonoFD();

    /// <summary>
    /// Replaced by the configured check interval when that value is positive.
    /// </summary>
    int mMonitorIntervalMS = 300000; // 5 mins

    /// <summary>
    /// Used both for ManageService in Main and for LaunchService.
    /// </summary>
    public static string SERVICE_NAME = "Plastic Frontend Server";
  }
}
