/*
 * Keeps one Redis connection per distinct connection string and listens for tenant cache
 * invalidations on each. GetConnection connects on first use and registers that connection's
 * subscriber; InitSubscribe later attaches a handler on the invalidation channel to every
 * registered subscriber. Each message is passed, with the connection string it arrived on, to
 * DoSubscribe. DoSubscribe turns ordinary messages into a tenant refresh on the signature cache
 * and ignores a fixed set of reserved names. DoUnsubscribe removes the channel subscription from
 * every registered subscriber.
 */
using log4net;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;

namespace LocalSignatures.Classes
{
    public static class RedisStore
    {
        const String channelInvalidate = "cache/invalidate";
        private static ConcurrentDictionary<string, ConnectionMultiplexer> m_lstConnections;
        private static ConcurrentDictionary<string, ISubscriber> m_lstSub;

        /// <summary>
        /// Static field initializers, including m_log declared below, run before this body, so
        /// logging is already available here.
        /// </summary>
        static RedisStore()
        {
            m_log.Info("RedisStore INIT");

            m_lstConnections = new ConcurrentDictionary<string, ConnectionMultiplexer>();
            m_lstSub = new ConcurrentDictionary<string, ISubscriber>();
        }

        private static readonly ILog m_log = LogManager.GetLogger(typeof(RedisStore));

        /// <summary>
        /// The message text is a tenant ID, except for the reserved names listed here and the empty
        /// string, which are logged and ignored. Any other text, e.g. "sample.example", refreshes
        /// that tenant for the connection it came on.
        /// </summary>
        private static void DoSubscribeHandled(string strRedisConnection, string strData)
        {
            switch (strData)
            {
                case "IPList":
                    m_log.Info("RedisStore: dropping:" + strData);
                    return;
                case "IPListBlocked":
                    m_log.Info("RedisStore: dropping:" + strData);
                    return;
                case "IPListHTTP":
                    m_log.Info("RedisStore: dropping:" + strData);
                    return;

                case "ALLCONFIG":
                    m_log.Info("RedisStore: NEED TO IMPLEMENT:" + strData);
                    return;

                case "ALLCONFIGFORCE":
                    m_log.Info("RedisStore: NEED TO IMPLEMENT:" + strData);
                    return;

                case "":
                    m_log.Info("RedisStore: NEED TO IMPLEMENT:(EMPTY)" + strData);
                    return;

                default:
                    SignatureCache.GetSignatureCache().RefreshTenant(strRedisConnection, strData);
                    return;
            }
        }

        /// <summary>
        /// Catches and logs everything, so a failed refresh does not escape into the Redis
        /// subscription callback.
        /// </summary>
        private static void DoSubscribe(string strRedisConnection, string strData)
        {
            try
            {
                DoSubscribeHandled(strRedisConnection, strData);
            }
            catch (Exception ex)
            {
                m_log.Fatal("DoSubscribe:" + ex.Message);
                m_log.Info (ex.StackTrace);
            }
        }

        /// <summary>
        /// Shortened form for log lines: the first ten characters, or the whole string if it is
        /// shorter. A null argument throws.
        /// </summary>
        public static string GetConnectionNice(string strConnection)
        {
            return strConnection.Substring (0, Math.Min(10, strConnection.Length));
        }

        public static void InitSubscribe()
        {
            m_log.Info("RedisStore: InitSubscribe Stated");
            foreach (var objEntry in m_lstSub)
            {
                m_log.Info("RedisStore: InitSubscribe Stated:" + GetConnectionNice(objEntry.Key));

                // The lambda captures objEntry.Key, so each handler knows which connection its
                // message came from. RefreshTenant uses that connection to reject tenants served
                // by another Redis.
                objEntry.Value.Subscribe(channelInvalidate, (channel, strData) => DoSubscribe(objEntry.Key, strData));
            }
        }

        public static void DoUnsubscribe()
        {
            foreach (var objEntry in m_lstSub)
            {
                m_log.Info("RedisStore: UnSubscribe Stated:" + GetConnectionNice(objEntry.Key));
                objEntry.Value.Unsubscribe(channelInvalidate);
            }
        }

        /// <summary>
        /// Returns the cached multiplexer for this exact connection string, or else connects and
        /// caches a new one. Two threads that miss together both connect; TryAdd keeps the first, the
        /// other connection is disposed, and both return the stored one.
        /// </summary>
        public static ConnectionMultiplexer GetConnection(string strConnection)
        {
            ConnectionMultiplexer objRedis = null;
            ISubscriber objSubscribe = null;

            foreach (var entry in m_lstConnections)
            {
                if (entry.Key == strConnection)
                {
                    return entry.Value;
                }
            }

            objRedis = ConnectionMultiplexer.Connect(strConnection);

            if (!m_lstConnections.TryAdd(strConnection, objRedis))
            {
                objRedis.Dispose();
                return m_lstConnections[strConnection];
            }
            // Only the call whose TryAdd won registers a subscriber, so each connection string
            // gets one entry in m_lstSub for InitSubscribe.
            objSubscribe = objRedis.GetSubscriber();
            m_lstSub.TryAdd(strConnection, objSubscribe);

            return m_lstConnections[strConnection];
        }
    }
}
