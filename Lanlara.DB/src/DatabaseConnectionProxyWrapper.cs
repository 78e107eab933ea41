using System;
using System.Data.Common;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Collections.Generic;
using System.Collections;

namespace Lanlara.DB
{
    using Lanlara.Xml;

    /// <summary>
    /// Класс-обертка над прокси-классом для доступа к БД конфиг-менеджера. Все методы, которые реализованы в DatabaseConnection, реализованы и в этом классе.
    /// Методы-члены этого класса исключениями пытаются двойным переконнектом (к активному ConfigManagerServer или к другому), если это не помогает, то возникает
    /// исключение со стека обращения к базе данных, например, DbException, InvalidOperationException и т.п., а в случае неудачного переконнекта - исключением
    /// "Connection with Config Manager Server failed".<para />
    /// Методы-члены этого класса являются потокобезопасными, и потокобезопасностью обладают некоторые из методов класса DataBaseConnection, например, LoadNode.
    /// На традиционные для .NET методы Open / Close потокобезопасность не распространяется.
    /// </summary>
    public class DatabaseConnectionProxyWrapper
    {
        /// <summary>
        /// Passed to MyClientChannelSinkProvider together with the server host taken from
        /// configManagerServerAddressPort, and passed again to its Unregister in both
        /// CreateChannelForNAT and DeleteConnectionProxy, so the construction and both teardown
        /// calls must keep using this same value.
        /// </summary>
        private const string serverHostNameOrIpCMS = "serverHostNameOrIpCMS"; // имя для подмены адреса сервера
        /// <summary>
        /// Prefix of the callback channel name; the sink port is appended to it, so port 9000 gives
        /// "configmanagerservertcp9000". CreateProxyChannel and DeleteProxyChannel look up leftover
        /// channels by that composed name, and callback channels on different ports get distinct
        /// names.
        /// </summary>
        private const string channelName = "configmanagerservertcp";
        /// <summary>
        /// Fixed name of the client-only NAT channel; because it never varies, the fallback in
        /// CreateChannelForNAT unregisters whatever channel already holds this name before
        /// registering the new one.
        /// </summary>
        private const string natChannelName = "configmanagerclienttcpnat";

        /// <summary>
        /// Serializes connection setup, teardown and the forwarded remote calls of this instance,
        /// so one wrapper sends one request at a time. Monitor locks are re-entrant, which lets a
        /// wrapper call CheckConnectionProxy, and through it DeleteConnectionProxy and
        /// CreateConnectionProxy, while it already holds this lock.
        /// </summary>
        private readonly object connectionProxyLock = new object();  // замок прокси-объекта

        /// <summary>
        /// Backing delegate of the public RecordsChangedExByServer event. The accessors below
        /// update it by compare-and-swap without taking connectionProxyLock, and
        /// OnRecordsChangedExByServer invokes it when the server reports changed records.
        /// </summary>
        private DatabaseConnection.RecordsChangedExHandler recordsChangedExByServer;
        /// <summary>
        /// Remote proxy whose Instance receives the forwarded calls. It is null before the first
        /// connect and after DeleteConnectionProxy, and a non-null value makes
        /// CreateConnectionProxy skip channel and proxy creation entirely.
        /// </summary>
        private DatabaseConnectionProxy connectionProxy;
        /// <summary>
        /// Listening TCP channel on sinkPortForConfigManagerServer, through which delegates and
        /// object references handed to the server can be called back into this process. It survives
        /// reconnects made by CheckConnectionProxy, because that path deletes the proxy but not the
        /// channel, and CreateProxyChannel then returns early.
        /// </summary>
        private TcpChannel connectionProxyChannel;
        /// <summary>
        /// Current callback helper; every CreateConnectionProxyHelper call replaces it. Its
        /// clientId goes with nearly every forwarded call, so after a reconnect through
        /// CheckConnectionProxy all later calls carry a newly generated Guid.
        /// </summary>
        private HeartBeatHelper heartBeat;
        /// <summary>
        /// Client-only channel that carries the custom sink chain. It is created only when
        /// machineName is non-empty, and it is unregistered before being rebuilt and again in
        /// DeleteConnectionProxy.
        /// </summary>
        private TcpChannel natChannel;
        /// <summary>
        /// Sink provider placed after the binary client formatter of natChannel; Unregister is
        /// called on it with serverHostNameOrIpCMS before the reference is dropped.
        /// </summary>
        private MyClientChannelSinkProvider customSinkProvider;
        private string configManagerServerAddressPort;
        /// <summary>
        /// Listening port of the callback channel; it is also the suffix of that channel's name,
        /// and SinkPortForConfigManagerServer returns it unchanged.
        /// </summary>
        private int sinkPortForConfigManagerServer;
        /// <summary>
        /// Optional machine name. When it is non-empty it turns on the NAT channel and becomes the
        /// callback channel's machineName property, the host name that channel advertises for
        /// itself.
        /// </summary>
        private string machineName;
        /// <summary>
        /// Last value assigned through the UserName setter, stored only after a remote call has
        /// accepted it. CreateConnectionProxyHelper resends it after each heartbeat-enabled Open,
        /// so a reconnect keeps the user name, and it is null if the setter never ran.
        /// </summary>
        private string userName;
        /// <summary>
        /// DSN opened on the server; both CreateConnectionProxy overloads write it, and a reconnect
        /// reuses it.
        /// </summary>
        private string dsnName;
        /// <summary>
        /// Main client id passed to every Open call. Only the address overload of
        /// CreateConnectionProxy writes it, so the attach overload reuses the stored value, which
        /// is Guid.Empty on a new instance.
        /// </summary>
        private Guid mainClientId;

        /// <summary>
        /// Public notification of record changes pushed by the server. OnRecordsChangedExByServer
        /// raises it on the thread that runs the helper's incoming callback, and handlers may be
        /// added or removed at any time without taking connectionProxyLock.
        /// </summary>
        public event DatabaseConnection.RecordsChangedExHandler RecordsChangedExByServer
        {
            add
            {
                // Lock-free add: a handler is combined onto a snapshot of the field, and the
                // result is published only if the field still holds that snapshot. If another
                // thread swapped in a different delegate in the meantime, CompareExchange returns
                // that other value, the comparison fails and the loop retries with a fresh
                // snapshot, so no concurrent subscription is lost.
                DatabaseConnection.RecordsChangedExHandler oldValue, newValue;
                do
                {
                    oldValue = recordsChangedExByServer;
                    // Delegate.Combine with a null snapshot returns the added handler itself, so
                    // the first subscriber needs no special case.
                    newValue = (DatabaseConnection.RecordsChangedExHandler)System.Delegate.Combine(oldValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref recordsChangedExByServer, newValue, oldValue) != oldValue);
            }
            remove
            {
                // Same compare-and-swap loop, used for removal.
                DatabaseConnection.RecordsChangedExHandler oldValue, newValue;
                do
                {
                    oldValue = recordsChangedExByServer;
                    // Delegate.Remove drops the last matching entry and yields null when the list
                    // becomes empty, which is the case the null check in
                    // OnRecordsChangedExByServer handles. Removing a handler that was never added
                    // leaves the snapshot unchanged, and the swap still succeeds.
                    newValue = (DatabaseConnection.RecordsChangedExHandler)System.Delegate.Remove(oldValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref recordsChangedExByServer, newValue, oldValue) != oldValue);
            }
        }

        /// <summary>
        /// Класс-хелпер для ConfigManagerProxy для удаленного взаимодействия с ним
        /// </summary>
        public class HeartBeatHelper : MarshalByRefObject
        {
            /// <summary>
            /// Binds both public delegate fields to this instance's own methods so they can be
            /// handed to the server as callbacks. It also gives the helper a fresh client Guid,
            /// which CreateConnectionProxyHelper may overwrite, and keeps the address string only
            /// for the heartbeat log line.
            /// </summary>
            public HeartBeatHelper(string configManagerServerAddressPort)
            {
                HeartBeat = OnHeartBeat;
                RecordsChangedExByServerInternal = OnRecordsChangedExByServer;

                clientId = Guid.NewGuid();
                localIP = configManagerServerAddressPort;
            }

            /// <summary>
            /// Public and writable because CreateConnectionProxyHelper replaces the generated Guid
            /// with a caller-supplied id when it attaches to an existing proxy.
            /// </summary>
            public Guid clientId; // идентификатор текущего клиента (для случая возвращения Гуида ранее созданного соединения)
            /// <summary>
            /// Callback passed to the server's Open and Close; it is bound to OnHeartBeat, and
            /// Disconnect sets it to null.
            /// </summary>
            public DatabaseConnection.HeartBeatHandler HeartBeat;

            /// <summary>
            /// Backing delegate of the helper's event; while a connection exists, the wrapper's
            /// OnRecordsChangedExByServer is subscribed to it.
            /// </summary>
            private DatabaseConnection.RecordsChangedExHandler recordsChangedExByServer;
            /// <summary>
            /// Uses the same lock-free compare-and-swap accessors as the wrapper's event.
            /// CreateConnectionProxyHelper subscribes the wrapper here, and DeleteConnectionProxy
            /// unsubscribes it.
            /// </summary>
            public event Lanlara.DB.DatabaseConnection.RecordsChangedExHandler RecordsChangedExByServer
            {
                add
                {
                    DatabaseConnection.RecordsChangedExHandler oldValue, newValue;
                    do
                    {
                        oldValue = recordsChangedExByServer;
                        newValue = (DatabaseConnection.RecordsChangedExHandler)System.Delegate.Combine(oldValue, value);
                    } while (System.Threading.Interlocked.CompareExchange(ref recordsChangedExByServer, newValue, oldValue) != oldValue);
                }
                remove
                {
                    DatabaseConnection.RecordsChangedExHandler oldValue, newValue;
                    do
                    {
                        oldValue = recordsChangedExByServer;
                        newValue = (DatabaseConnection.RecordsChangedExHandler)System.Delegate.Remove(oldValue, value);
                    } while (System.Threading.Interlocked.CompareExchange(ref recordsChangedExByServer, newValue, oldValue) != oldValue);
                }
            }
            /// <summary>
            /// Delegate given to the server's SubscribeEvent and UnsubscribeEvent. It is bound to
            /// OnRecordsChangedExByServer, so server notifications arrive here first and are then
            /// raised again through the event above.
            /// </summary>
            public DatabaseConnection.RecordsChangedExHandler RecordsChangedExByServerInternal;

            /// <summary>
            /// Holds the constructor's address string; only OnHeartBeat reads it, for its trace
            /// message.
            /// </summary>
            private readonly string localIP;

            /// <summary>
            /// Clears both callback delegates before RemotingServices.Disconnect makes this object
            /// unreachable to remote callers. DeleteConnectionProxy calls it only after Close,
            /// because Close still receives the HeartBeat delegate.
            /// </summary>
            public void Disconnect()
            {
                HeartBeat = null;
                RecordsChangedExByServerInternal = null;

                RemotingServices.Disconnect(this);
            }

            /// <summary>
            /// Returning null gives this object an unlimited Remoting lease, so callbacks stored by
            /// the server do not expire while the client is idle; the object stays reachable until
            /// Disconnect.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }

            /// <summary>
            /// Called by the server through the HeartBeat delegate; it writes one trace line
            /// containing the stored address and ignores arg.
            /// </summary>
            public void OnHeartBeat(object arg)
            {
                Lanlara.LogRoute.Log.Write(String.Format("[Config Manager Server] h.e.a.r.t.b.e.a.t.d.a.t.a.b.a.s.e [{0}]", localIP), LogRoute.Log.LogLevel.Trace);
            }

            /// <summary>
            /// Entry point of record-change callbacks. It raises the event for its subscribers and
            /// logs any exception here, so a failing handler does not become an error returned to
            /// the remote caller.
            /// </summary>
            public void OnRecordsChangedExByServer(List<RecordChangedExHandlerArgs> arg)
            {
                try
                {
                    if (recordsChangedExByServer != null)
                        recordsChangedExByServer(arg);
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// Метод подключения к уже созданному прокси-объекту ConfigManagerServer с заданным идентификатором клиента.
        /// </summary>
        /// <param name="proxy">прокси-объект</param>
        /// <param name="dsnN">имя DSN</param>
        /// <param name="id">идентификатор клиента</param>
        /// <returns>0 - fail, 1 - success</returns>
        public int CreateConnectionProxy(DatabaseConnectionProxy proxy, string dsnN, Guid id)
        {
            // Attaches to a proxy obtained elsewhere, so no channels are created. The address,
            // port, machine name and main client id keep their earlier values, and a later
            // reconnect through CheckConnectionProxy will use those values.
            lock (connectionProxyLock)
            {
                try
                {
                    dsnName = dsnN;
                    connectionProxy = proxy;
                    // Passing needHeartBeat as false makes the helper take id as its client Guid,
                    // sends Open a null heartbeat delegate and skips SetUserName;
                    // checkConnectedCount is passed as false. Any failure, including a
                    // ConfigManagerException, is logged and returns 0, and connectionProxy keeps
                    // the passed proxy.
                    CreateConnectionProxyHelper(false, false, id);
                    return 1;
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Метод создания соединения с ConfigManagerServer. Вызывается либо в Database.cs, либо в этом классе.
        /// </summary>
        /// <param name="addressPort">адрес ConfigMnagerServer</param>
        /// <param name="sinkPort">порт, по которому будет работать обратная связь по TCP</param>
        /// <param name="machine">имя основной машины НАТа, предназначено для соединения через НАТ</param>
        /// <param name="dsnN">имя DSN</param>
        /// <param name="mainId">идентификатор основного клиента</param>
        /// <param name="checkConnectedCount">проверять ли количество подключений</param>
        /// <returns>-2 - DSN not found, -1 - maximum connections exceeded, 0 - fail, 1 - success</returns>
        public int CreateConnectionProxy(string addressPort, int sinkPort, string machine, string dsnN, Guid mainId, bool checkConnectedCount)
        {
            // All arguments are stored first, even when a proxy already exists, so a later
            // CheckConnectionProxy reconnects with the most recent values.
            lock (connectionProxyLock)
            {
                try
                {
                    configManagerServerAddressPort = addressPort;
                    sinkPortForConfigManagerServer = sinkPort;
                    machineName = machine;
                    dsnName = dsnN;
                    mainClientId = mainId;

                    // If a proxy is already present nothing is created, and the method returns 1
                    // only when the callback channel also exists, otherwise 0. After the attach
                    // overload connectionProxyChannel can still be null, which gives 0 here.
                    if (connectionProxy == null)
                    {
                        /// Если создают подключение, а прокси-объекта нет (мы сами его почистили, например), то создают каналы
                        CreateChannelForNAT();
                        // CreateChannelForNAT does nothing when machineName is empty.
                        // CreateProxyChannel returns early when a callback channel survived an
                        // earlier reconnect, so only the proxy is created again.
                        CreateProxyChannel();

                        LogRoute.Log.Write(String.Format(Messages.Get("ConnectingCMServerAddress"), configManagerServerAddressPort), LogRoute.Log.LogLevel.Info);

                        /// Если конфиг менеджер сервер не зарегистрирован - ошибка
                        connectionProxy = ((DatabaseConnectionProxy)Activator.GetObject(typeof(DatabaseConnectionProxy), String.Format("tcp://{0}/DatabaseConnectionProxy", configManagerServerAddressPort)));
                        if (!CheckConnectionProxy(false, false))
                        {
                            // On failure the callback channel is dropped here. The bare exception
                            // then goes to the general catch below, which logs it, runs
                            // DeleteConnectionProxy(true) and returns 0.
                            ChannelServices.UnregisterChannel(connectionProxyChannel);
                            connectionProxyChannel = null;

                            throw new Exception();
                        }

                        // Heartbeat is turned on and checkConnectedCount is forwarded, so Open
                        // receives the heartbeat delegate and the helper's newly generated client
                        // Guid.
                        CreateConnectionProxyHelper(checkConnectedCount, true, Guid.Empty);
                    }

                    // Success requires both the proxy and the callback channel to be set.
                    return (connectionProxy == null || connectionProxyChannel == null) ? 0 : 1;
                }
                catch (LogRoute.ConfigManagerException ex)
                {
                    // Maps the Open failures raised by CreateConnectionProxyHelper:
                    // MaximumConnectionsExceeded gives -1, DSNNotFound gives -2 and any other id
                    // gives 0. This path does not log, and its teardown also removes the callback
                    // channel.
                    var res = 0;
                    if (ex.Id == (int)LogRoute.ConfigManagerExceptionIDs.MaximumConnectionsExceeded)
                        res = -1;
                    else if (ex.Id == (int)LogRoute.ConfigManagerExceptionIDs.DSNNotFound)
                        res = -2;

                    DeleteConnectionProxy(true);
                    return res;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as an unreachable server, a channel that cannot be
                    // registered or a generic Open error, is logged and the partial state is
                    // removed. The next call then starts with no proxy and no callback channel.
                    Lanlara.LogRoute.Log.Write(ex);
                    //пытаемся удалить канал и подключение если была ошибка, т.к. дальше могут быть создания новых
                    DeleteConnectionProxy(true);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Вторая половина метода CreateConnectionProxy: открытие соединения с БД и подписка на события.
        /// </summary>
        private void CreateConnectionProxyHelper(bool checkConnectedCount, bool needHeartBeat, Guid id)
        {
            // Each call builds a new helper and hooks the wrapper's handler to its event at once,
            // so notifications received on this connection reach the public event.
            heartBeat = new HeartBeatHelper(configManagerServerAddressPort);
            heartBeat.RecordsChangedExByServer += OnRecordsChangedExByServer;

            // When attaching, the caller's id replaces the generated Guid; the heartbeat path
            // keeps the generated one.
            if (!needHeartBeat)
                heartBeat.clientId = id;

            Lanlara.LogRoute.Log.Write(String.Format(Messages.Get("ClientGUID"), needHeartBeat ? heartBeat.clientId : id), LogRoute.Log.LogLevel.Info);

            /// если уже было создано такое соединение, вернется Guid ранее созданного соединения. 
            /// если клиент с домашней машины некоторое время не работает, можно не гасить соединение а подключиться заново, но уже с новым Guid
            DatabaseConnection.OpenDBErrors err = connectionProxy.Instance.Open(dsnName, needHeartBeat ? heartBeat.HeartBeat : null, needHeartBeat ? heartBeat.clientId : id, mainClientId, checkConnectedCount);
            // Open gets the DSN, the heartbeat delegate (null when attaching), the effective
            // client id, mainClientId and checkConnectedCount. Any result other than OK stops
            // before the user name is sent or events are subscribed. The two known codes become
            // ConfigManagerException with matching ids, which the address overload turns into -1
            // and -2, and any other code becomes a plain exception that gives 0.
            if (err != DatabaseConnection.OpenDBErrors.OK)
            {
                if (err == DatabaseConnection.OpenDBErrors.MaxConnectionsExceeded)
                    throw new LogRoute.ConfigManagerException(LogRoute.ConfigManagerExceptionIDs.MaximumConnectionsExceeded, Messages.Get("MaxDBConnectionsExceeded"));
                if (err == DatabaseConnection.OpenDBErrors.DSNNotFound)
                    throw new LogRoute.ConfigManagerException(LogRoute.ConfigManagerExceptionIDs.DSNNotFound, Messages.Get("NoDSNFound"));

                throw new Exception(Messages.Get("ErrorDBConnect"));
            }

            // Only the heartbeat path sends the stored user name, and it does so after Open
            // succeeded and under the same client id. The attach path leaves the server-side name
            // as it was.
            if (needHeartBeat)
                connectionProxy.Instance.SetUserName(heartBeat.clientId, userName);

            // Unsubscribe runs with exactly the arguments Subscribe is about to use, so any
            // registration the server already holds for that delegate and client id is removed
            // before the new one is added. Both read heartBeat, which was set at the top of this
            // method.
            UnsubscribeProxyEvents();
            SubscribeProxyEvents();
        }

        /// <summary>
        /// Создание канала для связи с ConfigMangerServer
        /// </summary>
        private void CreateProxyChannel()
        {
            // Returns early when a callback channel is left from an earlier connect, as happens
            // after the reconnect in CheckConnectionProxy. Changes to the port or machine name
            // then take no effect until DeleteProxyChannel has run.
            if (connectionProxyChannel != null)
                return;

            BinaryServerFormatterSinkProvider formatterSinkProvider = new BinaryServerFormatterSinkProvider();
            // TypeFilterLevel.Full lets the server-side formatter deserialize delegates and object
            // references in calls the server makes back into this process; the default Low level
            // rejects them.
            formatterSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

            IDictionary properties = new Hashtable();
            // The name is the prefix plus the port, so DeleteProxyChannel and the fallbacks below
            // can find a channel registered under it earlier.
            properties["name"] = channelName + sinkPortForConfigManagerServer;
            // exclusiveAddressUse set to false allows the listening socket to bind to a port
            // address already in use.
            properties["exclusiveAddressUse"] = false;
            properties["port"] = sinkPortForConfigManagerServer;
            // Set only when non-empty; without NAT the channel advertises its default host name.
            if (!String.IsNullOrEmpty(machineName))
                properties["machineName"] = machineName;

            Lanlara.LogRoute.Log.Write(String.Format(Messages.Get("BackwardClientAddress"), sinkPortForConfigManagerServer, machineName ?? ""), LogRoute.Log.LogLevel.Info);

            // Construction is attempted twice. If the first TcpChannel constructor throws, any
            // channel registered under the same name is unregistered and construction is retried
            // once; a second failure propagates to CreateConnectionProxy.
            try
            {
                // Создать канал
                if (connectionProxyChannel != null)
                {
                    ChannelServices.UnregisterChannel(connectionProxyChannel);
                        connectionProxyChannel = null;
                }
                connectionProxyChannel = new TcpChannel(properties, null, formatterSinkProvider);
            }
            catch
            {
                var currentChannel = ChannelServices.GetChannel(channelName + sinkPortForConfigManagerServer);
                if (currentChannel != null)
                    ChannelServices.UnregisterChannel(currentChannel);

                connectionProxyChannel = new TcpChannel(properties, null, formatterSinkProvider);
            }

            // RegisterChannel throws when a channel with the same name is already registered. The
            // fallback unregisters that channel and registers again, with ensureSecurity false
            // both times, and a second failure propagates.
            try
            {
                // Зарегистрировать канал
                ChannelServices.RegisterChannel(connectionProxyChannel, false);
            }
            catch
            {
                var currentChannel = ChannelServices.GetChannel(channelName + sinkPortForConfigManagerServer);
                if (currentChannel != null)
                    ChannelServices.UnregisterChannel(currentChannel);

                ChannelServices.RegisterChannel(connectionProxyChannel, false);
            }
        }

        /// <summary>
        /// Работает для случая необходимости работы через НАТ
        /// </summary>
        private void CreateChannelForNAT()
        {
            // Does nothing without a machine name. Otherwise it rebuilds the NAT client channel
            // from scratch on each call and releases the previous sink provider and channel first,
            // so a changed server host takes effect.
            if (!string.IsNullOrEmpty(machineName))
            {
                Lanlara.LogRoute.Log.Write(String.Format(Messages.Get("ClientSubstAddress"), Util.GetLocalAddress()), LogRoute.Log.LogLevel.Info);

                if (customSinkProvider != null)
                {
                    customSinkProvider.Unregister(serverHostNameOrIpCMS);
                    customSinkProvider = null;
                }

                if (natChannel != null)
                {
                    // UnregisterChannel throws if the channel is not registered; the error is
                    // logged and setup continues, and the field is cleared either way.
                    try
                    {
                        ChannelServices.UnregisterChannel(natChannel);
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                    }

                    natChannel = null;
                }

                // Only the text before the first colon is used, so "host:8085" gives "host"; an
                // address without a colon is used whole.
                string[] hostNameOrIpAndPort = configManagerServerAddressPort.Split(new char[] { ':' });

                // The provider is built with the real host and the serverHostNameOrIpCMS value,
                // the same value later passed to its Unregister.
                customSinkProvider = new MyClientChannelSinkProvider(hostNameOrIpAndPort[0], serverHostNameOrIpCMS);

                BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
                // Chain order: the binary client formatter serializes each outgoing call and then
                // hands the message to the custom provider's sink.
                clientProvider.Next = customSinkProvider;

                IDictionary properties = new Hashtable();
                properties["name"] = natChannelName;
                // With no port and no server sink provider, this channel only sends and does not
                // listen.
                natChannel = new TcpChannel(properties, clientProvider, null);

                // If a channel named natChannelName is already registered, the fallback removes it
                // and registers again once; a second failure propagates to CreateConnectionProxy.
                try
                {
                    ChannelServices.RegisterChannel(natChannel, false);//регистрация клиентского канала
                }
                catch
                {
                    var currentChannel = ChannelServices.GetChannel(natChannelName);
                    if (currentChannel != null)
                        ChannelServices.UnregisterChannel(currentChannel);

                    ChannelServices.RegisterChannel(natChannel, false);
                }
            }
            return;
        }

        /// <summary>
        /// Удаление прокси-объекта и связанных с ним ресурсов. Вызывается при переподключении и при ошибке создания соединения.
        /// </summary>
        /// <param name="deleteChannel">удалять ли канал к ConfigManagerServer</param>
        public void DeleteConnectionProxy(bool deleteChannel)
        {
            // The lock is re-entrant: this method is called from outside and also from
            // CreateConnectionProxy and CheckConnectionProxy while they hold the lock.
            lock (connectionProxyLock)
            {
                try
                {
                    // The inner try swallows every failure of the remote teardown, so the steps
                    // after it still run: the proxy reference is cleared and, if requested, the
                    // callback channel is removed, even when the server is no longer reachable.
                    try
                    {
                        Lanlara.LogRoute.Log.Write(Messages.Get("DisconnectingCMServer"), LogRoute.Log.LogLevel.Info);

                        // Unsubscribes before Close and before the helper is disconnected, while
                        // heartBeat and its delegate are still set.
                        UnsubscribeProxyEvents();

                        // The NAT sink provider and channel are removed whatever deleteChannel
                        // says, and CreateChannelForNAT builds them again on the next connect.
                        if (customSinkProvider != null)
                        {
                            customSinkProvider.Unregister(serverHostNameOrIpCMS);
                            customSinkProvider = null;
                        }

                        if (natChannel != null)
                        {
                            ChannelServices.UnregisterChannel(natChannel);
                            natChannel = null;
                        }

                        // Detaches the wrapper's handler from the helper, so a late callback to
                        // the old helper no longer reaches the public event.
                        if (heartBeat != null)
                            heartBeat.RecordsChangedExByServer -= OnRecordsChangedExByServer;

                        // Close receives the heartbeat delegate and client id, and it is skipped
                        // when the proxy, its Instance or the helper is missing.
                        if (connectionProxy != null && connectionProxy.Instance != null && heartBeat != null)
                            connectionProxy.Instance.Close(heartBeat.HeartBeat, heartBeat.clientId);

                        // Disconnect runs after Close, and heartBeat is then cleared, so ClientId
                        // reports Guid.Empty until the next connect.
                        if (heartBeat != null)
                            heartBeat.Disconnect();

                        heartBeat = null;
                    }
                    catch { }

                    // Cleared even when the remote teardown above failed, so the next
                    // CreateConnectionProxy builds a new proxy instead of reusing a dead one.
                    connectionProxy = null;

                    // CheckConnectionProxy's reconnect passes false and keeps the callback channel
                    // for reuse; the failure paths of CreateConnectionProxy pass true.
                    if (deleteChannel)
                        DeleteProxyChannel();
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// удаление ресурсов с каналом к кофиг-менеджер серверу, при закрытии этого менеджера соединения, при удалении ресурсов в блоке catch методов этого класса.
        /// </summary>
        private void DeleteProxyChannel()
        {
            // Unregisters the tracked channel, then also any channel still registered under the
            // composed name elsewhere in the application domain; ChannelServices.GetChannel
            // returns null when no channel has that name.
            if (connectionProxyChannel != null)
            {
                ChannelServices.UnregisterChannel(connectionProxyChannel);
                connectionProxyChannel = null;
            }

            var currentChannel = ChannelServices.GetChannel(channelName + sinkPortForConfigManagerServer);
            if (currentChannel != null)
                ChannelServices.UnregisterChannel(currentChannel);
        }

        /// <summary>
        /// Проверка состояния proxy вызовом DatabaseConnection.IsOpened(). При отсутствии соединения (сбое и т.п.) происходит попытка удалить неработающие ресурсы и заново создать соединение с ConfigManagerServer.
        /// Метод внутренний, вызывается из методов этого класса.
        /// </summary>
        /// <param name="tryReconnect">попытаться ли совершить переподключение (как правило, да)</param>
        /// <returns>успех либо неудачу</returns>
        private bool CheckConnectionProxy(bool tryReconnect, bool checkDatabaseOpened = true)
        {
            // Works in two phases, a health check and then an optional reconnect. Every exception
            // in either phase is logged and becomes false, so callers only ever see a boolean.
            bool result;
            try
            {
                // With checkDatabaseOpened false, used right after Activator.GetObject, only the
                // proxy and its Instance are checked. With true, the server is also asked IsOpened
                // for the current client id, and a null heartBeat makes that read throw, which
                // counts as false.
                result = connectionProxy != null && connectionProxy.Instance != null && (!checkDatabaseOpened || connectionProxy.Instance.IsOpened(heartBeat.clientId));
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
                result = false;
            }

            try
            {
                // To reconnect, the proxy is dropped but the callback channel kept, and
                // CreateConnectionProxy runs again with the stored fields, passing
                // checkDatabaseOpened as checkConnectedCount; every wrapper uses the default true
                // here. CreateConnectionProxy reports errors through its return code and clears
                // the proxy on failure, so success is judged by whether a proxy with an Instance
                // now exists.
                if (!result)
                    if (tryReconnect)
                    {
                        // если в случае потери (ошибки сети) соединения с БД связь была разорвана, то необходимо гарантированно удалить прокси-объект
                        DeleteConnectionProxy(false);
                        CreateConnectionProxy(configManagerServerAddressPort, sinkPortForConfigManagerServer, machineName, dsnName, mainClientId, checkDatabaseOpened);
                        result = (connectionProxy != null && connectionProxy.Instance != null);
                    }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
                result = false;
            }

            // True does not mean a reconnect took place. When the first phase passes, for example
            // because the original call failed with a database error on a connection that is still
            // open, the wrappers just repeat that call once.
            return result;
        }

        /// <summary>
        /// Связать сообщение изменения записи.
        /// </summary>
        private void SubscribeProxyEvents()
        {
            // Registers the helper's internal delegate for RecordChangedEx under the client id.
            // Unlike the unsubscribe it does not check the proxy for null, so it depends on Open
            // having just succeeded in CreateConnectionProxyHelper.
            connectionProxy.Instance.SubscribeEvent(DatabaseConnection.DatabaseConnectionEvents.RecordChangedEx, heartBeat.RecordsChangedExByServerInternal, heartBeat.clientId);
        }

        /// <summary>
        /// Разорвать связь сообщения изменения записи.
        /// </summary>
        private void UnsubscribeProxyEvents()
        {
            // (!) Разорвать связи, даже неудачно созданные (!)
            if (connectionProxy != null && connectionProxy.Instance != null)
                connectionProxy.Instance.UnsubscribeEvent(DatabaseConnection.DatabaseConnectionEvents.RecordChangedEx, heartBeat.RecordsChangedExByServerInternal, heartBeat.clientId);
        }

        private void OnRecordsChangedExByServer(List<RecordChangedExHandlerArgs> arg)
        {
            // Subscribed to the current helper's event; it passes the server's list to the public
            // event's handlers and logs their exceptions, so the helper's own catch sees none from
            // here.
            try
            {
                if (recordsChangedExByServer != null)
                    recordsChangedExByServer(arg);
            }
            catch (Exception e)
            {
                Lanlara.LogRoute.Log.Write(e);
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CloseAll.
        /// </summary>
        public void CloseAll()
        {
            // Most members below follow this pattern. The first call runs under the lock, and any
            // exception, including a NullReferenceException when no proxy or helper exists yet,
            // leads to CheckConnectionProxy(true). When that returns true the same call is made
            // once more and any exception it throws propagates unwrapped. When it returns false,
            // the first exception becomes the inner exception of a localized connection-failure
            // exception. CloseAll itself sends no client id.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.CloseAll();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.CloseAll();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetConfig.
        /// </summary>
        public string GetConfig()
        {
            // Sends no client id, yet a reconnect in the catch still calls Open under a new client
            // Guid before the retry.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetConfig();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetConfig();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetConfigSchema.
        /// </summary>
        public string GetConfigSchema()
        {
            // Same retry pattern, with no client id; the schema string comes back unchanged from
            // the server.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetConfigSchema();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetConfigSchema();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetConfigSchemaLocalization.
        /// </summary>
        public string GetConfigSchemaLocalization()
        {
            // Same retry pattern, with no client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetConfigSchemaLocalization();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetConfigSchemaLocalization();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SetConfig.
        /// </summary>
        public void SetConfig(string config)
        {
            // On retry the same config string is sent again, so a first attempt that failed after
            // reaching the server can be followed by a second write.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.SetConfig(config);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.SetConfig(config);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetStatus.
        /// </summary>
        public ConfigManagerServerStatusInfo GetStatus()
        {
            // Same retry pattern, with no client id; the status object returned by the server is
            // passed back as is.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetStatus();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetStatus();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// Same retry pattern with no client id; it has no counterpart comment above like its
        /// neighbours, but behaves identically.
        /// </summary>
        public string GetVersion()
        {
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetVersion();
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetVersion();
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.InstallPlugin.
        /// </summary>
        public bool InstallPlugin(string pluginFileName, Byte[] fileData)
        {
            // The whole plugin file travels in fileData on each attempt, so a retry sends the full
            // byte array again.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.InstallPlugin(pluginFileName, fileData);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.InstallPlugin(pluginFileName, fileData);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.ReadReader.
        /// </summary>
        public bool ReadReader()
        {
            // Reader calls identify the reader only through the client id. After a reconnect that
            // id is a new Guid, so the retried call runs under a different id from the one in use
            // when the reader was opened.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.ReadReader(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.ReadReader(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CloseReader.
        /// </summary>
        public void CloseReader()
        {
            // Same reader pattern; the retry sends CloseReader again under whatever client id is
            // current after CheckConnectionProxy.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.CloseReader(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.CloseReader(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderValue.
        /// </summary>
        public object GetReaderValue(int ordinal)
        {
            // The ordinal goes before the client id; the overload below sends a column name
            // through a remote method of the same name.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderValue(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderValue(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderValue
        /// </summary>
        public object GetReaderValue(string ordinal)
        {
            // String overload: the column name is forwarded in the ordinal position, and the retry
            // rules match the int overload.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderValue(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderValue(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderString.
        /// </summary>
        public String GetReaderString(int ordinal)
        {
            // Same reader pattern, returning the value as a string.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderString(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderString(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderFieldCount.
        /// </summary>
        public int GetReaderFieldCount()
        {
            // Same reader pattern; it takes no column argument, only the client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderFieldCount(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderFieldCount(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsReaderDBNull.
        /// </summary>
        public bool IsReaderDBNull(int ordinal)
        {
            // Same reader pattern; the boolean comes from the server for the given ordinal.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.IsReaderDBNull(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.IsReaderDBNull(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderInt32.
        /// </summary>
        public int GetReaderInt32(int ordinal)
        {
            // Same reader pattern for Int32 values.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderInt32(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderInt32(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderDateTime.
        /// </summary>
        public DateTime GetReaderDateTime(int ordinal)
        {
            // Same reader pattern for DateTime values.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderDateTime(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderDateTime(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetReaderHasRows.
        /// </summary>
        public bool GetReaderHasRows()
        {
            // Same reader pattern; it takes only the client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetReaderHasRows(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetReaderHasRows(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.BeginTransaction.
        /// </summary>
        public Guid BeginTransaction()
        {
            // Returns the Guid the server assigns to the new transaction, which callers pass back
            // to CommitTransaction, RollbackTransaction and the parentTransaction arguments below.
            // If the retry path runs, the returned Guid was created under the new client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.BeginTransaction(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.BeginTransaction(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CommitTransaction.
        /// </summary>
        public void CommitTransaction(Guid transaction)
        {
            // If the first commit throws while the connection still reports open, the commit is
            // sent a second time with the same transaction Guid, and the second exception, if any,
            // reaches the caller unwrapped.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.CommitTransaction(transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.CommitTransaction(transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.RollbackTransaction.
        /// </summary>
        public void RollbackTransaction(Guid transaction)
        {
            // Same pattern as CommitTransaction, with the same transaction Guid on both attempts.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.RollbackTransaction(transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.RollbackTransaction(transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetData.
        /// </summary>
        public DbDataReader GetData(string sqlStatement, Guid transaction)
        {
            // Returns the DbDataReader produced remotely for the statement and transaction Guid,
            // with the client id passed last.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetData(sqlStatement, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetData(sqlStatement, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.Execute.
        /// </summary>
        public int Execute(string sqlStatement, Guid parentTransaction)
        {
            // The argument order differs here: the client id comes before parentTransaction, and
            // the fixed value 30 is the fourth argument on both attempts. Because a statement that
            // fails on a still-open connection is retried, it can reach the server twice.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.Execute(sqlStatement, heartBeat.clientId, parentTransaction, 30);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.Execute(sqlStatement, heartBeat.clientId, parentTransaction, 30);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetBLOBAsString.
        /// </summary>
        public String GetBLOBAsString(int ordinal)
        {
            // Passes null as the third argument on both attempts; callers have no way to supply
            // it.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetBLOBAsString(ordinal, heartBeat.clientId, null);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetBLOBAsString(ordinal, heartBeat.clientId, null);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetBLOBAsBytes.
        /// </summary>
        public byte[] GetBLOBAsBytes(int ordinal)
        {
            // Same pattern as GetBLOBAsString, but without the third argument.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetBLOBAsBytes(ordinal, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetBLOBAsBytes(ordinal, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveSchema.
        /// </summary>
        /// <exception cref="LogRoute.ConfigManagerException">Возникает при проблемах с доступом к конфиг менеджеру, пробрасывается без переподключения.</exception>
        public int SaveSchema(ConfigDBRecord rec)
        {
            // The ConfigManagerException clause has to stay before the general catch, because C#
            // rejects a specific catch that follows a more general one. As a result that exception
            // skips the health check and the retry.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveSchema(rec, heartBeat.clientId);
                }
                catch (LogRoute.ConfigManagerException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveSchema(rec, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveNode.
        /// </summary>
        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, bool useShortDateFormat)
        {
            // As in SaveSchema, a ConfigManagerException is rethrown as it is; any other failure
            // gets one retry with the same record, references, links, transaction and date flag.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveNode(rec, referencesInfo, links, heartBeat.clientId, parentTransaction, useShortDateFormat);
                }
                catch (LogRoute.ConfigManagerException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveNode(rec, referencesInfo, links, heartBeat.clientId, parentTransaction, useShortDateFormat);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UpdateNodeAdditionalColumns.
        /// </summary>
        public void UpdateNodeAdditionalColumns(ConfigDBRecord rec, Guid parentTransaction, bool useShortDateFormat)
        {
            // The client id is the last argument here, after useShortDateFormat; a
            // ConfigManagerException skips the retry as in SaveNode.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.UpdateNodeAdditionalColumns(rec, parentTransaction, useShortDateFormat, heartBeat.clientId);
                }
                catch (LogRoute.ConfigManagerException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.UpdateNodeAdditionalColumns(rec, parentTransaction, useShortDateFormat, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveFile.
        /// </summary>
        public int SaveFile(string fileName, byte[] data, bool isSystem, DateTime creationDate, string usrName, string filesTableName, Guid parentTransaction)
        {
            // usrName is the caller's explicit user name and is separate from the stored userName;
            // the file data and metadata are sent whole again on retry.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveFile(fileName, data, isSystem, creationDate, usrName, filesTableName, heartBeat.clientId, parentTransaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveFile(fileName, data, isSystem, creationDate, usrName, filesTableName, heartBeat.clientId, parentTransaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LockRecord.
        /// </summary>
        public int LockRecord(CAnchor id, string dictionaryName, string locksTableName, string usrName, Guid parentTransaction)
        {
            // This overload names the locks table explicitly and passes the client id before
            // usrName; the overload below returns lock details through an out argument instead.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LockRecord(id, dictionaryName, locksTableName, heartBeat.clientId, usrName, parentTransaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LockRecord(id, dictionaryName, locksTableName, heartBeat.clientId, usrName, parentTransaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LockRecord.
        /// </summary>
        public int LockRecord(CAnchor id, string dictionaryName, string usrName, out LockRecordInfo lockInfo, Guid parentTransaction)
        {
            // lockInfo is assigned by whichever remote call returns normally; when the wrapper
            // throws, the caller receives no value.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LockRecord(id, dictionaryName, usrName, out lockInfo, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LockRecord(id, dictionaryName, usrName, out lockInfo, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetLockInfo.
        /// </summary>
        public LockRecordInfo GetLockInfo(CAnchor id, Guid parentTransaction)
        {
            // Same pattern; the transaction Guid goes before the client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetLockInfo(id, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetLockInfo(id, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteNode.
        /// </summary>
        public int DeleteNode(ConfigDBRecord record, Guid parentTransaction)
        {
            // Deletes through the record object; the client id goes before parentTransaction, the
            // reverse of most wrappers.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteNode(record, heartBeat.clientId, parentTransaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteNode(record, heartBeat.clientId, parentTransaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteNodes.
        /// </summary>
        public int DeleteNodes(List<CAnchor> records, string dictionaryName, Guid parentTransaction)
        {
            // Takes a list of record ids and a dictionary name, and retries with the same list.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteNodes(records, dictionaryName, heartBeat.clientId, parentTransaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteNodes(records, dictionaryName, heartBeat.clientId, parentTransaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteNodes.
        /// </summary>
        public int DeleteNodes(string tableName, ICollection<KeyValuePair<string, string>> filteredColumns, ICollection<KeyValuePair<string, string>> filteredNotColumns, Guid parentTransaction)
        {
            // Both filter collections are forwarded unchanged, ahead of the client id and the
            // transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteNodes(tableName, filteredColumns, filteredNotColumns, heartBeat.clientId, parentTransaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteNodes(tableName, filteredColumns, filteredNotColumns, heartBeat.clientId, parentTransaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionary.
        /// </summary>
        public ConfigDBRecordBase[] LoadDictionary(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns)
        {
            // Paged load that returns an array. Page number, page size, sort, date range, user and
            // column list go to the server unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryByFilter.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns)
        {
            // Same pattern; it loads only the ids listed in filteredNodes.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryAsync.
        /// </summary>
        public void LoadDictionaryAsync(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Passes the caller's records list and wait handle to the server. On retry the same
            // two objects are passed again, so the caller keeps waiting on the one handle it
            // supplied.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.LoadDictionaryAsync(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.LoadDictionaryAsync(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryByFilterAsync.
        /// </summary>
        public void LoadDictionaryByFilterAsync(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Same as LoadDictionaryAsync but filtered by the given ids; the records list and wait
            // handle are reused on retry.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.LoadDictionaryByFilterAsync(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.LoadDictionaryByFilterAsync(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecords.
        /// </summary>
        public List<CAnchor> GetDictionaryRecords(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            // Returns only record ids for the requested page and sort.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecordsAsync.
        /// </summary>
        public void GetDictionaryRecordsAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<CAnchor> records, EventWaitHandle readyEvent)
        {
            // Asynchronous counterpart of GetDictionaryRecords; it fills the caller's list and
            // signals readyEvent through the server.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.GetDictionaryRecordsAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.GetDictionaryRecordsAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.MakeFullBackup.
        /// </summary>
        /// <param name="dictionaries">список словарей, подлежащих бэкапу.</param>
        /// <returns>резервный номер</returns>
        public int MakeFullBackup(string comment, UniqueList<string> dictionaries)
        {
            // Forwards the comment and dictionary list; the integer result comes from the server
            // unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.MakeFullBackup(comment, dictionaries, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.MakeFullBackup(comment, dictionaries, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.RestoreFullBackup.
        /// </summary>
        public int RestoreFullBackup(DateTime backupDateTime)
        {
            // The backup is chosen by its timestamp; a retry sends the same timestamp again.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.RestoreFullBackup(backupDateTime, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.RestoreFullBackup(backupDateTime, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetBackups.
        /// </summary>
        public List<Pair<DateTime, string>> GetBackups()
        {
            // Returns the server's list of backup timestamp and text pairs.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetBackups(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetBackups(heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.ClearBackups.
        /// </summary>
        public void ClearBackups(int days)
        {
            // Forwards the day count unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.ClearBackups(days, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.ClearBackups(days, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFiles.
        /// </summary>
        public ConfigFileInfo[] GetFiles(DatabaseTransaction transaction = null)
        {
            // Unlike most wrappers this overload takes a DatabaseTransaction object instead of a
            // Guid, defaulting to null, and passes the client id before it.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFiles(heartBeat.clientId, transaction);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFiles(heartBeat.clientId, transaction);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFiles.
        /// </summary>
        public ConfigFileInfo[] GetFiles(string fileName, bool strongCompare, bool onlyNames)
        {
            // Name-based file lookup; strongCompare and onlyNames are forwarded unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFiles(fileName, strongCompare, onlyNames, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFiles(fileName, strongCompare, onlyNames, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFilesStartedWith.
        /// </summary>

        public ConfigFileInfo[] GetFilesStartedWith(string fileName)
        {
            // Same pattern, matching on the file name's start.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFilesStartedWith(fileName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFilesStartedWith(fileName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFilesEndedWith.
        /// </summary>
        public ConfigFileInfo[] GetFilesEndedWith(string fileName)
        {
            // Same pattern, matching on the file name's end.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFilesEndedWith(fileName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFilesEndedWith(fileName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFilesStartedEndedWith.
        /// </summary>
        public ConfigFileInfo[] GetFilesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            // Takes both a start and an end fragment.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFilesStartedEndedWith(fileNameStart, fileNameEnd, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFilesStartedEndedWith(fileNameStart, fileNameEnd, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFilesNamesStartedEndedWith.
        /// </summary>
        public ConfigFileInfo[] GetFilesNamesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            // Same arguments as GetFilesStartedEndedWith, but calls the server's names-only
            // variant.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFilesNamesStartedEndedWith(fileNameStart, fileNameEnd, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFilesNamesStartedEndedWith(fileNameStart, fileNameEnd, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveReferences.
        /// </summary>
        public int SaveReferences(ReferencesInfo referencesInfo, Guid transaction)
        {
            // References are saved within the given transaction Guid.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveReferences(referencesInfo, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveReferences(referencesInfo, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadReferencesFrom.
        /// </summary>
        public int LoadReferencesFrom(ReferencesInfo referencesInfo, bool allowIndirect)
        {
            // The integer result comes straight from the server.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadReferencesFrom(referencesInfo, allowIndirect, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadReferencesFrom(referencesInfo, allowIndirect, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadReferencesTo.
        /// </summary>
        public UniqueList<ReferenceInfo> LoadReferencesTo(ReferenceInfo node, bool allowIndirect)
        {
            // Returns the server's UniqueList for the given node.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadReferencesTo(node, allowIndirect, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadReferencesTo(node, allowIndirect, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordsIdByIdentity.
        /// </summary>
        public List<CAnchor> GetRecordsIdByIdentity(string dictionaryName, string identity, bool strongCompare, DateTime? fromDate, DateTime? toDate, DictionarySortType dictionarySort = DictionarySortType.SortByIdAsc)
        {
            // dictionarySort defaults to SortByIdAsc when the caller omits it.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordsIdByIdentity(dictionaryName, identity, strongCompare, fromDate, toDate, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordsIdByIdentity(dictionaryName, identity, strongCompare, fromDate, toDate, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordsIdByFilteredColumns.
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause, bool splitMultipleValues, DictionarySortType dictionarySort)
        {
            // Short overload without dates, user or paging.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordsIdByFilteredColumns(dictionaryName, filteredColumns, strongCompare, andClause, splitMultipleValues, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordsIdByFilteredColumns(dictionaryName, filteredColumns, strongCompare, andClause, splitMultipleValues, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordsIdByFilteredColumns.
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user, ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause, bool splitMultipleValues, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            // Full overload that adds a date range, user and paging to the column filter.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordsIdByFilteredColumns(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause, splitMultipleValues, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordsIdByFilteredColumns(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause, splitMultipleValues, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.MakeRecordBackup.
        /// </summary>
        public bool MakeRecordBackup(ConfigDBRecord rec, ActionRecordType action, Guid parentTransaction)
        {
            // Forwards the record, the action type and the transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.MakeRecordBackup(rec, action, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.MakeRecordBackup(rec, action, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordBackups.
        /// </summary>
        public List<BackupRecordInfo> GetRecordBackups(CAnchor recordId, string dictionaryName, bool isDeleted)
        {
            // isDeleted is forwarded unchanged together with the record id and dictionary.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordBackups(recordId, dictionaryName, isDeleted, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordBackups(recordId, dictionaryName, isDeleted, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.ClearRecordBackups.
        /// </summary>
        public bool ClearRecordBackups(int days, string[] dictionariesNames, Guid transaction)
        {
            // Forwards the day count, the dictionary names and the transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.ClearRecordBackups(days, dictionariesNames, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.ClearRecordBackups(days, dictionariesNames, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteFullBackup.
        /// </summary>
        public int DeleteFullBackup(DateTime backupDateTime)
        {
            // Removes the backup identified by its timestamp.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteFullBackup(backupDateTime, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteFullBackup(backupDateTime, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteRecordBackup.
        /// </summary>
        public bool DeleteRecordBackup(CAnchor backupId, string dictionaryName)
        {
            // Removes a single record backup by its id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteRecordBackup(backupId, dictionaryName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteRecordBackup(backupId, dictionaryName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id)
        {
            // Delegates to the three-argument overload with null columns, and that overload takes
            // the lock itself.
            return LoadNode(dictionaryName, id, null);
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNode.
        /// </summary>
        public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id, List<string> columns)
        {
            // The columns list, possibly null from the overload above, is forwarded unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNode(dictionaryName, id, columns, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNode(dictionaryName, id, columns, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodes.
        /// </summary>
        public List<ConfigDBRecord> LoadNodes(string nodeDictionaryName, List<CAnchor> filteredNodes, List<string> columns)
        {
            // Loads several records at once by id list.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodes(nodeDictionaryName, filteredNodes, columns, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodes(nodeDictionaryName, filteredNodes, columns, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.RestoreRecordBackup.
        /// </summary>
        public bool RestoreRecordBackup(CAnchor backupId, ConfigDBRecord record)
        {
            // Forwards the backup id and the target record object.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.RestoreRecordBackup(backupId, record, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.RestoreRecordBackup(backupId, record, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecordsInfo.
        /// </summary>
        public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            // Paged overload that returns record summaries.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecordsInfoAsync.
        /// </summary>
        public void GetDictionaryRecordsInfoAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Asynchronous paged overload, filling the caller's list and signalling readyEvent.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.GetDictionaryRecordsInfoAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.GetDictionaryRecordsInfoAsync(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecordsInfo.
        /// </summary>
        public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, List<CAnchor> filteredNodes)
        {
            // Id-filtered overload without paging.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetDictionaryRecordsInfo(dictionaryName, filteredNodes, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetDictionaryRecordsInfo(dictionaryName, filteredNodes, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetDictionaryRecordsInfoAsync.
        /// </summary>
        public void GetDictionaryRecordsInfoAsync(string dictionaryName, List<CAnchor> filteredNodes, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Asynchronous id-filtered overload.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.GetDictionaryRecordsInfoAsync(dictionaryName, filteredNodes, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.GetDictionaryRecordsInfoAsync(dictionaryName, filteredNodes, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadSchemaAsString.
        /// </summary>
        public string LoadSchemaAsString(bool loadPreprocessedSchema)
        {
            // loadPreprocessedSchema is forwarded as given.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadSchemaAsString(loadPreprocessedSchema, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadSchemaAsString(loadPreprocessedSchema, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadSchemaAsString.
        /// </summary>
        public string LoadSchemaAsString(out bool isPreprocessed)
        {
            // isPreprocessed is set by whichever call returns normally; when the wrapper throws it
            // has no value.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadSchemaAsString(out isPreprocessed, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadSchemaAsString(out isPreprocessed, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// Health query with two modes, and unlike the wrappers above it reports the opened state
        /// rather than a data result.
        /// </summary>
        public bool CheckOpened(bool tryReconnect)
        {
            lock (connectionProxyLock)
            {
                try
                {
                    // With tryReconnect the proxy is used without null checks, so a missing proxy
                    // throws and moves into the reconnect branch. Without it a missing proxy
                    // simply yields false, and no connection attempt is made.
                    if (tryReconnect)
                        return connectionProxy.Instance.IsOpened(heartBeat.clientId);
                    else
                        return connectionProxy != null && connectionProxy.Instance != null && connectionProxy.Instance.IsOpened(heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    // Without tryReconnect, a remote failure is reported as the connection-failure
                    // exception and no reconnect is made. With it, one reconnect attempt comes
                    // before a single repeated IsOpened.
                    if (tryReconnect)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsOpened(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.TestTableExists.
        /// </summary>
        public bool TestTableExists(string tableName, CreateTableType tableType, Guid parentTransaction)
        {
            // Forwards the table name, table type and transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.TestTableExists(tableName, tableType, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.TestTableExists(tableName, tableType, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.RemoveFromTestTableExists.
        /// </summary>
        public void RemoveFromTestTableExists(string tableName, Guid parentTransaction)
        {
            // Same arguments as TestTableExists, minus the table type.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.RemoveFromTestTableExists(tableName, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.RemoveFromTestTableExists(tableName, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetNumberOfRecords.
        /// </summary>
        public int GetNumberOfRecords(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user, ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause)
        {
            // Filtered count with a date range, user and column filter.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetNumberOfRecords(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetNumberOfRecords(dictionaryName, fromDate, toDate, user, filteredColumns, strongCompare, andClause, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetNumberOfRecords.
        /// </summary>
        public int GetNumberOfRecords(string dictionaryName, Guid transaction)
        {
            // Unfiltered count inside a transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetNumberOfRecords(dictionaryName, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetNumberOfRecords(dictionaryName, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CheckRecordId.
        /// </summary>
        public bool CheckRecordId(string dictionaryName, CAnchor id)
        {
            // Guid.Empty is a fixed third argument on both attempts; callers cannot pass one.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.CheckRecordId(dictionaryName, id, Guid.Empty, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.CheckRecordId(dictionaryName, id, Guid.Empty, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CheckFileExists.
        /// </summary>
        public bool CheckFileExists(string fileName, bool strongCompare)
        {
            // strongCompare is forwarded unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.CheckFileExists(fileName, strongCompare, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.CheckFileExists(fileName, strongCompare, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordIdByIdentity.
        /// </summary>
        public CAnchor GetRecordIdByIdentity(string dictionaryName, string identity)
        {
            // Returns a single id for the identity string.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordIdByIdentity(dictionaryName, identity, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordIdByIdentity(dictionaryName, identity, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordsIdByIdentitys.
        /// </summary>
        public Dictionary<string, CAnchor> GetRecordsIdByIdentitys(string dictionaryName, List<string> identitys)
        {
            // Batch lookup; the result maps each identity string to an id as returned by the
            // server.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordsIdByIdentitys(dictionaryName, identitys, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordsIdByIdentitys(dictionaryName, identitys, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveFileChecksum.
        /// </summary>
        public void SaveFileChecksum(string fileName, string checksum, Guid parentTransaction)
        {
            // Forwards the file name, checksum and transaction.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.SaveFileChecksum(fileName, checksum, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.SaveFileChecksum(fileName, checksum, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadFileChecksum.
        /// </summary>
        public string LoadFileChecksum(string fileName, Guid parentTransaction)
        {
            // Returns the checksum string from the server.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadFileChecksum(fileName, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadFileChecksum(fileName, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFile.
        /// </summary>
        public ConfigFileInfo GetFile(string fileName)
        {
            // Returns file metadata for one name.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFile(fileName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFile(fileName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadFile.
        /// </summary>
        public byte[] LoadFile(string fileName)
        {
            // Returns the file content as bytes.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadFile(fileName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadFile(fileName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DeleteFile.
        /// </summary>
        public int DeleteFile(string fileName, Guid parentTransaction)
        {
            // The integer result comes straight from the server.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.DeleteFile(fileName, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.DeleteFile(fileName, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetRecordIdentity.
        /// </summary>
        public string GetRecordIdentity(string dictionaryName, CAnchor id, out DateTime creationDate, out int recordVersion, Guid parentTransaction)
        {
            // creationDate and recordVersion are set by whichever call returns normally; when the
            // wrapper throws they carry no value.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetRecordIdentity(dictionaryName, id, out creationDate, out recordVersion, parentTransaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetRecordIdentity(dictionaryName, id, out creationDate, out recordVersion, parentTransaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveLinksTable.
        /// </summary>
        public int SaveLinksTable(LinkInfo links, Guid transaction)
        {
            // The three SaveLinksTable overloads differ only in the links argument type, LinkInfo
            // here, and the compiler picks the matching remote overload.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveLinksTable.
        /// </summary>
        public int SaveLinksTable(List<LinksInfo> links, Guid transaction)
        {
            // List overload; the whole list is sent on each attempt.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveLinksTable.
        /// </summary>
        public int SaveLinksTable(LinksInfo links, Guid transaction)
        {
            // Overload for LinksInfo.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.SaveLinksTable(links, transaction, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodesLinkedBy.
        /// </summary>
        public List<ConfigDBRecordBase> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2, List<string> columns2)
        {
            // Overload that returns full records with the requested columns.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, columns2, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, columns2, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodesLinkedBy2.
        /// </summary>
        public Dictionary<CAnchor, List<ConfigDBRecordBase>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2, List<string> columns2)
        {
            // Batch overload that returns records keyed by each anchor in anchors1.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodesLinkedBy.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2)
        {
            // Overload that returns only ids.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodesLinkedBy(dictionary1, anchor1, dictionary2, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodesLinkedBy2.
        /// </summary>
        public Dictionary<CAnchor, List<CAnchor>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2)
        {
            // Batch overload that returns ids keyed by each anchor.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadNodesLinkedByInverted.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedByInverted(string dictionary1, CAnchor anchor2, string dictionary2, string tableLinksName)
        {
            // Takes the links table name explicitly.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadNodesLinkedByInverted(dictionary1, anchor2, dictionary2, tableLinksName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadNodesLinkedByInverted(dictionary1, anchor2, dictionary2, tableLinksName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionary.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionary(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            // This LoadDictionary takes a schema path and returns a List, while the overload
            // further up takes a dictionary name and returns an array.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryAsync.
        /// </summary>
        public bool LoadDictionaryAsync(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Returns the server's boolean, unlike the void overload above taking a dictionary
            // name.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionaryAsync(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionaryAsync(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryByFilter.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string dictionarySchemaPath, List<CAnchor> filteredNodes)
        {
            // Schema-path overload filtered by ids.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadDictionaryByFilterAsync.
        /// </summary>
        public bool LoadDictionaryByFilterAsync(string dictionarySchemaPath, List<CAnchor> filteredNodes, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            // Asynchronous schema-path overload; it returns the server's boolean.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadDictionaryByFilterAsync(dictionarySchemaPath, filteredNodes, records, readyEvent, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadDictionaryByFilterAsync(dictionarySchemaPath, filteredNodes, records, readyEvent, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadBackupRecord.
        /// </summary>
        public ConfigDBRecord LoadBackupRecord(CAnchor backupId, string dictionaryName, List<string> columns)
        {
            // columns is forwarded unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadBackupRecord(backupId, dictionaryName, columns, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadBackupRecord(backupId, dictionaryName, columns, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadAdditionalColumns.
        /// </summary>
        public List<ConfigDBRecord> LoadAdditionalColumns(string dictionaryName, List<ConfigDBRecord> recs)
        {
            // List overload; it returns the server's list.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.LoadAdditionalColumns(dictionaryName, recs, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.LoadAdditionalColumns(dictionaryName, recs, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.LoadAdditionalColumns.
        /// </summary>
        public void LoadAdditionalColumns(ConfigDBRecord rec)
        {
            // Single-record overload; it returns nothing.
            lock (connectionProxyLock)
            {
                try
                {
                    connectionProxy.Instance.LoadAdditionalColumns(rec, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        connectionProxy.Instance.LoadAdditionalColumns(rec, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetCustomSelect.
        /// </summary>
        public List<List<string>> GetCustomSelect(List<string> fields, string tableName, string postfix)
        {
            // fields, tableName and postfix are forwarded unchanged.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetCustomSelect(fields, tableName, postfix, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetCustomSelect(fields, tableName, postfix, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UnlockRecords.
        /// </summary>
        public bool UnlockRecords(List<CAnchor> ids, string dictionaryName)
        {
            // Unlocks the listed ids in one call.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.UnlockRecords(ids, dictionaryName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.UnlockRecords(ids, dictionaryName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UnlockRecordsByUser.
        /// </summary>
        public bool UnlockRecordsByUser(string user)
        {
            // Unlocks by user name, not by the stored userName.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.UnlockRecordsByUser(user, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.UnlockRecordsByUser(user, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UnlockRecord.
        /// </summary>
        public bool UnlockRecord(CAnchor id, string dictionaryName)
        {
            // Single-record unlock.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.UnlockRecord(id, dictionaryName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.UnlockRecord(id, dictionaryName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.GetFavoriteRecordsIds.
        /// </summary>
        public List<CAnchor> GetFavoriteRecordsId(string dictionaryName)
        {
            // Forwards the dictionary name with the client id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.GetFavoriteRecordsId(dictionaryName, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.GetFavoriteRecordsId(dictionaryName, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CheckFavoriteRecord.
        /// </summary>
        public bool CheckFavoriteRecord(string dictionaryName, CAnchor id)
        {
            // Forwards the dictionary name and id.
            lock (connectionProxyLock)
            {
                try
                {
                    return connectionProxy.Instance.CheckFavoriteRecord(dictionaryName, id, heartBeat.clientId);
                }
                catch (Exception ex)
                {
                    if (CheckConnectionProxy(true))
                        return connectionProxy.Instance.CheckFavoriteRecord(dictionaryName, id, heartBeat.clientId);
                    else
                        throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.ConnectionString.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Getter with the usual retry pattern; the string comes from GetConnectionString
                // for the current client id.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.GetConnectionString(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.GetConnectionString(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsWorkWithBlobs.
        /// </summary>
        public bool IsWorkWithBlobs
        {
            get
            {
                // Getter with the usual retry pattern.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.GetIsWorkWithBlobs(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.GetIsWorkWithBlobs(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
            set
            {
                // Setter; on retry the value is sent again under the client id current after
                // CheckConnectionProxy.
                lock (connectionProxyLock)
                {
                    try
                    {
                        connectionProxy.Instance.SetIsWorkWithBlobs(heartBeat.clientId, value);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            connectionProxy.Instance.SetIsWorkWithBlobs(heartBeat.clientId, value);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.CheckOpened.
        /// </summary>
        public bool IsOpened
        {
            // Uses the reconnecting form of CheckOpened, so reading this property can start a
            // reconnect and can throw instead of returning false.
            get { return CheckOpened(true); }
        }

        /// <summary>
        /// обертка над DatabaseConnection.DriverName.
        /// </summary>
        public string DriverName
        {
            get
            {
                // Driver name for the current client id, with the usual retry.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.DriverName(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.DriverName(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsPostGre.
        /// </summary>
        public bool IsPostGre
        {
            get
            {
                // Asked of the server for the current client id, with the usual retry.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.IsPostGre(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsPostGre(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsMSAccess.
        /// </summary>
        public bool IsMSAccess
        {
            get
            {
                // Same pattern as IsPostGre.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.IsMSAccess(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsMSAccess(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsOracle.
        /// </summary>
        public bool IsOracle
        {
            get
            {
                // Same pattern as IsPostGre.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.IsOracle(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsOracle(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.ClientId.
        /// </summary>
        public Guid ClientId
        {
            // Read without the lock and without a remote call. It is Guid.Empty before the first
            // connect and after DeleteConnectionProxy, and a new Guid after each reconnect.
            get { return heartBeat == null ? Guid.Empty : heartBeat.clientId; }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UserName.
        /// </summary>
        public string UserName
        {
            get
            {
                lock (connectionProxyLock)
                {
                    // Getter with the usual retry pattern; it does not read the stored userName.
                    try
                    {
                        return connectionProxy.Instance.GetUserName(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.GetUserName(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
            set
            {
                // Setter; the remote call comes first, and the stored value is updated only
                // afterwards.
                lock (connectionProxyLock)
                {
                    try
                    {
                        connectionProxy.Instance.SetUserName(heartBeat.clientId, value);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            connectionProxy.Instance.SetUserName(heartBeat.clientId, value);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }

                    // Reached only after the first or the retried call succeeded, so a failed
                    // setter leaves the previous stored name for CreateConnectionProxyHelper to
                    // resend.
                    userName = value;
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.AvailableDSNs.
        /// </summary>
        public string[] AvailableDSNs
        {
            get
            {
                // Read without a client id but still through the proxy. Without one, the resulting
                // NullReferenceException starts a connect attempt with the stored fields.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.AvailableDSNs;
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.AvailableDSNs;
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SinkPortForConfigManagerServer.
        /// </summary>
        public Int32 SinkPortForConfigManagerServer
        {
            // Returns the stored port without locking or contacting the server.
            get { return sinkPortForConfigManagerServer; }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsStoreAsXml.
        /// </summary>
        public bool IsStoreAsXml
        {
            get
            {
                // Getter with the usual retry pattern.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.GetIsStoreAsXml(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.GetIsStoreAsXml(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
            set
            {
                // Setter; on retry the value is sent again.
                lock (connectionProxyLock)
                {
                    try
                    {
                        connectionProxy.Instance.SetIsStoreAsXml(heartBeat.clientId, value);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            connectionProxy.Instance.SetIsStoreAsXml(heartBeat.clientId, value);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsSaveBothXmlNonXml.
        /// </summary>
        public bool IsSaveBothXmlNonXml
        {
            get
            {
                // Getter with the usual retry pattern.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.GetIsSaveBothXmlNonXml(heartBeat.clientId);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.GetIsSaveBothXmlNonXml(heartBeat.clientId);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
            set
            {
                // Setter; on retry the value is sent again.
                lock (connectionProxyLock)
                {
                    try
                    {
                        connectionProxy.Instance.SetIsSaveBothXmlNonXml(heartBeat.clientId, value);
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            connectionProxy.Instance.SetIsSaveBothXmlNonXml(heartBeat.clientId, value);
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.SaveAllAsOneTransaction.
        /// </summary>
        public bool SaveAllAsOneTransaction
        {
            get
            {
                // Server-side property read without a client id.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.SaveAllAsOneTransaction;
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.SaveAllAsOneTransaction;
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsUseMultiInsert.
        /// </summary>
        public bool IsUseMultiInsert
        {
            get
            {
                // Server-side property read without a client id.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.IsUseMultiInsert;
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsUseMultiInsert;
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.UpdateDatabaseMethod.
        /// </summary>
        public DatabaseConnection.UpdateDatabaseMethodType UpdateDatabaseMethod
        {
            get
            {
                // Server-side property read without a client id; the enum value is returned as
                // received.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.UpdateDatabaseMethod;
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.UpdateDatabaseMethod;
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }

        /// <summary>
        /// обертка над DatabaseConnection.IsBackupRecords.
        /// </summary>
        public bool IsBackupRecords
        {
            get
            {
                // Server-side property read without a client id.
                lock (connectionProxyLock)
                {
                    try
                    {
                        return connectionProxy.Instance.IsBackupRecords;
                    }
                    catch (Exception ex)
                    {
                        if (CheckConnectionProxy(true))
                            return connectionProxy.Instance.IsBackupRecords;
                        else
                            throw new Exception(Messages.Get("ConnectionWithConfigManagerServerFailed"), ex);
                    }
                }
            }
        }
    }
}
