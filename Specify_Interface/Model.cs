/*
 * Holds the state of a dialog for choosing a CAN adapter type, a device of that type and a baud
 * rate, and stores the choice in an XML settings file. Setting DeviceType refills SupportedDevices
 * from the adapter library, and setting Device recomputes SupportedBaudRates, so the setters
 * cascade and each raises a change notification for binding. The constructor tries to load saved
 * settings and, if that throws, fills the lists directly instead. The OK and Save commands write
 * the current selection through SelectedInterface, and OK and Cancel also close the window passed
 * as the command parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;

using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

using CANAdapters;

namespace Specify_Interface
{
    /// <summary>
    /// Member values are bus bit rates in bits per second and are cast to int when saved; Auto is 0
    /// and is offered only for devices that report AutoBaud.
    /// </summary>
    public enum BaudRate
    {
        [Description("Auto")]
        BaudAuto = 0x000000,

        [Description("250k")]
        Baud250k = 250000,

        [Description("500k")]
        Baud500k = 500000
    }

    public class Model : INotifyPropertyChanged
    {
        public string WindowTitle
        {
            get
            {
                return "TORSATOR Specify Interface " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
        }

        /// <summary>
        /// Set once by the constructor; both the load at startup and the Save and OK commands use
        /// this path.
        /// </summary>
        string _SettingsFilePath;

        #region Device and Baud Rate
        public List<CANAdapterType> SupportedDeviceTypes
        {
            get
            {
                // Queried from the adapter library on every read rather than cached.
                return CANAdapter.FindAvailableTypes();
            }
        }

        CANAdapterType _DeviceType;
        public CANAdapterType DeviceType
        {
            get { return _DeviceType; }
            set
            {
                _DeviceType = value;
                // The device list is refreshed before the notification, so bindings reacting to
                // the change already see the new type's devices.
                UpdateSupportedDeviceNames();
                FirePropertyChanged("DeviceType");
            }
        }

        ObservableCollection<DeviceInfo> _SupportedDevices = new ObservableCollection<DeviceInfo>();
        public ObservableCollection<DeviceInfo> SupportedDevices
        {
            get { return _SupportedDevices; }
        }

        DeviceInfo _Device;
        public DeviceInfo Device
        {
            get { return _Device; }
            set { _Device = value; UpdateSupportedBaudRates(); FirePropertyChanged("Device"); }
        }

        ObservableCollection<BaudRate> _SupportedBaudRates = new ObservableCollection<BaudRate>();
        public ObservableCollection<BaudRate> SupportedBaudRates
        {
            get { return _SupportedBaudRates; }
        }

        BaudRate _BaudRate = BaudRate.BaudAuto;
        public BaudRate BaudRate
        {
            get { return _BaudRate; }
            set { _BaudRate = value; FirePropertyChanged("BaudRate"); }
        }
        #endregion

        #region Dialog Controls
        RelayCommand<MainWindow> _OKCmd;
        public ICommand OKCmd
        {
            get
            {
                // Created on first read and reused; the window closes only if saving succeeded,
                // otherwise the error is shown and the window stays open.
                return _OKCmd ?? (_OKCmd = new RelayCommand<MainWindow>(o =>
                {
                    try
                    {
                        SaveSettings(_SettingsFilePath);
                        o.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to write settings file.\n" + ex.Message);
                    }
                }));
            }
        }

        RelayCommand<MainWindow> _CancelCmd;
        public ICommand CancelCmd
        {
            get
            {
                return _CancelCmd ?? (_CancelCmd = new RelayCommand<MainWindow>(o =>
                {
                    o.Close();
                }));
            }
        }

        RelayCommand<MainWindow> _SaveCmd;
        public ICommand SaveCmd
        {
            get
            {
                return _SaveCmd ?? (_SaveCmd = new RelayCommand<MainWindow>(o =>
                {
                    try
                    {
                        SaveSettings(_SettingsFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to write settings file.\n" + ex.Message);
                    }
                }));
            }
        }
        #endregion

        public Model()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRENEX", "TORSATOR", "settings.xml"))
        {
        }

        public Model(string path)  
        {
            _SettingsFilePath = path;

            // A missing or unreadable file makes LoadSettings throw; the catch then fills the
            // device and baud lists for the default type and rate so the dialog still has choices.
            try
            {
                LoadSettings(_SettingsFilePath);
            }
            catch (Exception) 
            {
                UpdateSupportedDeviceNames();
                UpdateSupportedBaudRates();
            }
        }

        public void LoadSettings(string path)
        {
            TORSATOR.SelectedInterface si = TORSATOR.SelectedInterface.LoadFromXML(path);

            // DeviceType must be set first because its setter refills SupportedDevices, which the
            // next line searches; if the saved device is not among them, Device becomes null.
            DeviceType = si.Device.Type;
            Device = SupportedDevices.FirstOrDefault(x => x.Equals(si.Device));
            // The stored int is cast without a check, so a number that names no member is kept as
            // an unnamed enum value.
            this.BaudRate = (BaudRate)si.BaudRate;
        }

        public void SaveSettings(string path)
        {
            TORSATOR.SelectedInterface si = new TORSATOR.SelectedInterface(Device, (int)this.BaudRate);

            // Creates the folder of the path given to the constructor; CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_SettingsFilePath));
            si.SaveToXML(path);
        }

        void UpdateSupportedDeviceNames()
        {
            try
            {
                // Any error while listing devices is swallowed, leaving the list empty or partly
                // filled, and the notification below is still raised.
                _SupportedDevices.Clear();
                foreach (var d in CANAdapter.FindAvailableDevices(DeviceType))
                    SupportedDevices.Add(d);
            }
            catch (Exception) { }

            FirePropertyChanged("SupportedDevices");
        }

        void UpdateSupportedBaudRates()
        {
            // The two fixed rates are added once and never removed, so repeated calls add no
            // duplicates.
            if(!_SupportedBaudRates.Contains(BaudRate.Baud250k))
                _SupportedBaudRates.Add(BaudRate.Baud250k);

            if (!_SupportedBaudRates.Contains(BaudRate.Baud500k))
                _SupportedBaudRates.Add(BaudRate.Baud500k);

            // With no device selected, Auto is left as it was; otherwise it is added or removed to
            // match the device's AutoBaud flag.
            if (Device != null)
            {
                if (Device.AutoBaud && !_SupportedBaudRates.Contains(BaudRate.BaudAuto))
                    _SupportedBaudRates.Add(BaudRate.BaudAuto);
                else if (!Device.AutoBaud && _SupportedBaudRates.Contains(BaudRate.BaudAuto))
                    _SupportedBaudRates.Remove(BaudRate.BaudAuto);
            }

            FirePropertyChanged("SupportedBaudRates");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
