using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace Lanlara.Xml
{
  /// <summary>
  /// Client sink after the formatter: every request carries, in a transport header named by the
  /// key name, the server host name or IP the client reaches the server under (as registered for
  /// that key), so the server can hand out object references under that address (NAT).
  /// </summary>
  public class MyClientChannelSink : BaseChannelSinkWithProperties, IClientChannelSink
  {
    static readonly Dictionary<string, string> registered = new Dictionary<string, string>();

    readonly IClientChannelSink next;
    readonly string _serverHostNameOrIp;
    readonly string _serverHostNameOrIpName;

    public MyClientChannelSink(string ip, IClientChannelSink next, string keyName)
    {
      _serverHostNameOrIp = ip;
      this.next = next;
      _serverHostNameOrIpName = keyName;
    }

    public static void Register(string keyName, string ip)
    {
      lock (registered)
        registered[keyName] = ip;
    }

    public static void Unregister(string keyName)
    {
      lock (registered)
        registered.Remove(keyName);
    }

    /// <summary>
    /// The address registered for the key name; the sink's own address once it is unregistered.
    /// </summary>
    string HostNameOrIp
    {
      get
      {
        string ip;
        lock (registered)
          return registered.TryGetValue(_serverHostNameOrIpName, out ip) ? ip : _serverHostNameOrIp;
      }
    }

    void AddHeader(ITransportHeaders headers)
    {
      if (_serverHostNameOrIpName != null && HostNameOrIp != null)
        headers[_serverHostNameOrIpName] = HostNameOrIp;
    }

    public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
      out ITransportHeaders responseHeaders, out Stream responseStream)
    {
      AddHeader(requestHeaders);
      next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
    }

    public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
    {
      AddHeader(headers);
      next.AsyncProcessRequest(sinkStack, msg, headers, stream);
    }

    public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
    {
      sinkStack.AsyncProcessResponse(headers, stream);
    }

    public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
    {
      return next.GetRequestStream(msg, headers);
    }

    public IClientChannelSink NextChannelSink
    {
      get { return next; }
    }
  }
}
