/*
 * Connects the model to the window's bindings. The view model listens to the model's change
 * events. A State change re-raises Running and Completed, and paints the background yellow while
 * waiting on the user or the system window brush otherwise. An Errors change re-raises
 * ProgressBarColor. Each command is created on first access. The converter turns a boolean into
 * Visible or Collapsed, optionally inverted by a boolean parameter.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;

namespace TORSATOR
{
	internal enum ModelState
	{
		WaitingOnUser,
		Running,
		Complete
	}
	internal class ViewModel : INotifyPropertyChanged
	{
		private Model _Model;
		private SolidColorBrush _BackgroundColor;
		private GalaSoft.MvvmLight.Command.RelayCommand<Window> _OKCmd;
		private GalaSoft.MvvmLight.Command.RelayCommand _CancelCmd;
		private GalaSoft.MvvmLight.Command.RelayCommand _ViewVerFileCmd;
		public string WindowTitle { get { return "Northwind VCP " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
		public Model Model { get { return _Model; } }
		/// <summary>
		/// Counts waiting on the user as running, so only Complete reads as not running.
		/// </summary>
		public bool Running { get { return _Model.State == ModelState.Running || _Model.State == ModelState.WaitingOnUser; } }
		public bool Completed { get { return _Model.State == ModelState.Complete; } }
		public SolidColorBrush BackgroundColor
		{
			get { return _BackgroundColor; }
			private set { _BackgroundColor = value; FirePropertyChanged("BackgroundColor"); }
		}
		public SolidColorBrush ProgressBarColor
		{
			// Red once the model reports errors, green otherwise; a new brush is built on each
			// read.
			get { return _Model.Errors ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.Green); }
		}
		public ICommand OKCmd
		{
			// The command parameter is the window to close.
			get { return _OKCmd ?? (_OKCmd = new GalaSoft.MvvmLight.Command.RelayCommand<Window>(win => { win.Close(); }, false)); }
		}
		public ICommand CancelCmd
		{
			get { return _CancelCmd ?? (_CancelCmd = new GalaSoft.MvvmLight.Command.RelayCommand(() => { _Model.Cancel(); }, false)); }
		}
		public ICommand ViewVerFileCmd
		{
			// Opens the model's _VerFile path in Notepad.
			get { return _ViewVerFileCmd ?? (_ViewVerFileCmd = new GalaSoft.MvvmLight.Command.RelayCommand(() => { Process.Start(new ProcessStartInfo("notepad.exe", _Model._VerFile)); }, false)); }
		}
		public ViewModel(Model model)
		{
			_Model = model;
			_Model.PropertyChanged += _Model_PropertyChanged;
		}

		void _Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Names are compared as strings and must match the ones the model raises.
			if (e.PropertyName == "State") // Model State Changed
			{
				FirePropertyChanged("Running");
				FirePropertyChanged("Completed");
				if (_Model.State == ModelState.WaitingOnUser) BackgroundColor = new SolidColorBrush(Colors.Yellow);
				else BackgroundColor = SystemColors.WindowBrush;
			}
			else if (e.PropertyName == "Errors")
			{
				FirePropertyChanged("ProgressBarColor");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void FirePropertyChanged(string name)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
	public class BoolToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is Boolean)
			{
				// A true parameter inverts the result: a true value gives Collapsed and a false
				// one gives Visible.
				if (parameter is Boolean) return (bool)value ^ (bool)parameter ? Visibility.Visible : Visibility.Collapsed;
				else return (bool)value ? Visibility.Visible : Visibility.Collapsed;
			}
			else return Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Only one-way binding is supported.
			throw new NotSupportedException();
		}
	}
}
