using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Elbenix.AirMount
{
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			Title = ApplicationInfo.AppName;
			// Converts the Win32 icon handle into a WPF BitmapSource at its native size so the
			// Image control can display it.
			Icon.Source = Imaging.CreateBitmapSourceFromHIcon(
				Properties.Resources.AirMount_About.Handle,
				System.Windows.Int32Rect.Empty,
				BitmapSizeOptions.FromEmptyOptions());
			AppName.Content = ApplicationInfo.AppName;
			AppVersion.Content = "Version " + ApplicationInfo.AppVersion;
			Copyright.Content = AssemblyCopyright;
			Company.Content = AssemblyCompany;
		}

		public string AssemblyCopyright
		{
			get
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				// If the assembly lacks the attribute, the label is left empty instead of an
				// exception being thrown.
				if (attributes.Length == 0) { return ""; }
				return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}
		}

		public string AssemblyCompany
		{
			get
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
				if (attributes.Length == 0)	{ return ""; }
				return ((AssemblyCompanyAttribute)attributes[0]).Company;
			}
		}

	}
}
