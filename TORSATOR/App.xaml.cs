/*
 * Builds the model from the command-line arguments, shows the main window bound to its view model
 * and awaits the run, closing the window if the run returns true. Any failure is logged, printed
 * with the help text on the parent console, and ends the app with exit code 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace TORSATOR
{
	public partial class App : Application
	{
		private static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();
		private static MainView _View;

		[DllImport("Kernel32.dll")]
		public static extern bool AttachConsole(int processId);
		[DllImport("Kernel32.dll")]
		public static extern bool FreeConsole();

		private async void Application_Startup(object sender, StartupEventArgs e)
		{
			try
			{
				Model model = new Model(e.Args);
				ViewModel viewModel = new ViewModel(model);
				_View = new MainView();
				_View.DataContext = viewModel;
				_View.Show();
				if (await model.Run()) CloseApp();
			}
			catch (Exception ex)
			{
				_Logger.Error<Exception>(ex);
				// Passing -1 attaches to the parent process's console, so the error text reaches
				// the shell that launched the app.
				AttachConsole(-1);
				Console.WriteLine();
				Console.WriteLine("ERROR: " + ex.Message);
				Console.WriteLine();
				Console.WriteLine(Model.HelpText);
				FreeConsole();
				Application.Current.Shutdown(1);
			}
		}

		public static void CloseApp()
		{
			if (_View != null) _View.Close();
		}
	}
}
