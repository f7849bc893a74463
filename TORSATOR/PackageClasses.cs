/*
 * Reads calibration packages, which are zip files whose entries each start with an 8-byte DES IV
 * followed by DES-encrypted gzip data. Package opens the zip and turns an entry name into a stream
 * that decrypts and decompresses it. PackageFile builds on Package. It first loads the entry
 * contents.xml into a timestamp and a table of PackageItem records keyed by id. It then hands out
 * each item's entry through GetCalFile. Those streams read from the open archive, so the
 * PackageFile must stay undisposed while one is in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace TORSATOR
{
	internal class Package : IDisposable
	{
		private ZipArchive _Archive;
		public Package(string path)
		{
			// The archive is opened read-only. The ZipArchive takes the FileStream and closes it
			// when the archive is disposed.
			_Archive = new ZipArchive(new BufferedStream(new FileStream(path,FileMode.Open,FileAccess.Read)));
		}
		public Stream GetStream(string itemName)
		{
			Stream s = _Archive.GetEntry(itemName).Open();
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			des.Key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
			byte[] newIV = new byte[8];
			// The first 8 bytes of every entry are its IV, so they are consumed here before the
			// CryptoStream reads the rest as ciphertext.
			s.Read(newIV, 0, des.IV.Length);
			des.IV = newIV;
			CryptoStream cs = new CryptoStream(s, des.CreateDecryptor(), CryptoStreamMode.Read);
			GZipStream zip = new GZipStream(cs, CompressionMode.Decompress);
			return zip;
		}

		public void Dispose()
		{
			if (_Archive != null) _Archive.Dispose();
			_Archive = null;
		}
	}

	internal class PackageFile : IDisposable
	{
		private Package _Package;
		public DateTime Timestamp;
		public Dictionary<string, PackageItem> Items = new Dictionary<string, PackageItem>();
		public PackageFile(string path)
		{
			_Package = new Package(path);
			try
			{
				XmlDocument doc = new XmlDocument();
				using (Stream contentsStream = _Package.GetStream("contents.xml"))
				{
					doc.Load(contentsStream);
				}

				Timestamp = DateTime.Parse(doc.SelectSingleNode("EOLXML/@Timestamp").Value);

				XmlSerializer xs = new XmlSerializer(typeof(PackageItem));
				StringReader sr;
				PackageItem pi;
				foreach (XmlNode node in doc.SelectNodes("/EOLXML/Item"))
				{
					using (sr = new StringReader(node.OuterXml))
					{
						pi = (PackageItem)xs.Deserialize(sr);
						// A repeated id makes Add throw. The catch below then disposes the package
						// and rethrows, as it does for any other parse failure.
						Items.Add(pi.Id, pi);
					}
				}
			}
			catch
			{
				Dispose();
				throw;
			}
		}
		public Stream GetCalFile(PackageItem item)
		{ return _Package.GetStream(item.Id); }
		public void Dispose()
		{ if (_Package != null) _Package.Dispose(); _Package = null; }
	}

	[XmlType("Item")]
	public struct PackageItem
	{
		[XmlAttribute("id")]
		public string Id;
		[XmlAttribute("CalID")]
		public string DM19_CalId;
		[XmlAttribute("CVN")]
		public UInt32 DM19_CVN;
	}
}
