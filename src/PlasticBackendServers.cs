/*
 * Keeps a process-wide registry of backend server processes, keyed by pid, and starts new ones
 * when needed. A spawned process becomes usable only once Add registers it; Add then signals
 * spawn_event so Spawn(out pid) can pick a backend through FindReady, which tries the least-loaded
 * candidates first. Check polls each backend's memory, marks those over MaxMemory as quitting,
 * queues them in quit and starts a replacement; queued backends are told to die at the next Add.
 * All tables are static and guarded by lock(backends), which is re-entrant, so Delete and Spawn
 * may be called while it is held.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using Diag = System.Diagnostics;

using Codice.CM.SocketPass;
using log4net;

namespace Codice.Frontend
{
  public class PlasticBackendServers
  {
    public static ILog Logger
    {
      set
      {
        logger = value;
      }
    }

    public static string BackendDir
    {
      get
      {
        return backend_dir;
      }
      set
      {
        backend_dir = value;
      }
    }
    public static string BackendExe
    {
      get
      {
        return backend_exe;
      }
      set
      {
        backend_exe = value;
      }
    }
    public static string BackendRuntime
    {
      get
      {
        return backend_runtime;
      }
      set
      {
        backend_runtime = value;
      }
    }

    /// <summary>
    /// Joins the parts with single spaces into the one command-line string that Spawn passes on;
    /// e.g. {"-a", "b"} gives "-a b". Parts are not quoted.
    /// </summary>
    public static string[] BackendArguments
    {
      set
      {
        StringBuilder b = new StringBuilder();

        bool first = true;
        foreach (string s in value)
        {
          if (!first)
            b.Append(" ");
          b.Append(s);
          first = false;
        }

        backend_args = b.ToString();
      }
    }

    public static bool DontSpawn
    {
      get
      {
        return dontspawn;
      }
      set
      {
        dontspawn = value;
      }
    }

    public static long MaxMemory
    {
      get
      {
        return mMaxMemory;
      }
      set
      {
        mMaxMemory = value;
      }
    }

    public static int SpawnTimeout
    {
      get
      {
        return mSpawnTimeout;
      }
      set
      {
        mSpawnTimeout = value;
      }
    }

    public static int SpawnAttempts
    {
      get
      {
        return mMaxSpawnAttempts;
      }
      set
      {
        mMaxSpawnAttempts = value;
      }
    }

    public static int MaxBackends
    {
      get
      {
        return mMaxBackends;
      }
      set
      {
        mMaxBackends = value;
      }
    }

    /// <summary>
    /// Rebuilds ordered_backends from backends, leaving out DontUse entries, and sorts it with
    /// BackendComparer so FindReady tries non-quitting backends in ascending memory order. Callers
    /// must hold lock(backends).
    /// </summary>
    private static void UpdateOrdered()
    {
      ordered_backends.Clear();
      foreach (DictionaryEntry d in backends)
      {
        Backend backend = (Backend)d.Value;

        if (backend.DontUse)
          continue;

        ordered_backends.Add(backend);
      }

      ordered_backends.Sort(mBackendComparer);

      if (logger != null)
      {
        logger.Debug("Backend order:");

        for (int i = 0; i < ordered_backends.Count; i++)
        {
          Backend backend = (Backend)ordered_backends[i];
          logger.DebugFormat("{0}: {1} ({2} bytes, quit: {3})",
                                  i, backend.Pid, backend.Memory, backend.Quitting);
        }
      }
    }

    /// <summary>
    /// Registers a newly started backend. Backends queued in quit are first marked DontUse and told
    /// to die, with communication errors ignored, since the newcomer replaces them. They stay in
    /// backends but drop out of the ordering.
    /// </summary>
    public static void Add(
      int pid, int port, IPlasticBackendServer backendserver, Socket transport)
    {
      lock (backends)
      {
        foreach (DictionaryEntry d in quit)
        {
          Backend backend = (Backend)d.Value;

          try
          {
            if (logger != null)
              logger.DebugFormat("Telling backend on pid {0} to die",
                                 backend.Pid);

            backend.DontUse = true;
            backend.BackendServer.Die();
          }
          catch (SocketException)
          {
          }
          catch (RemotingException)
          {
          }
        }

        quit.Clear();

        // The quitters handled above no longer count, so with MaxBackends 3 and two active
        // backends the newcomer is kept, while with three active it is told to die. Returning here
        // skips spawn_event.Set, so a waiter in Spawn(out pid) runs until its timeout.
        if (BackendCount() >= mMaxBackends)
        {
          if (logger != null)
            logger.InfoFormat("Got new backend on {0}, but there are already enough running.  Telling it to die.", pid);
          backendserver.Die();
          return;
        }

        // Hashtable.Add throws if this pid is already registered.
        backends.Add(pid, new Backend(backendserver, transport, port, pid));

        if (logger != null)
        {
          logger.Debug("Backend list:");
          foreach (DictionaryEntry d in backends)
          {
            Backend backend = (Backend)d.Value;
            logger.DebugFormat("{0} ({1} bytes, quit: {2})",
                               backend.Pid, backend.Memory, backend.Quitting);
          }
        }

        UpdateOrdered();
      }

      // Set outside the lock; it wakes Spawn(out pid) early instead of letting it wait out
      // SpawnTimeout.
      spawn_event.Set();
    }

    public static void Delete(int pid)
    {
      lock (backends)
      {
        backends.Remove(pid);
        UpdateOrdered();

        if (logger != null)
        {
          logger.Debug("Backend list:");
          foreach (DictionaryEntry d in backends)
          {
            Backend backend = (Backend)d.Value;
            logger.DebugFormat("{0} ({1} bytes, quit: {2})",
                             backend.Pid, backend.Memory, backend.Quitting);
          }
        }
      }
    }

    /// <summary>
    /// Walks the ordered list and returns the first backend whose CheckReady answers true, with pid
    /// set to that backend. Backends that fail with socket or remoting errors are collected and
    /// deleted after the loop, because Delete rebuilds ordered_backends while it is being walked.
    /// If a ready backend is found first, earlier failures stay listed. On null, pid holds the last
    /// pid looked at, or 0 if the list is empty.
    /// </summary>
    public static IPlasticBackendServer FindReady(out int pid)
    {
      pid = 0;
      Hashtable remove = new Hashtable();
      lock (backends)
      {
        for(int i = 0; i < ordered_backends.Count; i++)
        {
          Backend backend = (Backend)ordered_backends[i];
          pid = backend.Pid;

          try
          {
            if (backend.BackendServer.CheckReady())
            {
              return backend.BackendServer;
            }
          }
          catch (SocketException)
          {
            remove.Add(pid, backend);
          }
          catch (RemotingException)
          {
            remove.Add(pid, backend);
          }
        }


        foreach (DictionaryEntry d in remove)
        {
          Backend backend = (Backend)d.Value;
          pid = backend.Pid;

          if (logger != null)
            logger.DebugFormat("Removing pid {0} from the backend list", pid);

          Delete(pid);
        }

        remove.Clear();
      }

      return null;
    }

    /// <summary>
    /// Refreshes every registered backend's memory figure, DontUse ones included, and drops those
    /// that cannot be reached. A backend over MaxMemory is marked Quitting, queued once in quit,
    /// and a replacement is started. Because BackendCount ignores quitting entries, the replacement
    /// is allowed even when the count was at MaxBackends.
    /// </summary>
    public static void Check()
    {
      Hashtable remove = new Hashtable();
      lock (backends)
      {
        foreach (DictionaryEntry d in backends)
        {
          Backend backend = (Backend)d.Value;
          int pid = backend.Pid;

          try
          {
            long memory = backend.BackendServer.GetTotalMemory();

            backend.Memory = memory;

            if (logger != null)
              logger.DebugFormat(
                              "Backend at {0} reports using {1} bytes",
                              pid, memory);

            if (memory > mMaxMemory)
            {
              backend.Quitting = true;
              if (quit[pid] == null)
                quit.Add(pid, backend);

              Spawn();

              if (logger != null)
                logger.DebugFormat("Backend at {0} is too bloated, will tell it to quit", pid);
            }
          }
          catch (SocketException)
          {
            remove.Add(pid, backend);
          }
          catch (RemotingException)
          {
            remove.Add(pid, backend);
          }
        }

        foreach (DictionaryEntry d in remove)
        {
          Backend backend = (Backend)d.Value;
          int pid = backend.Pid;

          if (logger != null)
            logger.DebugFormat("Removing pid {0} from the backend list", pid);

          Delete(pid);
        }

        remove.Clear();

        // Memory and Quitting changed above, so the order must be redone; Delete only rebuilt it
        // for removals.
        ordered_backends.Sort(mBackendComparer);
      }
    }

    /// <summary>
    /// Puts quitting backends after the others, then orders by reported memory, lowest first:
    /// A(quitting, 100), B(200), C(50) sorts as C, B, A.
    /// </summary>
    class BackendComparer : IComparer
    {
      int IComparer.Compare(Object x, Object y)
      {
        Backend xback = x as Backend;
        Backend yback = y as Backend;

        if (xback.Quitting && !yback.Quitting)
          return 1;

        if (yback.Quitting && !xback.Quitting)
          return -1;

        return xback.Memory.CompareTo(yback.Memory);
      }
    }

    /// <summary>
    /// Counts backends that are neither DontUse nor Quitting; this is the figure compared with
    /// MaxBackends. Callers hold lock(backends).
    /// </summary>
    private static int BackendCount()
    {
      int result = 0;

      foreach (DictionaryEntry kvp in backends)
      {
        Backend backend = (Backend)kvp.Value;

        if (!backend.DontUse && !backend.Quitting)
        {
          result++;
        }
      }
      return result;
    }

    /// <summary>
    /// Starts one backend process without waiting for it, unless spawning is disabled or the active
    /// count has reached MaxBackends. The count is checked under the lock and the process is
    /// started after releasing it, except when the caller already holds the lock, as Check does.
    /// </summary>
    private static void Spawn()
    {
      if (dontspawn)
        return;

      int spawned;

      lock (backends)
      {
        spawned = BackendCount();

        if (spawned >= mMaxBackends)
        {
          if (logger != null)
            logger.InfoFormat("Reached max backend count {0} >= {1} ({2} quitting), not spawning more",
                                 spawned,
                                 mMaxBackends,
                                 quit.Count
                                 );
          return;
        }
      }


      Diag.Process p = new Diag.Process();
      p.StartInfo.UseShellExecute = false;

      // Under Mono the child gets TERM set to dumb. Removing it first keeps Add from throwing when
      // the variable already exists.
      if (running_on_mono)
      {
        p.StartInfo.EnvironmentVariables.Remove("TERM");
        p.StartInfo.EnvironmentVariables.Add("TERM", "dumb");
      }

      // With a runtime set, the runtime is the program and the backend executable path becomes its
      // first argument; otherwise the executable runs directly. Both resolve against BackendDir,
      // which is also the working directory.
      if (backend_runtime != null)
      {
        p.StartInfo.FileName = backend_runtime;
        p.StartInfo.Arguments = Path.Combine(backend_dir, backend_exe) + " " + backend_args;
      }
      else
      {
        p.StartInfo.FileName = Path.Combine(backend_dir, backend_exe);
        p.StartInfo.Arguments = backend_args;
      }

      p.StartInfo.WorkingDirectory = backend_dir;
      p.Start();
      // Dispose releases only this Process object; the child keeps running.
      p.Dispose();
    }

    /// <summary>
    /// Starts a backend and waits for any backend to become ready. attempts counts retries after
    /// the first, so with SpawnAttempts 3 up to four spawns are tried: attempts goes 0, 1, 2, 3 and
    /// the condition fails at 3 &lt; 3. FindReady may return an already running backend rather than
    /// the new one. Returns null with pid 0 when DontSpawn is set.
    /// </summary>
    public static IPlasticBackendServer Spawn(out int pid)
    {
      if (dontspawn)
      {
        pid = 0;
        return null;
      }

      int attempts = 0;
      IPlasticBackendServer backend;
      do
      {
        // Reset before Spawn, so the new backend's registration is not cleared.
        spawn_event.Reset();
        Spawn();

        // Returns when Add signals or after SpawnTimeout milliseconds (10000 by default);
        // FindReady runs either way.
        spawn_event.WaitOne(mSpawnTimeout);

        backend = FindReady(out pid);

        if (backend == null && logger != null)
          logger.InfoFormat("Backend spawn timeout, trying again");
      }
      while (backend == null && attempts++ < mMaxSpawnAttempts);

      return backend;
    }

    /// <summary>
    /// The pid must be registered: the Hashtable indexer returns null for an unknown key.
    /// </summary>
    public static Socket Transport(int pid)
    {
      lock (backends)
      {
        Backend backend = (Backend)backends[pid];

        return backend.Transport;
      }
    }

    /// <summary>
    /// With check true, Check first refreshes memory figures and drops unreachable backends before
    /// the dump.
    /// </summary>
    public static void ShowBackends(bool check)
    {
      if (check)
        Check();

      lock (backends)
      {
        System.Console.WriteLine("Backend dump:");
        foreach (DictionaryEntry d in backends)
        {
          Backend backend = (Backend)d.Value;
          System.Console.WriteLine("Backend pid: {0}, port: {1} quitting: {2}",
              backend.Pid, backend.Port, backend.DontUse);
        }

        System.Console.WriteLine("------------------");
      }
    }

    /// <summary>
    /// Tells each backend to die, ignoring communication errors, then empties backends.
    /// </summary>
    public static void KillAll()
    {
      lock (backends)
      {
        foreach (DictionaryEntry d in backends)
        {
          Backend backend = (Backend)d.Value;

          try
          {
            backend.BackendServer.Die();
          }
          catch (SocketException)
          {
          }
          catch (RemotingException)
          {
          }
        }

        backends.Clear();
      }
    }

    /// <summary>
    /// Per-process record. Check sets Quitting when memory is over the limit, which only pushes the
    /// backend to the end of the order. Add sets DontUse once the backend has been told to die,
    /// which removes it from the order. Both exclude it from BackendCount.
    /// </summary>
    class Backend
    {
      public Backend(IPlasticBackendServer backend, Socket transport, int port, int pid)
      {
        this.backend = backend;
        this.transport = transport;
        this.port = port;
        this.pid = pid;

        dontuse = false;
      }

      public IPlasticBackendServer BackendServer
      {
        get
        {
          return backend;
        }
      }

      public Socket Transport
      {
        get
        {
          return transport;
        }
      }

      public int Port
      {
        get
        {
          return port;
        }
      }

      public int Pid
      {
        get
        {
          return pid;
        }
      }

      public long Memory
      {
        get
        {
          return memory;
        }
        set
        {
          memory = value;
        }
      }

      public bool Quitting
      {
        get
        {
          return quitting;
        }
        set
        {
          quitting = value;
        }
      }

      public bool DontUse
      {
        get
        {
          return dontuse;
        }
        set
        {
          dontuse = value;
        }
      }

      IPlasticBackendServer backend;
      int port;
      int pid;
      Socket transport;
      long memory;
      bool quitting;
      bool dontuse;
    }

    static bool dontspawn = false;
    /// <summary>
    /// Byte limit that Check compares with each backend's reported GetTotalMemory.
    /// </summary>
    static long mMaxMemory = 3221225472;

    static int mMaxSpawnAttempts = 3;
    static int mSpawnTimeout = 10000;
    static int mMaxBackends = 3;

    static BackendComparer mBackendComparer = new BackendComparer();

    /// <summary>
    /// Detects the Mono runtime by whether its Mono.Runtime type can be loaded.
    /// </summary>
    static bool running_on_mono = System.Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// backends maps pid to Backend and is the lock object for all of these tables. quit holds
    /// pid-to-Backend entries waiting to be told to die by the next Add. ordered_backends is the
    /// sorted view rebuilt by UpdateOrdered.
    /// </summary>
    static Hashtable backends = new Hashtable();
    static Hashtable quit = new Hashtable();
    static ArrayList ordered_backends = new ArrayList();

    static ILog logger = null;
    static string backend_dir = ".";
    static string backend_exe = "plasticd";
    static string backend_runtime = null;
    static string backend_args = null;

    /// <summary>
    /// Manual-reset, so once Add sets it, it stays signalled until Spawn(out pid) resets it.
    /// </summary>
    static ManualResetEvent spawn_event = new ManualResetEvent(false);
  }
}
