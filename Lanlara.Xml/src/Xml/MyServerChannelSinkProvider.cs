/*
 * Remoting server sink provider that puts a MyServerChannelSink, given the configured name, in
 * front of the sinks built by the next provider.
 */
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Collections;

namespace Lanlara.Xml
{
  public class MyServerChannelSinkProvider : IServerChannelSinkProvider
  {
    IServerChannelSinkProvider _next;
    readonly string _serverHostNameOrIpName;

    public IServerChannelSinkProvider Next
    {
      get { return _next; }
      set { _next = value; }
    }

    public MyServerChannelSinkProvider(string serverHostNameOrIpName)
    {
      _serverHostNameOrIpName = serverHostNameOrIpName;
    }

    /// <summary>
    /// This is the constructor signature used when the provider is created from configuration; it
    /// stores nothing, so sinks created this way get a null name.
    /// </summary>
    public MyServerChannelSinkProvider(IDictionary properties, ICollection providerData)
    {}

    /// <summary>
    /// Adds no channel data.
    /// </summary>
    public void GetChannelData(IChannelDataStore channelData)
    {}

    public IServerChannelSink CreateSink(IChannelReceiver channel)
    {
      IServerChannelSink nextSink = null;
      if (_next != null)
        nextSink = _next.CreateSink(channel);
      return new MyServerChannelSink(nextSink, _serverHostNameOrIpName);
    }
  }
}
