// Stand-in for Azure Service Bus queues (Microsoft.ServiceBus, Microsoft.ServiceBus.Messaging): a sent
// message is kept as one file <folder>/<namespace>/<queue>/<MessageId>.msg holding the MessageId on its
// first line and the body after it. <folder> is the application's appSettings "ServiceBusFolder",
// by default <temp>/servicebus.
using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace Microsoft.ServiceBus
{
	public static class ServiceBusEnvironment
	{
		/// <summary>scheme://serviceNamespace/servicePath: the namespace is the address's host.</summary>
		public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
		{
			return new Uri(scheme + "://" + serviceNamespace + "/" + servicePath);
		}
	}

	public class TokenProvider
	{
		internal string KeyName { get; private set; }

		TokenProvider(string strKeyName) { KeyName = strKeyName; }

		public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
		{
			if (string.IsNullOrEmpty(keyName)) throw new ArgumentException("keyName");
			if (string.IsNullOrEmpty(sharedAccessKey)) throw new ArgumentException("sharedAccessKey");
			return new TokenProvider(keyName);
		}
	}
}

namespace Microsoft.ServiceBus.Messaging
{
	public class MessagingFactory
	{
		readonly string m_strFolder;
		bool m_bClosed = false;

		MessagingFactory(string strFolder) { m_strFolder = strFolder; }

		public static MessagingFactory Create(Uri address, TokenProvider tokenProvider)
		{
			if (tokenProvider == null) throw new ArgumentNullException("tokenProvider");
			string strRoot = ConfigurationManager.AppSettings["ServiceBusFolder"];
			if (string.IsNullOrEmpty(strRoot)) strRoot = Path.Combine(Path.GetTempPath(), "servicebus");
			return new MessagingFactory(Path.Combine(strRoot, address.Host));
		}

		public QueueClient CreateQueueClient(string path)
		{
			if (m_bClosed) throw new ObjectDisposedException("MessagingFactory");
			return new QueueClient(Path.Combine(m_strFolder, path));
		}

		public void Close()
		{
			m_bClosed = true;
		}
	}

	public class QueueClient
	{
		readonly string m_strFolder;
		bool m_bClosed = false;

		internal QueueClient(string strFolder) { m_strFolder = strFolder; }

		public void Send(BrokeredMessage message)
		{
			if (m_bClosed) throw new ObjectDisposedException("QueueClient");
			if (message.MessageId == null) message.MessageId = Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(m_strFolder);
			// Written aside and then moved, so a reader never sees half a message.
			string strTemp = Path.Combine(m_strFolder, "." + message.MessageId + ".tmp");
			File.WriteAllText(strTemp, message.MessageId + "\n" + message.Body, new UTF8Encoding(false));
			File.Move(strTemp, Path.Combine(m_strFolder, message.MessageId + ".msg"));
		}

		public void Close()
		{
			m_bClosed = true;
		}
	}

	public class BrokeredMessage : IDisposable
	{
		internal string Body { get; private set; }

		/// <summary>Only a string body is kept (the project sends JSON text).</summary>
		public BrokeredMessage(object serializableObject)
		{
			if (!(serializableObject is string)) throw new NotSupportedException("Only string bodies are kept by this stand-in");
			Body = (string)serializableObject;
		}

		public string MessageId { get; set; }

		public void Dispose()
		{
			Body = null;
		}
	}
}
