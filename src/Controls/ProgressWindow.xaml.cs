/*
 * A non-modal progress window: ShowWindow opens it with a message, zero progress and a cancel
 * button, UpdateWindow changes the message and percentage, and CloseWindow closes it. Each call
 * runs its UI work synchronously through the application dispatcher, so a caller on another thread
 * waits until the change is applied.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Elbenix.AirMount.Controls
{
	/// <summary>
	/// Interaction logic for ProgressWindow.xaml
	/// </summary>
	public partial class ProgressWindow : Window
	{
		public delegate void ProgressCancelled();

		ProgressCancelled progressCancelled;

		public ProgressWindow()
		{
			InitializeComponent();
		}

		#region Progress Window layer

		public void ShowWindow(string message, ProgressCancelled progressCancelled)
		{
			// An empty or null message makes the call do nothing, including not opening the
			// window.
			if (string.IsNullOrEmpty(message)) return;

			// Update UI elements on UI thread
			Application.Current.Dispatcher.Invoke(() => 
			{
				// Message
				Message.Content = message;

				// Progress
				string progressText = Properties.Resources.ProgressWindowProgressText;
				// The progress resource is a format string with one placeholder, filled here with
				// "0" and later with the progress number.
				ProgressText.Content = string.Format(progressText, "0");
				Progress.Value = 0;

				// Cancel Button
				Cancel.Content = Properties.Resources.ProgressWindowCancelButton;

				this.progressCancelled = progressCancelled;
				Cancel.Click += Cancel_Click;

				Show();
			});
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// The caller's cancel callback runs before the window closes.
			progressCancelled?.Invoke();

			Close();
		}

		public void UpdateWindow(string message, int progress)
		{
			// As in ShowWindow, an empty message also skips the progress update.
			if (string.IsNullOrEmpty(message)) return;

			// Update UI elements on UI thread
			Application.Current.Dispatcher.Invoke(() =>
			{
				// Message
				Message.Content = message;

				// Progress
				string progressText = Properties.Resources.ProgressWindowProgressText;
				ProgressText.Content = string.Format(progressText, progress.ToString());
				Progress.Value = progress;
			});
		}

		public void CloseWindow()
		{
			// Update UI elements on UI thread
			Application.Current.Dispatcher.Invoke(() =>
			{
				Close();
			});
		}
		#endregion
	}
}
