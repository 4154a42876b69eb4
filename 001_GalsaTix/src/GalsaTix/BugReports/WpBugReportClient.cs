using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GalsaTix.BugReports
{
	/// <summary>
	/// Gathers key/value facts about the running program and host, sends them as one JSON POST body
	/// to a per-software address, and reads a JSON reply to decide whether the report succeeded.
	/// </summary>
	public class WpBugReportClient
	{
		public string Address { set; get; }
		public IDictionary<string, object> Data { set; get; }

		public WpBugReportClient(string siteAddress, string softwareSlug)
		{
			Data = new Dictionary<string, object>();
			siteAddress = siteAddress.TrimEnd(new[] {'/'});
			Address = siteAddress + f.ah.봆볒() + UrlEncode(softwareSlug);
		}

		/// <summary>
		/// Only characters in the listed set are escaped; every other character, including
		/// non-ASCII letters, is copied through unchanged.
		/// </summary>
		private static string UrlEncode(string s)
		{
			var result = new StringBuilder();

			foreach (char symbol in s)
			{
				if ("!#$&'()*+,/:;=?@[ ]".IndexOf(symbol) != -1)
				{
					if (symbol == ' ') result.Append(f.ah.봆봀());
					else result.Append(f.ah.봆볱() + ((int) symbol).ToString(f.ah.봆봃()));
				}
				else result.Append(symbol);
			}
			return result.ToString();
		}

		/// <summary>
		/// The version and full name are added only when an assembly is passed; the host and
		/// runtime entries are always added. Returns this so calls can be chained before Report.
		/// </summary>
		public WpBugReportClient AddMainData(Assembly mainAssembly = null)
		{
			if (mainAssembly != null)
			{
				AddData(f.ah.봆볖(), mainAssembly.GetName().Version.ToString());
				AddData(f.ah.봆벾(), mainAssembly.FullName);
			}
			AddData(f.ah.벹(), DateTime.Now);
			AddData(f.ah.봆봁(), Environment.MachineName);
			AddData(f.ah.봆벰(), Environment.OSVersion.VersionString);
			AddData(f.ah.봆봖(), Environment.Version);
			AddData(f.ah.봆봉(), Environment.UserName);
			AddData(f.ah.봆봇(), Environment.Is64BitOperatingSystem);
			AddData(f.ah.봆볣(), Environment.Is64BitProcess);
			AddData(f.ah.봆볾(), Environment.CurrentDirectory);
			return this;
		}

		public WpBugReportClient AddData(string key, object value)
		{
			// Indexer assignment means a repeated key replaces the earlier value instead of
			// throwing.
			Data[key] = value;
			return this;
		}

		public void Report()
		{
			var req = (HttpWebRequest)WebRequest.Create(Address);
			req.Method = f.ah.벼();

			// The body is written to memory first so ContentLength is known before the request
			// stream is opened.
			using (var reqData = new MemoryStream())
			using (var reqDataWriter = new StreamWriter(reqData, new UTF8Encoding(false)))
			{
				JsonUtils.WriteDictJson(reqDataWriter, Data);
				reqDataWriter.Flush();
				req.ContentLength = reqData.Length;
				req.ContentType = f.ah.봆봦();
				// GetBuffer can be longer than the written data, so only Length bytes are sent.
				using (Stream reqS = req.GetRequestStream()) reqS.Write(reqData.GetBuffer(), 0, (int)reqData.Length);
				Console.WriteLine(Encoding.UTF8.GetString(reqData.GetBuffer()));
			}

			using (var response = (HttpWebResponse) req.GetResponse())
			using (Stream responseStream = response.GetResponseStream())
			using (var stream = new MemoryStream())
			{
				responseStream.CopyTo(stream);
				// Rewound so the deserializer reads from the start.
				stream.Position = 0;
				var json = new DataContractJsonSerializer(typeof(WpBugReportResponse));
				var jsonObj = (WpBugReportResponse)json.ReadObject(stream);
				// A reply without success raises its error text if present, otherwise the whole
				// raw reply, read again after rewinding.
				if (jsonObj.success) return;
				if (!string.IsNullOrEmpty(jsonObj.error)) throw new Exception(f.ah.봆벺() + jsonObj.error);
				stream.Position = 0;
				using (var reader = new StreamReader(stream, Encoding.UTF8))
				{
					throw new Exception(f.ah.봆볂() + reader.ReadToEnd() + f.ah.볂());
				}
			}
		}

		[Obfuscation(Exclude = true)]
		[DataContract]
		internal class WpBugReportResponse
		{
			[DataMember]
			public string error { set; get; }
			[DataMember]
			public bool success { set; get; }
		}
	}
}
