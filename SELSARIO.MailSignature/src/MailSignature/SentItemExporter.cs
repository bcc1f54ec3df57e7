/*
 * Forwards records of sent mail to an Azure Service Bus queue, but only for senders named in their
 * tenant's export list. SetConfig must run once first: it keeps the Redis database, opens the
 * messaging factory and queue client and starts a worker thread. ProcessSentItem matches the
 * sender against the tenant list, which is read from Redis on first use and kept in memory.
 * Matching items go into a blocking collection, and the worker takes them one at a time and sends
 * each as a JSON message. OnClose stops the worker and closes the client and factory, and
 * RemoveDomainUserList drops a tenant's cached list so the next lookup reads Redis again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading;
using System.Linq.Expressions;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Caching;
using Newtonsoft.Json;
using log4net;

using System.Diagnostics;
using System.Security.Cryptography;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Concurrent;
using StackExchange.Redis;

using MailSignatureAzure;


namespace SELSARIO.MailSignature
{
    public static class SentItemExporter
    {
        // Logging
        private static readonly ILog m_log = LogManager.GetLogger(typeof(SentItemExporter));

		
		/// <summary>
		/// One token for the worker thread; cancelling it in OnClose also wakes a Take that is
		/// waiting for an item.
		/// </summary>
		static readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Tenant id to its export list; an entry stays until RemoveDomainUserList removes it.
		/// </summary>
		static ConcurrentDictionary<string, List<string>> m_objSFCache = new ConcurrentDictionary<string, List<string>>();
        
        /// <summary>
        /// Unbounded hand-off between ProcessSentItemHandled, which adds items, and the worker
        /// thread, which takes them.
        /// </summary>
        static readonly BlockingCollection<SentItem> m_objItems = new BlockingCollection<SentItem>();
        
        /// <summary>
        /// Set only at the end of SetConfig; until then ProcessSentItemHandled drops every item.
        /// </summary>
        static bool m_bInitCalled = false; 
                


        static IDatabase m_SFCache;
        
        static QueueClient m_objQClient;
        
        static MessagingFactory m_mf;
        
        static Uri m_Uri;
        

        #region Export
        public static void SetConfig(IDatabase SFCache, string strService, string strQueue, string strToken, string strKey)
        {
            // Later calls change nothing, so the first call's Redis database, queue and
            // credentials stay in use.
            if (m_bInitCalled)
            {
                m_log.Info("SentItemExporter:Init already conpleted");
                return;
            }

            m_SFCache = SFCache;

            // SB Config
            m_Uri = ServiceBusEnvironment.CreateServiceUri("sb", strService, string.Empty);
            m_mf = MessagingFactory.Create(m_Uri, TokenProvider.CreateSharedAccessSignatureTokenProvider(strToken, strKey));
            m_objQClient = m_mf.CreateQueueClient(strQueue);

			// A new Thread is a foreground thread by default, so it keeps the process alive until
			// OnClose cancels its token.
			Thread exportThread = new Thread(LogExportMethod);
			
			exportThread.Start (cancellationTokenSource.Token);
			
            m_bInitCalled = true;

            m_log.Info("SentItemExporter:Init Complete");
        }

		#region Export Threads

		private static void LogExportMethod(object data)
		{
			CancellationToken cancellationToken = (CancellationToken)data;

			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// Take blocks until an item arrives; on cancellation it throws
					// OperationCanceledException, which is logged, and the loop then ends. Send
					// failures are caught inside SendSBMessage, so the loop keeps going.
					SendSBMessage(m_objItems.Take(cancellationToken));
				}
				catch(Exception ex)
				{
					m_log.Error("LogExportMethod:Could flush events(2)" + ex.StackTrace); 
				}
			}
		}

		/// <summary>
		/// No exception reaches the caller; a failing item is logged and dropped.
		/// </summary>
		public static void ProcessSentItem(SignatureConfigurationCache objCache, SentItem objSentItem)
		{
            try
            {
                ProcessSentItemHandled(objCache, objSentItem);
            }
            catch (Exception ex)
            {
                m_log.Fatal("ProcessSentItem:Exception::" + ex.Message);
                m_log.Fatal(ex.ToString());
                return;
            }
            
		}

		public static void ProcessSentItemHandled(SignatureConfigurationCache objCache, SentItem objSentItem)
		{
			m_log.Info("ProcessSentItem:Db:Start");
			
			if (!m_bInitCalled)
			{
				m_log.Debug("Init not set");
				return;
			}

			// Check already in cache No SQL
			List<string> lstItems = GetDomainUserList(objSentItem.TenantID);

			foreach (string strUser in lstItems)
			{
				m_log.Info("ProcessSentItem:Db:Checking:" + objSentItem.User + ":" + strUser);
				// Each list entry is tested both as a group the sender belongs to and as the
				// sender itself (case-sensitive); the first match queues the item once and stops,
				// and an empty list exports nothing.
				if (objCache.SignatureDirectory.IsUserMemberOfGroup(objSentItem.User, strUser) || objSentItem.User == strUser)
				{
					// Add to List
					m_objItems.Add(objSentItem);
					
					m_log.Info("ProcessSentItem:Db:Added:" + objSentItem.User + ":" + strUser);
					return;
				}
			}

			m_log.Info("ProcessSentItem:Db:No Match:");
		}

		public static void SendSBMessage(SentItem objSentItem)
		{
            try
            {
                // The whole SentItem is serialized with Json.NET as the message body, and every
                // send gets a new GUID as its message id.
                var strSentItem = JsonConvert.SerializeObject(objSentItem);

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strSentItem);

                var s = System.Text.Encoding.UTF8.GetString(buffer);

                using (BrokeredMessage message = new BrokeredMessage(strSentItem))
                {
                    message.MessageId = Guid.NewGuid().ToString();

                    m_objQClient.Send(message);

                    m_log.Info("SendItemProcessed:" + objSentItem.TenantID + ":" + objSentItem.User + ":SBMessageID=" + message.MessageId + ":EmailMessageID=" + objSentItem.MessageID);
                }
            }
            catch(Exception ex)
            {
                // A failed send is logged and the item is not queued again.
                m_log.Fatal("SendSBMessage:Exception:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }
		}

		#endregion
		#endregion

		public static void OnClose()
		{
			// Cancelling first stops the worker from taking more items; anything still in the
			// collection is not sent.
			cancellationTokenSource.Cancel();

			if (m_objQClient != null)
			{
				try
				{
					m_objQClient.Close();
				}
				catch (Exception ex) { m_log.Error("Could not close queue client" + ex.Message); }
			}
			else m_log.Error("Could not close queue client - null object");

			if (m_mf != null)
			{
				try
				{
					m_mf.Close();
				}
				catch (Exception ex) { m_log.Error("Could not close messaging factory" + ex.Message); }
			}
		}

		#region Domain Cache
        public static void RemoveDomainUserList(string strDomain)
        {
            List<string> lstItems = new List<string>();
            // The next GetDomainUserList call for this tenant reads the list from Redis again.
            if (m_objSFCache.TryRemove(strDomain, out lstItems))
            {
                m_log.Info("Removed from SF Folder Cache:" + strDomain);
                return;
            }
            m_log.Info("Not present SF Folder Cache:" + strDomain);
        }
        

        public static List<string> GetDomainUserList(string strDomain)
        {
            List<string> lstItems = new List<string>();
            
            if (m_objSFCache.TryGetValue(strDomain, out lstItems))
            {
                return lstItems;
            }

            // Get Cache List
            String CacheKey = "SFCACHE-" + strDomain;

			try
			{
				// The Redis key is "SFCACHE-" plus the tenant id, e.g. "SFCACHE-T1"; a missing
				// value becomes an empty list that is cached too, so that tenant is not read again
				// until removed.
				lstItems = m_SFCache.JSONGetCompressed<List<string>>(CacheKey);

				if (lstItems == null) lstItems = new List<string>();

				// If another thread added the tenant first, its entry stays and this call returns
				// its own freshly read list.
				m_objSFCache.TryAdd(strDomain, lstItems);
			}
			catch (Exception ex)
			{
				m_log.Fatal("GetDomainUserList:Exception:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
                // On a Redis error the empty list is not cached, so the next call tries Redis
                // again.
                lstItems = new List<string>();
                
			}

            return lstItems;
        }
		#endregion

    }
}
