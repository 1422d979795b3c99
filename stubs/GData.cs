// Stand-in for the members of Google.GData.Client that the plug-in calls (no registry serves it):
// its exceptions, OAuth 2 parameters, and a Service that POSTs a document to a feed.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace Google.GData.Client
{
	public class LoggedException : Exception
	{
		public LoggedException(string sMessage) : base(sMessage) { }
	}

	public class GDataRequestException : LoggedException
	{
		public GDataRequestException(string sMessage) : base(sMessage) { }
	}

	public class AuthenticationException : LoggedException
	{
		public AuthenticationException(string sMessage) : base(sMessage) { }
	}

	public class ServiceUnavailableException : AuthenticationException
	{
		public ServiceUnavailableException(string sMessage) : base(sMessage) { }
	}

	public class CaptchaRequiredException : AuthenticationException
	{
		public CaptchaRequiredException(string sMessage) : base(sMessage) { }
	}

	public class AsyncOperationCompletedEventArgs : AsyncCompletedEventArgs
	{
		public AsyncOperationCompletedEventArgs(Exception error, bool bCancelled, object userState) : base(error, bCancelled, userState) { }
	}

	public class AsyncOperationProgressEventArgs : ProgressChangedEventArgs
	{
		public AsyncOperationProgressEventArgs(int iPercent, object userState) : base(iPercent, userState) { }
	}

	public class OAuth2Parameters
	{
		public string AccessToken { get; set; }
	}

	public class GOAuth2RequestFactory
	{
		public readonly OAuth2Parameters Parameters;

		/// <summary>
		/// Only the parameters are kept here; the library's factory also uses the application name
		/// as the user agent of its requests.
		/// </summary>
		public GOAuth2RequestFactory(string sService, string sApplication, OAuth2Parameters parameters)
		{
			Parameters = parameters;
		}
	}

	public class Service
	{
		public GOAuth2RequestFactory RequestFactory { get; set; }
		public event EventHandler<AsyncOperationProgressEventArgs> AsyncOperationProgress;
		public event EventHandler<AsyncOperationCompletedEventArgs> AsyncOperationCompleted;

		/// <summary>
		/// Both arguments are ignored in this stub, whereas the library's Service keeps the service
		/// and application names for its requests.
		/// </summary>
		public Service(string sService, string sApplication) { }

		/// <summary>
		/// POSTs the stream on a worker thread, raising progress as it writes and completion at
		/// the end, with a GDataRequestException where the feed refuses it.
		/// </summary>
		public void InsertAsync(Uri uri, Stream input, string sContentType, string sSlug, object userData)
		{
			new Thread(delegate()
			{
				Exception error = null;
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
					request.Method = "POST";
					request.ContentType = sContentType;
					request.ContentLength = input.Length;
					request.Headers["Authorization"] = "Bearer " + RequestFactory.Parameters.AccessToken;
					request.Headers["Slug"] = sSlug;
					using (input)
					using (Stream output = request.GetRequestStream())
					{
						byte[] buffer = new byte[65536];
						int iRead;
						while ((iRead = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, iRead);
							AsyncOperationProgress?.Invoke(this, new AsyncOperationProgressEventArgs((int)(input.Position * 100 / input.Length), userData));
						}
					}
					request.GetResponse().Close();
				}
				catch (WebException ex)
				{
					error = new GDataRequestException(ex.Message);
				}
				AsyncOperationCompleted?.Invoke(this, new AsyncOperationCompletedEventArgs(error, false, userData));
			}).Start();
		}
	}
}
