/*
 * Shows a modal message dialog with one or two labelled buttons and an optional checkbox, and
 * returns the label of the button that closed it. Each Show overload fills the title, message and
 * buttons from non-empty arguments and hooks the click and checkbox handlers. It then blocks in
 * ShowDialog, unhooks the handlers, and maps the click flags those handlers set to a return
 * string. The checkbox overloads pass each toggle to the caller's callback while the dialog is
 * open.
 */
using System.Windows;

namespace Elbenix.AirMount.Controls
{
	/// <summary>
	/// Interaction logic for DialogWindow.xaml
	/// </summary>
	public partial class DialogWindow : Window
	{
		/// <summary>
		/// Callback type for the checkbox overloads; it receives true on check and false on
		/// uncheck, once per toggle.
		/// </summary>
		public delegate void CheckboxStateChanged(bool check);

		/// <summary>
		/// The click handlers set these flags, and each Show reads them after ShowDialog returns to
		/// choose its result.
		/// </summary>
		bool negativeButtonClicked = false;
		bool positiveButtonClicked = false;

		CheckboxStateChanged stateChanged = null;

		public DialogWindow()
		{
			InitializeComponent();
		}

		public string Show(string title, string message, string button)
		{
			if (!string.IsNullOrEmpty(title))
				Title = title;

			if (!string.IsNullOrEmpty(message))
				Message.Text = message;

			// In the one-button form the single label goes on NegativeButton and PositiveButton is
			// hidden, so a click reports through negativeButtonClicked.
			if (!string.IsNullOrEmpty(button))
			{
				PositiveButton.Visibility = Visibility.Hidden;
				NegativeButton.Visibility = Visibility.Visible;
				NegativeButton.Content = button;
				NegativeButton.Click += NegativeButton_Click;
			}

			CheckBox.Visibility = Visibility.Hidden;
			// ShowDialog blocks until a click handler or the window's own close ends the dialog,
			// so the flags are settled once it returns.
			ShowDialog();

			NegativeButton.Click -= NegativeButton_Click;
			// Returns the button label when NegativeButton_Click set its flag, otherwise an empty
			// string.
			return negativeButtonClicked ? button : string.Empty;
		}

		public string Show(string title, string message, string button, CheckboxStateChanged stateChanged)
		{
			if (!string.IsNullOrEmpty(title))
				Title = title;

			if (!string.IsNullOrEmpty(message))
				Message.Text = message;

			if (!string.IsNullOrEmpty(button))
			{
				PositiveButton.Visibility = Visibility.Hidden;
				NegativeButton.Visibility = Visibility.Visible;
				NegativeButton.Content = button;
				NegativeButton.Click += NegativeButton_Click;
			}

			// Stored before ShowDialog so toggles made while the dialog is open reach the caller,
			// and cleared afterwards so later toggles call nothing.
			this.stateChanged = stateChanged;
			CheckBox.Visibility = Visibility.Visible;
			CheckBox.Checked += CheckBox_Checked;
			CheckBox.Unchecked += CheckBox_Unchecked;
			ShowDialog();

			CheckBox.Checked -= CheckBox_Checked;
			CheckBox.Unchecked -= CheckBox_Unchecked;
			NegativeButton.Click -= NegativeButton_Click;
			this.stateChanged = null;
			return negativeButtonClicked ? button : string.Empty;
		}

		public string Show(string title, string message, string positiveButton, string negativeButton)
		{
			// Both flags are cleared first so that a click from an earlier call on this window
			// does not show up in this result.
			positiveButtonClicked = false;
			negativeButtonClicked = false;

			if (!string.IsNullOrEmpty(title))
				Title = title;

			if (!string.IsNullOrEmpty(message))
				Message.Text = message;

			if (!string.IsNullOrEmpty(positiveButton))
			{
				PositiveButton.Visibility = Visibility.Visible;
				PositiveButton.Content = positiveButton;
				PositiveButton.Click += PositiveButton_Click;
			}

			if (!string.IsNullOrEmpty(negativeButton))
			{
				NegativeButton.Visibility = Visibility.Visible;
				NegativeButton.Content = negativeButton;
				NegativeButton.Click += NegativeButton_Click;
			}

			CheckBox.Visibility = Visibility.Hidden;
			ShowDialog();

			PositiveButton.Click -= PositiveButton_Click;
			NegativeButton.Click -= NegativeButton_Click;

			// The result stays empty unless a button was clicked, and if both flags are set the
			// negative label wins because it is assigned last. Example: with positive "OK" and
			// negative "Cancel", a click on Cancel returns "Cancel", and closing the window
			// without a click returns "".
			string result = string.Empty;
			result = positiveButtonClicked ? positiveButton : result;
			result = negativeButtonClicked ? negativeButton : result;
			return result;
		}

		public string Show(string title, string message, string positiveButton, string negativeButton, CheckboxStateChanged stateChanged)
		{
			positiveButtonClicked = false;
			negativeButtonClicked = false;

			if (!string.IsNullOrEmpty(title))
				Title = title;

			if (!string.IsNullOrEmpty(message))
				Message.Text = message;

			if (!string.IsNullOrEmpty(positiveButton))
			{
				PositiveButton.Visibility = Visibility.Visible;
				PositiveButton.Content = positiveButton;
				PositiveButton.Click += PositiveButton_Click;
			}

			if (!string.IsNullOrEmpty(negativeButton))
			{
				NegativeButton.Visibility = Visibility.Visible;
				NegativeButton.Content = negativeButton;
				NegativeButton.Click += NegativeButton_Click;
			}

			this.stateChanged = stateChanged;
			CheckBox.Visibility = Visibility.Visible;
			CheckBox.Checked += CheckBox_Checked;
			CheckBox.Unchecked += CheckBox_Unchecked;
			ShowDialog();

			CheckBox.Checked -= CheckBox_Checked;
			CheckBox.Unchecked -= CheckBox_Unchecked;
			PositiveButton.Click -= PositiveButton_Click;
			NegativeButton.Click -= NegativeButton_Click;
			this.stateChanged = null;

			string result = string.Empty;
			result = positiveButtonClicked ? positiveButton : result;
			result = negativeButtonClicked ? negativeButton : result;
			return result;
		}

		private void CheckBox_Checked(object sender, RoutedEventArgs e)
		{
			stateChanged?.Invoke(true);
		}

		private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			stateChanged?.Invoke(false);
		}

		private void PositiveButton_Click(object sender, RoutedEventArgs e)
		{
			// The flag is set before Close so the Show call resuming after ShowDialog sees it.
			positiveButtonClicked = true;
			Close();
		}

		private void NegativeButton_Click(object sender, RoutedEventArgs e)
		{
			negativeButtonClicked = true;
			Close();
		}
	}
}
