using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;

using EDCSender;
using Google.GData.Client;
using System.Runtime.Serialization.Json;
namespace edcPlugins
{
	public abstract class snsBaseGoogleUploader : snsBaseUploader
	{
		protected const string googleUnregKey="anonymous";
		protected const string googleUnregSecret="anonymous";
		protected const string googleConsumerName="Easy Document Creator";
		protected const string googlePicasaRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://picasaweb.google.com/data&xoauth_displayname=Easy%20Document%20Creator";
		protected const string googleDocsRequestUrl = "https://www.google.com/accounts/OAuthGetRequestToken?scope=https://docs.google.com/feeds&xoauth_displayname=Easy%20Document%20Creator";
		protected const string googleAuthorizeUrl = "https://www.google.com/accounts/OAuthAuthorizeToken";
		protected const string googleAccessUrl = "https://www.google.com/accounts/OAuthGetAccessToken";
		protected const string googleDefaultAlbum = "default";
		
		//new constants for OAuth 2
		protected const string googleClientID ="YOUR_GOOGLE_CLIENT_ID";
		protected const string googleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
		protected const string googleO2TokenValidationUrlPattern = "https://www.googleapis.com/oauth2/v1/tokeninfo?access_token={0}";
		protected const string googleO2AuthEndPointPattern = "https://accounts.google.com/o/oauth2/auth?scope={0}&state=%2Fprofile&redirect_uri={1}&response_type=code&client_id={2}&approval_prompt=force&access_type=offline";
		protected const string googleUserInfoPattern = "https://www.googleapis.com/oauth2/v1/userinfo?access_token={0}";
		//Obtaining Access Tokens (3.2)
		//To make a Google Data API request on behalf of a user, your application obtains an 
		//OAuth access token through a request to Google's authorization server from the user's 
		//browser . Your app must have permission from the user to access data within a 
		//certain scope. The scope specifies a type of Google Data API information, 
		//such as Picasa or YouTube. The consent page identifies the service (for example, Picasa)
		//and your app makes requests on the user's behalf to these services. 
		//The user must either grant or deny your request for access.
		//This section provides general steps for obtaining tokens and using them in your app.

		#region States of login
		public const string PicasaLoginSuccess = "accounts.google.com/o/oauth2/postmessageRelay?parent=";
		public const string googleLoginSuccess = "plus.google.com/u/0/_/notifications/";
		
		public const string googleDriveLoginSuccess= "https://docs.google.com/#home";
		public const string googleLoginUrl = "plus.google.com/?hl";
		public const string googleDriveWarning = "drive.google.com/drive/?rfd=1#home";
		protected const string googleFolderUrl = "ddrp=1#folders/";
		protected string m_sCurrAlbum;
		#endregion


		protected String m_sToken;
		
		
		protected GoogleAuthData m_googleAuthData;


		
		protected LoginStatus m_loggingState;
		#region Init the plugin

		public override void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles,string status)
		{
			base.Init(browser, send, errorHandler, listOfFiles,status);

			InitDelegate _init = new InitDelegate(InitPlugin);
			_init.BeginInvoke(send, null, null);
		}

		protected delegate void InitDelegate(CEDCSender send);
		public void InitPlugin(CEDCSender send)
		{
			//initially assume that we are logging in
			m_loggingState =LoginStatus.INITIAL;
			if (TryLoadGoogleTokenFromProperties())
			{
				ObtainNewGoogleAccessToken();
			}

			m_send.StopProgress();

			//TRYING TO SKIP PROBLEMS WITH CONNECTION LIMIT
			ServicePointManager.DefaultConnectionLimit = 10000;
			//TRYING TO SKIP PROBLEMS WITH CONNECTION LIMIT


			if (m_googleAuthData == null)
			{
				/////////////////////////////////////////////////////////////new o_auth2 impl/////////
				String requestUrl = String.Format(googleO2AuthEndPointPattern,
					"https://docs.google.com/feeds+https://picasaweb.google.com/data+https://www.googleapis.com/auth/plus.me",
					"http://www.docs-creator.example/edc",
					googleClientID);

				NavigateTo(requestUrl);
			}
			else
			{
				navigateTopSignedInURL();
			}
		}

		#endregion



		#region process the incoming url

		// Responding to "Your Application Name has requested access to your account" page (3.2.3)
		public override void ProcessAutorizedURL(String sUrl)
		{
			// Only the OAuth 2 redirect back to the app's redirect URI is handled here; any other
			// URL skips the code exchange and falls through to folder and login-state tracking
			// below.
			if (sUrl.IndexOf("http://www.docs-creator.example/edc") == 0)
			{
				m_sCurrAlbum = "";
				const string sCod = "&code=";
				int iCod = sUrl.IndexOf(sCod);
				if (iCod > -1)
				{
					// Everything after "&code=" is taken as the authorization code, so the code
					// must be the last query parameter in the redirect URL.
					String sAuthToken = sUrl.Substring(iCod + sCod.Length);

					// The redirect_uri sent with the code must equal the one used in the
					// authorization request, or the token endpoint rejects the exchange.
					String data = "code={0}&client_id={1}&client_secret={2}&redirect_uri={3}&grant_type=authorization_code";
					String dataComplete = string.Format(data,
						HttpUtility.UrlEncode(sAuthToken),
						HttpUtility.UrlEncode(googleClientID),
						HttpUtility.UrlEncode(googleClientSecret),
						HttpUtility.UrlEncode("http://www.docs-creator.example/edc"));

					HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
					request.Method = "POST";
					
					byte[] byteArray = Encoding.UTF8.GetBytes(dataComplete);

					request.ContentType = "application/x-www-form-urlencoded";
					// Set the ContentLength property of the WebRequest.
					request.ContentLength = byteArray.Length;
					// Get the request stream.
					using (Stream dataStream = request.GetRequestStream())
					{
						// Write the data to the request stream.
						dataStream.Write(byteArray, 0, byteArray.Length);
						// Close the Stream object.
						dataStream.Close();

						try
						{
							WebResponse response = request.GetResponse();
							using (Stream responseStream = response.GetResponseStream())
							{
								DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(GoogleAuthData));

								// A failed or non-JSON response is reported but not rethrown, and
								// navigateTopSignedInURL still runs afterwards. If refresh_token
								// is missing, the ToString call throws and lands in the same
								// catch.
								m_googleAuthData = jsonSerializer.ReadObject(responseStream) as GoogleAuthData;
								object refreshToken = m_googleAuthData.refresh_token.ToString();
								m_send.Write("boot.save.sns.googledocs.refresh_token", ref refreshToken);
							}
						}
						catch (Exception ex)
						{
							m_errorHandler.ReportError(this, ex);
						}
					}

					navigateTopSignedInURL();
				}
				else
				{
					base.NavigateToBlank();
				}
			}
			// Runs for every incoming URL, including the redirect above. A folder id after
			// "ddrp=1#folders/" becomes the current album, and a "my-drive" URL resets it to the
			// root.
			int iFldr = sUrl.IndexOf(googleFolderUrl);
			if (iFldr >= 0)
			{
				iFldr = iFldr + googleFolderUrl.Length;
				m_sCurrAlbum = sUrl.Substring(iFldr);
			}
			if (sUrl.IndexOf("my-drive")>=0)
			{
				m_sCurrAlbum = "";
			}

			// Login state is updated last, so it sees the token data as already changed by the
			// code exchange.
			ProcessLoggedStateByURL(sUrl);
		}
		#endregion

		#region  refresh Auth Token
		/// <summary>
		/// Builds auth data holding only the refresh token when none is loaded and the stored
		/// property reads back with status 0. The access token stays empty until
		/// ObtainNewGoogleAccessToken runs.
		/// </summary>
		protected bool TryLoadGoogleTokenFromProperties()
		{
			object objfromProperty = 0;
			string sDocGoogle = "boot.save.sns.googledocs.refresh_token";
			//FIRST JUST TAKE THE REFRESH TOKEN FROM PROPERTIES!!!
			if (null == m_googleAuthData && m_send.Read(sDocGoogle, ref objfromProperty, IntPtr.Zero) == 0)
			{
				m_googleAuthData = new GoogleAuthData();
				m_googleAuthData.refresh_token = objfromProperty.ToString();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Exchanges the stored refresh token for a new access token while keeping the same refresh
		/// token. Any failure, including missing auth data, leaves m_googleAuthData null, so
		/// callers must restart the full sign-in.
		/// </summary>
		protected bool ObtainNewGoogleAccessToken()
		{
			bool bSuccess = false;
			if (null != m_googleAuthData)
			{
				String data = "client_id={0}&client_secret={1}&refresh_token={2}&grant_type=refresh_token";
				String dataComplete = string.Format(data,
					HttpUtility.UrlEncode(googleClientID),
					HttpUtility.UrlEncode(googleClientSecret),
					HttpUtility.UrlEncode(m_googleAuthData.refresh_token));
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
					request.Method = "POST";
					byte[] byteArray = Encoding.UTF8.GetBytes(dataComplete);
					request.ContentType = "application/x-www-form-urlencoded";
					// Set the ContentLength property of the WebRequest.
					request.ContentLength = byteArray.Length;
					// Get the request stream.
					using (Stream dataStream = request.GetRequestStream())
					{
						// Write the data to the request stream.
						dataStream.Write(byteArray, 0, byteArray.Length);
						// Close the Stream object.
						dataStream.Close();
						WebResponse response = request.GetResponse();
						using (Stream responseStream = response.GetResponseStream())
						{
							DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(GoogleAuthRefreshData));

							try
							{
								// The refresh response carries no refresh_token, so only the
								// access token fields are copied over the existing data.
								GoogleAuthRefreshData tmpNewData = (jsonSerializer.ReadObject(responseStream) as GoogleAuthRefreshData);
								m_googleAuthData.access_token = tmpNewData.access_token;
								m_googleAuthData.expires_in = tmpNewData.expires_in;
								m_googleAuthData.token_type = tmpNewData.token_type;
								bSuccess = true;
							}
							catch (Exception)
							{
							}
						}
					}
				}
				catch (Exception ex)
				{
					m_errorHandler.ReportError(this, ex);
				}
			}
			if (!bSuccess)
			{
				m_googleAuthData = null;
			}
			return bSuccess;

		}

		/// <summary>
		/// Overwrites the persisted refresh token with an empty string, so the next
		/// TryLoadGoogleTokenFromProperties loads an empty refresh token.
		/// </summary>
		protected void ResetGoogleToken()
		{
			string sDocGoogle = "boot.save.sns.googledocs.refresh_token";
			object objEmpty = string.Empty;
			m_send.Write(sDocGoogle, ref objEmpty);
			m_googleAuthData = null;
		}


		#endregion

		#region Processing Google - delegates

		/// <summary>
		/// Completion handler for one async upload. An error or cancellation stops the batch with
		/// CancelUpload(false). Running out of files stops it with CancelUpload(true).
		/// </summary>
		protected void onGoogleDone(object sender, AsyncOperationCompletedEventArgs e)
		{
			if (!e.Cancelled)
			{
				if (e.Error != null)
				{
					processException(e.Error);
					CancelUpload(false);
					uploadBrowser.Refresh();
				}
				else if (!continueUpload())
				{
					CancelUpload(true);
					uploadBrowser.Refresh();
				}
			}
			else
			{
				CancelUpload(false);
				uploadBrowser.Refresh();
			}
		}

		/// <summary>
		/// Overall progress = (files done * 100 + current file percent) / file count. With 4 files,
		/// m_percent 1 and 50% of the current file, (100 + 50) / 4 = 37.
		/// </summary>
		protected void onGoogleProgress(object sender, AsyncOperationProgressEventArgs e)
		{
			float f = m_sFiles.Length;
			Object pr = (uint)((e.ProgressPercentage / f) + (m_percent * 100) / f);
			if (m_send != null)
				m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref pr);
		}

		protected virtual void navigateTopSignedInURL()
		{
		}

		/// <summary>
		/// m_percent is the index of the next file, not a percentage. It is advanced before the
		/// bounds check, so each completion starts at most one more upload. A failed UploadImage
		/// call stops the batch with CancelUpload(false) and still returns true.
		/// </summary>
		protected virtual bool continueUpload()
		{
			m_percent++;
			if (m_bCancel == false && m_percent < m_sFiles.Length)
			{
				if (UploadImage((string)m_sFiles.GetValue(m_percent)))
				{
					Object pr = (uint)(((float)(m_percent * 100)) / m_sFiles.Length);
					if (m_send != null)
					{
						m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref pr);
						m_send.Refresh();
					}
				}
				else
				{
					CancelUpload(false);
				}
				return true;
			}
			else
			{
				return false;
			}

		}


		/// <summary>
		/// Maps a GData exception to an error code, with 108 as the default. A CAPTCHA request
		/// reports nothing. A GDataRequestException check comes after the authentication check, so
		/// when both apply, 403 replaces the earlier code.
		/// </summary>
		protected void processException(Exception ex)
		{
			int err = 108;
			if (ex is LoggedException)
			{
				if(ex is AuthenticationException)
				{
					if (ex is ServiceUnavailableException)
					{
						err = 503;
					}
					else
						if (ex is CaptchaRequiredException)
						{
							return;
						}
						else
						{
							err = 401;
						}
				}
				if (ex is GDataRequestException)
				{
					err = 403;
				}
			}
			m_errorHandler.ReportError(this, err);
		}

		/// <summary>
		/// Each step checks the state from before this call, not currentState, so one URL moves the
		/// state by at most INITIAL to TRIED_IN, or TRIED_IN to LOGGED_ID.
		/// </summary>
		protected virtual void ProcessLoggedStateByURL(String urlIncoming)
		{
			LoginStatus currentState = m_loggingState;

			if (m_loggingState.Equals(LoginStatus.INITIAL))
			{
				if ((urlIncoming.Contains("ServiceLoginAuth") || (urlIncoming.Contains("accounts.google.com/o/oauth2/auth"))))
				{
					currentState = LoginStatus.TRIED_IN;
				}
			}
			if (m_loggingState.Equals(LoginStatus.TRIED_IN))
			{
				if (urlIncoming.Contains("docs.google.com"))
				{
					currentState = LoginStatus.LOGGED_ID;
				}
			}

			//if we have the logged out state then we are going back to initial
			if (IsLoggedOut(urlIncoming))
			{
				currentState = LoginStatus.LOGGED_OUT;
				m_googleAuthData = null;
				ResetGoogleToken();
			}
			
			if (m_loggingState.Equals(LoginStatus.LOGGED_OUT) && null == m_googleAuthData)
			{
				currentState = LoginStatus.INITIAL;
				// This scope list leaves out plus.me, which the initial request in InitPlugin
				// includes.
				String requestUrl = String.Format(googleO2AuthEndPointPattern,
					"https://docs.google.com/feeds+https://picasaweb.google.com/data",
					"http://www.docs-creator.example/edc",
					googleClientID);

				NavigateTo(requestUrl);					
			}


			// Refresh is raised only when the state actually changes, so repeated URLs do not
			// trigger redundant UI updates.
			if (!currentState.Equals(m_loggingState))
			{
				m_loggingState = currentState;
				m_send.Refresh();
			}
		}

		#endregion

		#region Classes

		/// <summary>
		/// Values keep their declared order, so code that compares or stores them as numbers
		/// depends on it.
		/// </summary>
		public enum LoginStatus //Order is Important don't mess with it
		{ 
			INITIAL, //initial state
			TRIED_IN,
			LOGGED_ID,
			LOGGED_OUT,
			DICONNECTED
		};


	

	/// <summary>
	/// Field names match the JSON keys of the token endpoint response and are bound by
	/// DataContractJsonSerializer, so renaming a field breaks deserialization.
	/// </summary>
	public class GoogleAuthData
		{

			public string access_token;
			public uint expires_in;
			public string token_type;
			public string refresh_token;


			public GoogleAuthData()
			{
				
			}

		}

		public class GoogleAuthRefreshData 
		{

			public string access_token;
			public uint expires_in;
			public string token_type;
		

			public GoogleAuthRefreshData()
			{
				

			}

		}

		#endregion



	}
}
