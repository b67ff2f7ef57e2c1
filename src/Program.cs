/*
 * Starts the app: opens the per-user folder library, shows the main window with an optional
 * folder or vault path from the command line, and releases the library once the window closes.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace FolderLocker
{
	internal static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			FolderLibrary library;
			try { library = FolderLibrary.OpenDefault(); }
			catch (Exception error) when (error is IOException || error is InvalidDataException)
			{ MessageBox.Show(error.Message, "Folder Locker & Hider", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
			using (library) Application.Run(new MainForm(args.Length > 0 ? args[0] : null, library));
		}
	}
}
