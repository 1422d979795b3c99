// Stand-in for Google's OAuth 2 token endpoint and Docs feed: it serves on a free loopback port,
// and WebRequest.RegisterPrefix sends the plug-in's accounts.google.com and docs.google.com
// requests there. Uploads land in DIR/docs/FOLDER/NAME; what it issued stays in DIR/issued.txt.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
	public class GoogleStandIn : IWebRequestCreate
	{
		private const string m_sFolderFeed = "/feeds/default/private/full/folder%3A";
		private string m_sDir;
		private string m_sIssuedFile;
		private int m_iPort;
		private HttpListener m_listener = new HttpListener();

		public GoogleStandIn(string sDir)
		{
			m_sDir = sDir;
			m_sIssuedFile = Path.Combine(sDir, "issued.txt");
			Directory.CreateDirectory(sDir);
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			m_iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			m_listener.Prefixes.Add("http://127.0.0.1:" + m_iPort + "/");
			m_listener.Start();
			WebRequest.RegisterPrefix("https://accounts.google.com/", this);
			WebRequest.RegisterPrefix("https://docs.google.com/", this);
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public WebRequest Create(Uri uri)
		{
			return WebRequest.Create("http://127.0.0.1:" + m_iPort + uri.PathAndQuery);
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context = m_listener.GetContext();
				HttpListenerRequest request = context.Request;
				MemoryStream body = new MemoryStream();
				request.InputStream.CopyTo(body);
				string sPath = request.RawUrl;
				string sAnswer = "";
				int iStatus = 401;
				if (sPath == "/o/oauth2/token")
				{
					NameValueCollection form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()));
					iStatus = 200;
					// Any code not seen before is accepted here, whereas Google's token endpoint
					// also checks the client credentials and redirect URI and accepts only codes
					// it issued.
					if (form["grant_type"] == "authorization_code" && !IsIssued("code " + form["code"]))
					{
						Keep("code " + form["code"]);
						// expires_in is stated, but the feed here accepts an issued access token
						// for good, while Google's tokens expire.
						sAnswer = String.Format("{{\"access_token\":\"{0}\",\"expires_in\":3600,\"token_type\":\"Bearer\",\"refresh_token\":\"{1}\"}}", Issue("access"), Issue("refresh"));
					}
					else if (form["grant_type"] == "refresh_token" && IsIssued("refresh " + form["refresh_token"]))
					{
						sAnswer = String.Format("{{\"access_token\":\"{0}\",\"expires_in\":3600,\"token_type\":\"Bearer\"}}", Issue("access"));
					}
					else
					{
						iStatus = 400;
						sAnswer = "{\"error\":\"invalid_grant\"}";
					}
				}
				else if (sPath.StartsWith("/feeds/default/private/full") && IsIssued("access " + (request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
				{
					string sFolder = "root";
					if (sPath.StartsWith(m_sFolderFeed))
					{
						sFolder = sPath.Substring(m_sFolderFeed.Length).Replace("/contents", "");
					}
					string sFolderDir = Path.Combine(m_sDir, "docs", sFolder);
					Directory.CreateDirectory(sFolderDir);
					File.WriteAllBytes(Path.Combine(sFolderDir, request.Headers["Slug"]), body.ToArray());
					iStatus = 201;
				}
				byte[] answer = Encoding.UTF8.GetBytes(sAnswer);
				context.Response.StatusCode = iStatus;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
		}

		private bool IsIssued(string sLine)
		{
			return File.Exists(m_sIssuedFile) && Array.IndexOf(File.ReadAllLines(m_sIssuedFile), sLine) >= 0;
		}

		private void Keep(string sLine)
		{
			File.AppendAllText(m_sIssuedFile, sLine + Environment.NewLine);
		}

		private string Issue(string sKind)
		{
			string sToken = Guid.NewGuid().ToString("N");
			Keep(sKind + " " + sToken);
			return sToken;
		}
	}
}
