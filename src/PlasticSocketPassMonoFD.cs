using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Codice.CM.Daemon;
using Mono.Unix;
using Mono.Unix.Native;

namespace Codice.CM.SocketPass
{
  /// <summary>
  /// Hands client sockets to backends on Unix: as descriptors sent with SCM_RIGHTS over a
  /// Unix-domain socket whose path is made from the backend's pid.
  /// </summary>
  public class PlasticSocketPassMonoFD
  {
    /// <summary>
    /// The Unix-domain socket to the backend with that pid: connected to it when connect is set
    /// (the frontend's side), else bound and listening (the backend's side). Null on Windows,
    /// where sockets are passed with DuplicateAndClose.
    /// </summary>
    public Socket BackendSocket(int pid, bool connect)
    {
      if (ServerArguments.IsWindows())
        return null;

      string path = Path.Combine(Path.GetTempPath(), "plasticd-" + pid + ".sock");
      Socket socket = new Socket(
        AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

      if (connect)
      {
        socket.Connect(new UnixEndPoint(path));
        return socket;
      }

      File.Delete(path);
      socket.Bind(new UnixEndPoint(path));
      socket.Listen(1);
      return socket;
    }

    public void SendFDAndClose(Socket client, Socket transport)
    {
      GCHandle data = GCHandle.Alloc(new byte[1], GCHandleType.Pinned);
      try
      {
        Msghdr message = NewMessage(data);

        Cmsghdr header = new Cmsghdr();
        header.cmsg_len = (long)Syscall.CMSG_LEN(sizeof(int));
        header.cmsg_level = UnixSocketProtocol.SOL_SOCKET;
        header.cmsg_type = UnixSocketControlMessage.SCM_RIGHTS;
        header.WriteToBuffer(message, 0);

        BitConverter.GetBytes(client.Handle.ToInt32()).CopyTo(
          message.msg_control, Syscall.CMSG_DATA(message, 0));

        UnixMarshal.ThrowExceptionForLastErrorIf(
          (int)Syscall.sendmsg(transport.Handle.ToInt32(), message, 0));
      }
      finally
      {
        data.Free();
      }

      // Mono shuts a socket down for reading when it closes it, which would end the connection
      // just passed too: the descriptor is pointed at /dev/null first, so only that is closed.
      int devNull = Syscall.open("/dev/null", OpenFlags.O_RDWR);
      Syscall.dup2(devNull, client.Handle.ToInt32());
      Syscall.close(devNull);
      client.Close();
    }

    /// <summary>
    /// A message that carries the pinned byte of data and has room for one descriptor.
    /// </summary>
    public static Msghdr NewMessage(GCHandle data)
    {
      Msghdr message = new Msghdr();
      message.msg_iov = new Iovec[] { new Iovec() };
      message.msg_iov[0].iov_base = data.AddrOfPinnedObject();
      message.msg_iov[0].iov_len = 1;
      message.msg_iovlen = 1;
      message.msg_control = new byte[Syscall.CMSG_SPACE(sizeof(int))];
      message.msg_controllen = message.msg_control.Length;
      return message;
    }
  }
}
