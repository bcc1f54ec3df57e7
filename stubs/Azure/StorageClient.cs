// Stand-in for Azure StorageClient 1.x blobs (Microsoft.WindowsAzure.StorageClient): blobs are kept as
// files on this machine. The connection string's BlobEndpoint names the folder as a file URI, e.g.
// "BlobEndpoint=file:///var/tmp/blobs"; a container is a subfolder and '\' or '/' in a blob name
// makes further subfolders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
	public class CloudStorageAccount
	{
		readonly string m_strFolder;

		CloudStorageAccount(string strFolder) { m_strFolder = strFolder; }

		/// <summary>Throws FormatException when the string names no local BlobEndpoint.</summary>
		public static CloudStorageAccount Parse(string connectionString)
		{
			var dParts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string strPart in (connectionString ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int iEq = strPart.IndexOf('=');
				if (iEq <= 0) throw new FormatException("Invalid storage connection string");
				dParts[strPart.Substring(0, iEq).Trim()] = strPart.Substring(iEq + 1).Trim();
			}
			string strEndpoint;
			Uri objUri;
			if (!dParts.TryGetValue("BlobEndpoint", out strEndpoint) || !Uri.TryCreate(strEndpoint, UriKind.Absolute, out objUri) || !objUri.IsFile)
			{
				throw new FormatException("Storage connection string needs a BlobEndpoint=file:///folder");
			}
			return new CloudStorageAccount(objUri.LocalPath);
		}

		public CloudBlobClient CreateCloudBlobClient()
		{
			return new CloudBlobClient(m_strFolder);
		}
	}
}

namespace Microsoft.WindowsAzure.StorageClient
{
	public class CloudBlobClient
	{
		readonly string m_strFolder;

		internal CloudBlobClient(string strFolder) { m_strFolder = strFolder; }

		public CloudBlobContainer GetContainerReference(string containerAddress)
		{
			return new CloudBlobContainer(Path.Combine(m_strFolder, containerAddress));
		}
	}

	public class CloudBlobContainer
	{
		readonly string m_strFolder;

		internal CloudBlobContainer(string strFolder) { m_strFolder = strFolder; }

		/// <summary>True when the container was made by this call.</summary>
		public bool CreateIfNotExist()
		{
			if (Directory.Exists(m_strFolder)) return false;
			Directory.CreateDirectory(m_strFolder);
			return true;
		}

		public CloudBlockBlob GetBlockBlobReference(string blobAddressUri)
		{
			return new CloudBlockBlob(m_strFolder, blobAddressUri);
		}
	}

	public class CloudBlob
	{
		readonly string m_strContainer;
		readonly string m_strFile;

		internal CloudBlob(string strContainer, string strName)
		{
			m_strContainer = strContainer;
			m_strFile = Path.Combine(strContainer, Path.Combine(strName.Split('\\', '/')));
		}

		/// <summary>Writes the text as UTF-8, replacing the blob. Throws when the container does not exist.</summary>
		public void UploadText(string content)
		{
			if (!Directory.Exists(m_strContainer)) throw new InvalidOperationException("The specified container does not exist: " + m_strContainer);
			Directory.CreateDirectory(Path.GetDirectoryName(m_strFile));
			File.WriteAllText(m_strFile, content, new UTF8Encoding(false));
		}
	}

	public class CloudBlockBlob : CloudBlob
	{
		internal CloudBlockBlob(string strContainer, string strName) : base(strContainer, strName) { }
	}
}
