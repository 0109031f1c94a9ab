using System;

namespace Codice.CM.SocketPass
{
  /// <summary>
  /// What a backend tells the frontend when it registers: its pid and its remoting port.
  /// </summary>
  [Serializable]
  public class PlasticSocketPassServerInfo
  {
    public int Pid { get; set; }

    public int Port { get; set; }
  }
}
