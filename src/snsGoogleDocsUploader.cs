/*
 * Google Docs uploader: it marks sign-in by navigating to the Drive success page, and it starts
 * each file's upload as an asynchronous POST to the Docs feed with the current OAuth 2 access
 * token, reporting to onGoogleProgress and onGoogleDone.
 */
using System;
using System.IO;

using Google.GData.Client;
namespace edcPlugins
{
	public class snsGoogleDocsUploader : snsBaseGoogleUploader
	{
		protected override void navigateTopSignedInURL()
		{
			NavigateTo(googleDriveLoginSuccess);
		}

		protected override bool UploadImage(string sFile)
		{
			try
			{
				String sUrl = "https://docs.google.com/feeds/default/private/full";
				if (!String.IsNullOrEmpty(m_sCurrAlbum))
				{
					// A folder id F1 gives .../private/full/folder%3AF1/contents; with no folder
					// id the file goes to the feed's root.
					sUrl += "/folder%3A" + m_sCurrAlbum + "/contents";
				}
				OAuth2Parameters parameters = new OAuth2Parameters();
				parameters.AccessToken = m_googleAuthData.access_token;
				Service service = new Service("writely", googleConsumerName);
				service.RequestFactory = new GOAuth2RequestFactory("writely", googleConsumerName, parameters);
				service.AsyncOperationProgress += onGoogleProgress;
				service.AsyncOperationCompleted += onGoogleDone;
				service.InsertAsync(new Uri(sUrl), File.OpenRead(sFile), "application/octet-stream", Path.GetFileName(sFile), sFile);
				return true;
			}
			catch (Exception ex)
			{
				// Failures before the request starts, such as a missing file, are reported here,
				// and the false return lets the caller end the batch.
				processException(ex);
				return false;
			}
		}
	}
}
