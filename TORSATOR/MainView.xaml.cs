/*
 * A window whose layout and bindings come from its XAML.
 */
using System.Windows;

namespace TORSATOR
{
	public partial class MainView : Window
	{
		public MainView()
		{
			InitializeComponent();
		}
	}
}
