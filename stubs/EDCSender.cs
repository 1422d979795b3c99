// Stand-in for the host application's side of the plug-in (CEDCSender, ErrorHandler): it keeps
// the host's properties as key=value lines in a file and prints what the plug-in reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace EDCSender
{
	public class CEDCSender
	{
		public const string GUID_EDCPBase = "{5B1E3C2A-7D40-4F8E-9A61-0C2D8E4B7F13}";
		public readonly AutoResetEvent ProgressStopped = new AutoResetEvent(false);
		private string m_sFile;
		private Dictionary<string, string> m_properties = new Dictionary<string, string>();

		public CEDCSender(string sPropertiesFile)
		{
			m_sFile = sPropertiesFile;
			if (File.Exists(sPropertiesFile))
			{
				foreach (string sLine in File.ReadAllLines(sPropertiesFile))
				{
					int iEq = sLine.IndexOf('=');
					if (iEq > 0)
					{
						m_properties[sLine.Substring(0, iEq)] = sLine.Substring(iEq + 1);
					}
				}
			}
		}

		public int Read(string sKey, ref object value, IntPtr title)
		{
			string sValue;
			if (!m_properties.TryGetValue(sKey, out sValue))
			{
				return 1;
			}
			value = sValue;
			return 0;
		}

		public void Write(string sKey, ref object value)
		{
			m_properties[sKey] = value.ToString();
			File.WriteAllLines(m_sFile, m_properties.Select(p => p.Key + "=" + p.Value));
			Console.WriteLine("write {0} = {1}", sKey, value);
		}

		public void OnChange(string sGuid, string sName, ref object value)
		{
			Console.WriteLine("{0} = {1}", sName, value);
		}

		public void Refresh()
		{
			Console.WriteLine("refresh");
		}

		public void StopProgress()
		{
			Console.WriteLine("progress stopped");
			ProgressStopped.Set();
		}
	}

	public class ErrorHandler
	{
		public void ReportError(object sender, int iCode)
		{
			Console.WriteLine("error " + iCode);
		}

		public void ReportError(object sender, Exception ex)
		{
			Console.WriteLine("error: " + ex.Message);
		}
	}
}
