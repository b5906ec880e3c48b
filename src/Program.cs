/*
 * Starts the program: settings first, because the language and theme they set are read by every
 * text and colour, then the main window on the file named on the command line, if any.
 */
using System;
using System.Windows.Forms;

namespace Ixvavex
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			// L.Init and the theme run inside Load, so nothing may touch L or Theme before it.
			Cfg.Load();
			// user32 is missing outside Windows; the failure is swallowed like the other Native calls.
			try { Native.SetProcessDPIAware(); } catch { }
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
		}
	}
}
