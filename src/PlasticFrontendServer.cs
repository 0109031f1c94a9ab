/*
 * Acts as a remoting object that backends call to register. Register forwards each registration to
 * the ReceivedRegister subscribers, and subscribing and unsubscribing are synchronized.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;

using Codice.CM.SocketPass;

namespace Codice.Frontend
{
  delegate void ReceivedRegisterHandler(PlasticSocketPassServerInfo data);

  class PlasticFrontendServer : MarshalByRefObject, IPlasticFrontendServer
  {
    /// <summary>
    /// A null lease keeps the remoted singleton alive indefinitely.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    public void Register(PlasticSocketPassServerInfo data)
    {
      // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between the
      // check and the call.
      ReceivedRegisterHandler handler = mReceivedRegister;
      if (handler != null)
        handler(data);
    }

    public event ReceivedRegisterHandler ReceivedRegister
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { mReceivedRegister += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { mReceivedRegister -= value; }
    }

    ReceivedRegisterHandler mReceivedRegister;
  }
}
