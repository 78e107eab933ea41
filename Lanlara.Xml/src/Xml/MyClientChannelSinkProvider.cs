/*
 * Remoting client sink provider that registers a host name or IP under a given name with
 * MyClientChannelSink. It then puts a MyClientChannelSink carrying both values in front of the
 * rest of the sink chain. The registration made by the constructor stays until Unregister is
 * called with the same name.
 */
using System.Runtime.Remoting.Channels;

namespace Lanlara.Xml
{
  public class MyClientChannelSinkProvider : IClientChannelSinkProvider
  {
    IClientChannelSinkProvider next;
    readonly string _serverHostNameOrIp;
    readonly string _serverHostNameOrIpName;

    public MyClientChannelSinkProvider(string ip, string serverHostNameOrIpName)
    {
      _serverHostNameOrIp = ip;
      _serverHostNameOrIpName = serverHostNameOrIpName;
      MyClientChannelSink.Register(serverHostNameOrIpName, ip);
    }

    public IClientChannelSink CreateSink(IChannelSender myChannelSenderData, string url, object myRemoteChannelData)
    {
      // The next provider builds the rest of the chain first; with no next provider, the new sink
      // gets null as its next sink.
      IClientChannelSink nextSink = null;
      if (next != null)
        nextSink = next.CreateSink(myChannelSenderData, url, myRemoteChannelData);

      return new MyClientChannelSink(_serverHostNameOrIp, nextSink, _serverHostNameOrIpName);
    }

    public void Unregister(string serverHostNameOrIpName)
    {
      MyClientChannelSink.Unregister(serverHostNameOrIpName);
    }

    public IClientChannelSinkProvider Next
    {
      get { return next; }
      set { next = value; }
    }
  }
}
