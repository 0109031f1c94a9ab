using System.Net.Sockets;

namespace Codice.CM.SocketPass
{
  /// <summary>
  /// What the frontend asks of a registered backend worker, over remoting.
  /// </summary>
  public interface IPlasticBackendServer
  {
    void Die();

    bool CheckReady();

    long GetTotalMemory();

    /// <summary>
    /// Takes a client socket duplicated for this process (Windows).
    /// </summary>
    void PassSocket(SocketInformation socketInformation);

    /// <summary>
    /// Takes the client descriptor that the frontend has just sent over the Unix-domain transport.
    /// </summary>
    void PassFD();
  }
}
