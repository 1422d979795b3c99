// The host application's part, as far as the plug-in needs it: Host DIR FILE...
// Each line of standard input is a URL that the browser reached; an empty line uploads.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using EDCSender;
using edcPlugins;
using Stubs;
class Host
{
	[STAThread]
	static void Main(string[] args)
	{
		new GoogleStandIn(args[0]);
		CEDCSender send = new CEDCSender(Path.Combine(args[0], "host.properties"));
		snsGoogleDocsUploader uploader = new snsGoogleDocsUploader();
		uploader.Init(new WebBrowser(), send, new ErrorHandler(), args.Skip(1).ToArray(), "");
		send.ProgressStopped.WaitOne();
		String sUrl;
		while (!String.IsNullOrEmpty(sUrl = Console.ReadLine()))
		{
			uploader.ProcessAutorizedURL(sUrl);
		}
		uploader.Upload();
		send.ProgressStopped.WaitOne();
	}
}
