/*
 * Holds the event through which raw device response packs and their device index reach
 * subscribers; Communication.Start subscribes SendMessageToMiddleware to it.
 */
using System;

namespace QUATELIN {
  public class ResponseEvents {
    public event ResponseReceivedEventHandler ResponseReceived;

    /// <summary>
    /// Raising it with no subscriber does nothing.
    /// </summary>
    public virtual void OnResponseReceived(ResponseReceivedEventArgs e) {
      if (ResponseReceived != null) {
        ResponseReceived(this, e);
      }
    }

    public class ResponseReceivedEventArgs : EventArgs {
      public byte[] DataBytes { get; }
      public int DeviceID { get; }

      public ResponseReceivedEventArgs(byte[] dataBytes, int deviceID) {
        DataBytes = dataBytes;
        DeviceID = deviceID;
      }
    }

    public delegate void ResponseReceivedEventHandler(object sender, ResponseReceivedEventArgs e);
  }      
}
