/*
 * Watches a peer's heartbeat and paces reconnect attempts once it stops. Each heartbeat or
 * restored connection moves the deadline forward by the configured timeout. CheckHearbeatLost
 * turns true once that deadline passes while the link is not yet marked lost. ConnectionFailed
 * marks the link lost, and CheckForNextConnectionTry then polls the retry time until
 * ConnectionRestored clears the lost state.
 */
using System;
using System.Runtime.Remoting;
using Lanlara.PublishLibrary;
using Lanlara.LogRoute;

namespace Lanlara.PublishLoadingCommandProcessor
{
    public class HeartBeatHelper : MarshalByRefObject
    {
        public CommandProcessor.HeartBeatHandler HeartBeat;
        public Guid clientId;
        public DateTime nextHeartBeatTime;
        public bool heartBeatLost;
        public DateTime nextRetryHeartBeatTime;
        public string localIP;
        public int currentRetryHeartBeatMultiplier = 1;
        const int maxRetryHeartBeatMultiplier = 5;

        public HeartBeatHelper()
        {
            // Because OnHeartBeat is subscribed here, invoking HeartBeat, locally or through
            // remoting, refreshes the deadline.
            HeartBeat += new CommandProcessor.HeartBeatHandler(OnHeartBeat);
            clientId = Guid.NewGuid();
            nextHeartBeatTime = DateTime.Now.AddSeconds(PublishPluginSettings.HeartbeatTimeout);
            // MinValue makes a retry due at once if ConnectionFailed(false) marks the link lost
            // without scheduling one.
            nextRetryHeartBeatTime = DateTime.MinValue;
        }

        public void Disconnect()
        {
            HeartBeat = null;
            RemotingServices.Disconnect(this);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoted object alive until Disconnect instead of letting it
            // expire.
            return null;
        }

        public void OnHeartBeat(object arg)
        {
            nextHeartBeatTime = DateTime.Now.AddSeconds(PublishPluginSettings.HeartbeatTimeout);
            heartBeatLost = false;
            Log.Write(string.Format("[Download Server] H.e.a.r.t.B.e.a.t. [{0}]", localIP), Log.LogLevel.Both);
        }

        public bool CheckHearbeatLost()
        {
            return !heartBeatLost && DateTime.Now >= nextHeartBeatTime;
        }

        public bool CheckForNextConnectionTry()
        {
            return heartBeatLost && DateTime.Now >= nextRetryHeartBeatTime;
        }

        public void ConnectionRestored()
        {
            heartBeatLost = false;
            nextHeartBeatTime = DateTime.Now.AddSeconds(PublishPluginSettings.HeartbeatTimeout);
            currentRetryHeartBeatMultiplier = 1;
        }

        public void ConnectionFailed(bool incrementRetry)
        {
            heartBeatLost = true;
            if (incrementRetry)
            {
                // The delay uses the multiplier before it grows. With a RetryHeartbeatTimeout of
                // 10, counted failures wait 10, 20, 30, 40 and then 50 seconds each time until
                // ConnectionRestored resets it.
                nextRetryHeartBeatTime = DateTime.Now.AddSeconds(PublishPluginSettings.RetryHeartbeatTimeout * currentRetryHeartBeatMultiplier);
                if (currentRetryHeartBeatMultiplier < maxRetryHeartBeatMultiplier)
                {
                    currentRetryHeartBeatMultiplier++;
                }
            }
        }
    }
}
