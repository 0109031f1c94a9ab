// Stand-in for the backend worker server (plasticd), a program of its own that is not here. It
// does what the frontend needs of a backend: started with the frontend's arguments, it listens on
// its Unix-domain path, serves IPlasticBackendServer as PlasticBackend.rem on a free TCP port and
// registers its pid and port with the frontend. Each client handed to it gets one line read and
// answered with this process's pid and that line.

using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;

using Codice.CM.ConfigureHelper;
using Codice.CM.Daemon;
using Codice.CM.Server;
using Codice.CM.SocketPass;
using Mono.Unix;
using Mono.Unix.Native;

namespace Codice.Backend
{
  class PlasticBackendServer : MarshalByRefObject, IPlasticBackendServer
  {
    static void Main(string[] args)
    {
      ServerArguments sargs = new ServerArguments(args);
      if (sargs.Exists("--remotingfile"))
      {
        ConfigFiles configFiles = new ConfigFiles();
        configFiles.RemotingConfigFile = sargs.GetArgumentValue("--remotingfile");
        ServerConf.SetConfigFiles(configFiles);
      }

      long frontendPort = sargs.Exists("--frontendport")
        ? long.Parse(sargs.GetArgumentValue("--frontendport"))
        : ServerConf.Get().FrontendPort;

      int pid = Process.GetCurrentProcess().Id;
      Socket listener = new PlasticSocketPassMonoFD().BackendSocket(pid, false);

      IDictionary channelProps = new Hashtable();
      channelProps["port"] = "0";
      BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
      serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
      TcpChannel channel = new TcpChannel(channelProps, null, serverProvider);
      ChannelServices.RegisterChannel(channel, false);

      PlasticBackendServer server = new PlasticBackendServer();
      RemotingServices.Marshal(server, "PlasticBackend.rem");

      PlasticSocketPassServerInfo info = new PlasticSocketPassServerInfo();
      info.Pid = pid;
      info.Port = new Uri(((ChannelDataStore)channel.ChannelData).ChannelUris[0]).Port;

      IPlasticFrontendServer frontend = (IPlasticFrontendServer)Activator.GetObject(
        typeof(IPlasticFrontendServer),
        "tcp://localhost:" + frontendPort + "/PlasticFrontend.rem");
      frontend.Register(info);

      // The frontend connected to the listener while it took the registration.
      if (listener != null)
        server.mTransport = listener.Accept();

      Thread.Sleep(Timeout.Infinite);
    }

    public override object InitializeLifetimeService()
    {
      return null;
    }

    public void Die()
    {
      mDying = true;
      // Exits once this call has been answered.
      ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(200); Environment.Exit(0); });
    }

    public bool CheckReady()
    {
      return !mDying;
    }

    public long GetTotalMemory()
    {
      return GC.GetTotalMemory(false);
    }

    public void PassSocket(SocketInformation socketInformation)
    {
      ServeAsync(new NetworkStream(new Socket(socketInformation), true));
    }

    public void PassFD()
    {
      GCHandle data = GCHandle.Alloc(new byte[1], GCHandleType.Pinned);
      try
      {
        Msghdr message = PlasticSocketPassMonoFD.NewMessage(data);
        UnixMarshal.ThrowExceptionForLastErrorIf(
          (int)Syscall.recvmsg(mTransport.Handle.ToInt32(), message, 0));

        int fd = BitConverter.ToInt32(message.msg_control, (int)Syscall.CMSG_DATA(message, 0));
        ServeAsync(new UnixStream(fd, true));
      }
      finally
      {
        data.Free();
      }
    }

    static void ServeAsync(Stream client)
    {
      ThreadPool.QueueUserWorkItem(delegate
      {
        using (StreamReader reader = new StreamReader(client))
        using (StreamWriter writer = new StreamWriter(client))
        {
          writer.WriteLine("plasticd {0}: {1}",
            Process.GetCurrentProcess().Id, reader.ReadLine());
        }
      });
    }

    Socket mTransport;
    volatile bool mDying;
  }
}
