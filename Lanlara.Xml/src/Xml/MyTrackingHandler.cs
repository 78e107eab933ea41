/*
 * Remoting tracking handler that rewrites channel URIs whenever an object is marshaled. It sets
 * the host part of each channel URI in the ObjRef to a host name or IP found in the call context
 * under the configured key. Without such a value in the call context, the ObjRef is left as it is.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;

namespace Lanlara.Xml
{
  public class MyTrackingHandler : ITrackingHandler
  {
    readonly string _serverHostNameOrIpName;

    public MyTrackingHandler(string serverHostNameOrIpName)
    {
      _serverHostNameOrIpName = serverHostNameOrIpName;
    }

    public void DisconnectedObject(Object obj)
    { }

    public void MarshaledObject(Object obj, ObjRef or)
    {
      Object hostNameOrIp = CallContext.GetData(_serverHostNameOrIpName);
      if (hostNameOrIp != null)
      {
        // Only ChannelDataStore entries carry URIs to rewrite; other channel data is skipped.
        foreach (Object channelData in or.ChannelInfo.ChannelData)
        {
          ChannelDataStore dataStore = channelData as ChannelDataStore;
          if (dataStore != null)
            ReplaceHostName(obj, dataStore, hostNameOrIp.ToString());
        }
      }
    }

    public void UnmarshaledObject(Object obj, ObjRef or)
    {
    }

    void ReplaceHostName(Object obj, ChannelDataStore dataStore, string serverHostNameOrIp)
    {
      for (int i = 0; i < dataStore.ChannelUris.Length; i++)
      {
        UriBuilder uriBuilder = new UriBuilder(dataStore.ChannelUris[i]);
        // The case-insensitive compare leaves URIs that already name this host untouched;
        // otherwise only the host changes, and the scheme, port and path are kept.
        if (String.Compare(uriBuilder.Host, serverHostNameOrIp, StringComparison.OrdinalIgnoreCase) != 0)
        {
          uriBuilder.Host = serverHostNameOrIp;
          dataStore.ChannelUris[i] = uriBuilder.ToString();
        }
      }
    }
  }
}
