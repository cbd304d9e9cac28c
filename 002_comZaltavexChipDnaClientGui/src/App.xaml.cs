/*
 * Hooks an app-domain-wide handler at startup so that any unhandled exception is shown to the user
 * in a modal error dialog with its full text.
 */
using System;
using System.Windows;

namespace com.Zaltavex.ChipDnaClientGui
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			base.OnStartup(e);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			var d = new MessageBoxWindow(null, "Error", e.ExceptionObject.ToString(), MessageBoxButton.OK);
			d.ShowDialog();
		}
	}
}
