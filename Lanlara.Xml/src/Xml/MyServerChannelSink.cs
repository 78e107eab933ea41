using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace Lanlara.Xml
{
  /// <summary>
  /// Server sink before the formatter: puts the host name or IP that the client sent in the
  /// transport header named by the key name into the CallContext under the same key, where
  /// MyTrackingHandler reads it while the call's results are marshaled.
  /// </summary>
  public class MyServerChannelSink : BaseChannelSinkWithProperties, IServerChannelSink
  {
    readonly IServerChannelSink next;
    readonly string _serverHostNameOrIpName;

    public MyServerChannelSink(IServerChannelSink next, string keyName)
    {
      this.next = next;
      _serverHostNameOrIpName = keyName;
    }

    public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders,
      Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
      object hostNameOrIp = _serverHostNameOrIpName != null ? requestHeaders[_serverHostNameOrIpName] : null;
      if (hostNameOrIp != null)
        CallContext.SetData(_serverHostNameOrIpName, hostNameOrIp.ToString());
      try
      {
        return next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
      }
      finally
      {
        if (hostNameOrIp != null)
          CallContext.FreeNamedDataSlot(_serverHostNameOrIpName);
      }
    }

    public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
    {
      sinkStack.AsyncProcessResponse(msg, headers, stream);
    }

    public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
    {
      return null;
    }

    public IServerChannelSink NextChannelSink
    {
      get { return next; }
    }
  }
}
