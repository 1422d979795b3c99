/*
 * Base of plug-ins that upload a list of files while the user signs in through a web browser,
 * reporting to the host's sender and error handler. Init must come first, because it stores the
 * browser, sender, handler and file list that the other members use. Upload resets the batch and
 * starts only the first file. CancelUpload ends a batch and sends a scale of 100 only on success
 * before it stops progress.
 */
using System;
using System.Windows.Forms;

using EDCSender;
namespace edcPlugins
{
	public abstract class snsBaseUploader
	{
		protected WebBrowser uploadBrowser;
		protected CEDCSender m_send;
		protected ErrorHandler m_errorHandler;
		protected Array m_sFiles;
		protected int m_percent;
		protected bool m_bCancel;

		public virtual void Init(WebBrowser browser, CEDCSender send, ErrorHandler errorHandler, Array listOfFiles, string status)
		{
			uploadBrowser = browser;
			m_send = send;
			m_errorHandler = errorHandler;
			m_sFiles = listOfFiles;
		}

		public abstract void ProcessAutorizedURL(String sUrl);

		/// <summary>
		/// Starts the upload of one file and says whether it started.
		/// </summary>
		protected abstract bool UploadImage(string sFile);

		public virtual void Upload()
		{
			m_bCancel = false;
			m_percent = 0;
			// An empty list, or a first file that does not start, ends the batch at once as
			// unsuccessful.
			if (m_sFiles.Length == 0 || !UploadImage((string)m_sFiles.GetValue(0)))
			{
				CancelUpload(false);
			}
		}

		protected virtual void CancelUpload(bool bSuccess)
		{
			m_bCancel = true;
			if (bSuccess)
			{
				Object pr = (uint)100;
				m_send.OnChange(CEDCSender.GUID_EDCPBase, "base.scale", ref pr);
			}
			m_send.StopProgress();
		}

		protected void NavigateTo(String sUrl)
		{
			uploadBrowser.Navigate(sUrl);
		}

		protected void NavigateToBlank()
		{
			NavigateTo("about:blank");
		}

		protected virtual bool IsLoggedOut(String sUrl)
		{
			return sUrl.ToLower().Contains("logout");
		}
	}
}
