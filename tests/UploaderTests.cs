using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using EDCSender;
using edcPlugins;
using Google.GData.Client;
using Stubs;
using Xunit;
public class UploaderTests
{
	/// <summary>
	/// Prefix of the properties line in which the plug-in keeps the refresh token; KeptToken reads
	/// the value after it.
	/// </summary>
	const string sTokenKey = "boot.save.sns.googledocs.refresh_token=";
	const string sCodeUrl = "http://www.docs-creator.example/edc?state=%2Fprofile&code=";
	static readonly string s_sDir = Path.Combine(Path.GetTempPath(), "edcTests" + Guid.NewGuid().ToString("N"));
	static readonly GoogleStandIn s_standIn = new GoogleStandIn(s_sDir);
	StringWriter m_output = new StringWriter();
	/// <summary>
	/// A new file for each test instance, so a kept token carries over only where one test calls
	/// Start twice.
	/// </summary>
	string m_sProperties = Path.Combine(s_sDir, Guid.NewGuid().ToString("N") + ".properties");
	CEDCSender m_send;

	class Plugin : snsGoogleDocsUploader
	{
		public bool bSignedInPage;
		public LoginStatus State { get { return m_loggingState; } }
		public void SetAccessToken(string sToken) { m_googleAuthData = new GoogleAuthData(); m_googleAuthData.access_token = sToken; }
		public void Report(Exception ex) { processException(ex); }
		protected override void navigateTopSignedInURL() { bSignedInPage = true; }
	}

	public UploaderTests()
	{
		// Synchronized because upload events arrive on worker threads.
		Console.SetOut(TextWriter.Synchronized(m_output));
	}

	static string NewFile()
	{
		string sFile = Path.Combine(s_sDir, Guid.NewGuid().ToString("N") + ".pdf");
		// 100000 bytes take two 65536-byte writes in the upload stub, so progress goes 65 then 100
		// (6553600 / 100000 = 65).
		byte[] content = new byte[100000];
		new Random().NextBytes(content);
		File.WriteAllBytes(sFile, content);
		return sFile;
	}

	Plugin Start(string[] files, params string[] urls)
	{
		m_send = new CEDCSender(m_sProperties);
		Plugin plugin = new Plugin();
		plugin.Init(new WebBrowser(), m_send, new ErrorHandler(), files, "");
		// ProgressStopped is an AutoResetEvent, so this wait uses up Init's signal; without it,
		// Upload's wait could return on that signal before the batch ends.
		Assert.True(m_send.ProgressStopped.WaitOne(10000));
		foreach (string sUrl in urls)
		{
			plugin.ProcessAutorizedURL(sUrl);
		}
		return plugin;
	}

	void Upload(Plugin plugin)
	{
		plugin.Upload();
		Assert.True(m_send.ProgressStopped.WaitOne(10000));
	}

	static bool Uploaded(string sFolder, string sFile)
	{
		string sDoc = Path.Combine(s_sDir, "docs", sFolder, Path.GetFileName(sFile));
		return File.Exists(sDoc) && File.ReadAllBytes(sDoc).SequenceEqual(File.ReadAllBytes(sFile));
	}

	string KeptToken()
	{
		return Array.Find(File.ReadAllLines(m_sProperties), sLine => sLine.StartsWith(sTokenKey)).Substring(sTokenKey.Length);
	}

	int Count(string sLine)
	{
		// Split gives one more piece than there are matches: two matches give three pieces, so the
		// count is 2.
		return m_output.ToString().Split(new[] { sLine }, StringSplitOptions.None).Length - 1;
	}

	[Fact]
	public void SignInUploadsFilesIntoChosenFolder()
	{
		string[] files = { NewFile(), NewFile() };
		Plugin plugin = Start(files, sCodeUrl + Guid.NewGuid(), "https://drive.google.com/?ddrp=1#folders/F1");
		Upload(plugin);
		Assert.True(plugin.bSignedInPage);
		Assert.True(Uploaded("F1", files[0]) && Uploaded("F1", files[1]));
		Assert.EndsWith("base.scale = 100" + Environment.NewLine + "progress stopped" + Environment.NewLine, m_output.ToString());
		Assert.Contains("refresh " + KeptToken(), File.ReadAllLines(Path.Combine(s_sDir, "issued.txt")));
	}

	[Fact]
	public void KeptTokenSignsInAtStart()
	{
		// This first Start only signs in and keeps a refresh token in the shared properties file,
		// which the second Start reads.
		Start(new string[0], sCodeUrl + Guid.NewGuid());
		string[] files = { NewFile() };
		Plugin plugin = Start(files);
		// Sign-in from the kept token may finish after Start returns, so the flag is polled.
		Assert.True(SpinWait.SpinUntil(() => plugin.bSignedInPage, 10000));
		Upload(plugin);
		Assert.True(Uploaded("root", files[0]));
	}

	[Fact]
	public void RefusedKeptTokenIsReportedAndSignInRestarts()
	{
		File.WriteAllText(m_sProperties, sTokenKey + "never-issued");
		Plugin plugin = Start(new[] { NewFile() });
		Assert.False(plugin.bSignedInPage);
		Assert.Contains("error: ", m_output.ToString());
		Upload(plugin);
		Assert.Contains("error 108", m_output.ToString());
	}

	[Fact]
	public void CodeUsedTwiceIsReported()
	{
		string sUrl = sCodeUrl + Guid.NewGuid();
		Start(new string[0], sUrl);
		Assert.DoesNotContain("error", m_output.ToString());
		Start(new string[0], sUrl);
		Assert.Contains("error: ", m_output.ToString());
	}

	[Fact]
	public void MyDriveResetsTheFolder()
	{
		string[] files = { NewFile() };
		// The my-drive URL after the F2 folder URL sends the file back to root.
		Upload(Start(files, sCodeUrl + Guid.NewGuid(), "https://drive.google.com/?ddrp=1#folders/F2", "https://drive.google.com/drive/my-drive"));
		Assert.True(Uploaded("root", files[0]));
	}

	[Fact]
	public void RedirectWithoutCodeUploadsNothing()
	{
		string[] files = { NewFile() };
		Plugin plugin = Start(files, "http://www.docs-creator.example/edc?state=%2Fprofile&error=access_denied");
		Upload(plugin);
		Assert.False(plugin.bSignedInPage);
		Assert.Contains("error 108", m_output.ToString());
		Assert.False(Uploaded("root", files[0]));
	}

	[Fact]
	public void EachUrlMovesTheLoginStateOneStep()
	{
		Plugin plugin = Start(new string[0], "https://accounts.google.com/o/oauth2/auth?scope=https://docs.google.com/feeds");
		Assert.Equal(snsBaseGoogleUploader.LoginStatus.TRIED_IN, plugin.State);
		plugin.ProcessAutorizedURL(snsBaseGoogleUploader.googleDriveLoginSuccess);
		plugin.ProcessAutorizedURL(snsBaseGoogleUploader.googleDriveLoginSuccess);
		Assert.Equal(snsBaseGoogleUploader.LoginStatus.LOGGED_ID, plugin.State);
		// The output must contain refresh exactly twice after the two success URLs.
		Assert.Equal(2, Count("refresh"));
	}

	[Fact]
	public void LogoutEmptiesKeptTokenAndRestartsSignIn()
	{
		Plugin plugin = Start(new string[0], sCodeUrl + Guid.NewGuid(), "https://accounts.google.com/Logout");
		Assert.Equal("", KeptToken());
		Assert.Equal(snsBaseGoogleUploader.LoginStatus.LOGGED_OUT, plugin.State);
		plugin.ProcessAutorizedURL("https://accounts.google.com/ServiceLogin");
		Assert.Equal(snsBaseGoogleUploader.LoginStatus.INITIAL, plugin.State);
	}

	[Theory]
	[InlineData(typeof(ServiceUnavailableException), "error 503")]
	[InlineData(typeof(AuthenticationException), "error 401")]
	[InlineData(typeof(CaptchaRequiredException), "")]
	[InlineData(typeof(GDataRequestException), "error 403")]
	[InlineData(typeof(IOException), "error 108")]
	public void ExceptionsMapToErrorCodes(Type exceptionType, string sReported)
	{
		Plugin plugin = Start(new string[0]);
		// The output is cleared so that only this exception's report is compared; a captcha
		// reports nothing.
		m_output.GetStringBuilder().Clear();
		plugin.Report((Exception)Activator.CreateInstance(exceptionType, "failed"));
		Assert.Equal(sReported, m_output.ToString().Trim());
	}

	[Fact]
	public void RefusedUploadStopsTheBatch()
	{
		string[] files = { NewFile(), NewFile() };
		Plugin plugin = Start(files);
		plugin.SetAccessToken("never-issued");
		Upload(plugin);
		Assert.Equal(1, Count("error 403"));
		Assert.DoesNotContain("base.scale = 100", m_output.ToString());
		Assert.False(Uploaded("root", files[0]) || Uploaded("root", files[1]));
	}

	[Fact]
	public void LaterFileThatCannotStartStopsTheBatch()
	{
		// The missing second file makes File.OpenRead throw when its upload starts, which is
		// reported once as error 108 after the first file is stored.
		string[] files = { NewFile(), Path.Combine(s_sDir, "missing.pdf") };
		Upload(Start(files, sCodeUrl + Guid.NewGuid()));
		Assert.True(Uploaded("root", files[0]));
		Assert.Equal(1, Count("error 108"));
		Assert.DoesNotContain("base.scale = 100", m_output.ToString());
	}
}
