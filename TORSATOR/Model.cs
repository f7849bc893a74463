/*
 * Runs one job from the par file. It loads the saved CAN interface settings, opens the channel
 * with a J1939 layer and waits until the ECU answers a DM19 request. It then reads each P
 * parameter and programs each F parameter's packages. Results are stored on the parameter objects,
 * and Run writes them, with any process error, to the ver file whatever happens. State and Errors
 * raise PropertyChanged for a bound view, and Cancel signals the token every J1939 wait uses. A
 * ParameterException marks one parameter and the run goes on, while other errors end the run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CANAdapters;

namespace TORSATOR
{
	/// <summary>
	/// Runs a par file: reads the ECU values its P records ask for, programs the calibration
	/// packages of its F records and writes the results to the ver file beside it.
	/// </summary>
	internal class Model : INotifyPropertyChanged
	{
		private static NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();
		private const byte ToolAddress = 0xF9;
		private const byte EcuAddress = 0x00;
		private const int ResponseTimeout = 1000;
		/// <summary>
		/// The largest write per DM14/DM16 exchange; the one-byte DM16 count limits it to 255.
		/// </summary>
		private const int ChunkSize = 255;
		/// <summary>
		/// MemoryAccess places these values in bits 1–3 of DM14 byte 1.
		/// </summary>
		private enum MemoryCommand { Erase = 0, Write = 2 }
		/// <summary>
		/// ExpectStatus compares these with bits 1–3 of DM15 byte 1.
		/// </summary>
		private enum MemoryStatus { Proceed = 0, OperationCompleted = 4 }

		public static string HelpText
		{
			get
			{
				return "Usage: TORSATOR.exe <file.par>\n" +
					"Programs the engine ECU from the par file over the CAN interface chosen with Specify_Interface,\n" +
					"and writes the results to <file>.ver.\n" +
					"P records read: 000 calibration id and CVN (CALID;CVN), 001 serial number, 010 VIN, 012 make.\n" +
					"F records with write access program the calibration package named in their input file.";
			}
		}

		public static string SettingsFile
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRENEX", "TORSATOR", "settings.xml"); }
		}

		public string _VerFile;
		private string[] _Args;
		private ParFile _ParFile;
		private CancellationTokenSource _Cancel = new CancellationTokenSource();

		private ModelState _State;
		public ModelState State
		{
			get { return _State; }
			private set { _State = value; FirePropertyChanged("State"); }
		}

		private bool _Errors;
		public bool Errors
		{
			get { return _Errors; }
			private set { _Errors = value; FirePropertyChanged("Errors"); }
		}

		public Model(string[] args)
		{
			if (args == null || args.Length < 1)
				throw new ArgumentException("No par file given.");
			_Args = args;
			_ParFile = new ParFile(args[0]);
			_VerFile = Path.ChangeExtension(args[0], ".ver");
		}

		public void Cancel()
		{
			_Cancel.Cancel();
		}

		/// <summary>
		/// Returns true when the run had no error.
		/// </summary>
		public async Task<bool> Run()
		{
			// The ver object is built before anything can fail, so the file is written even when
			// setup throws.
			VerFile ver = new VerFile { Invocation = _Args, Parameters = _ParFile.Parameters.Concat(_ParFile.FileParameters).ToList() };
			CancellationToken token = _Cancel.Token;
			State = ModelState.Running;
			try
			{
				SelectedInterface settings;
				try
				{ settings = SelectedInterface.LoadFromXML(SettingsFile); }
				catch (Exception ex)
				{ throw new ProcessException(ProcessError.CommSwIntNotDef, "CAN interface not defined: " + ex.Message); }

				ICANChannel channel;
				try
				{ channel = CANAdapter.CreateCANChannel(settings.Device, settings.BaudRate); }
				catch (Exception ex)
				{ throw new ProcessException(ProcessError.VendorIntfFalure, "CAN interface failed: " + ex.Message); }

				using (channel)
				using (J1939 j1939 = new J1939(channel, ToolAddress))
				{
					// Until the ECU answers (key off) the user is asked to act.
					while (await Task.Run(() => j1939.Request(J1939.PGN_DM19, EcuAddress, ResponseTimeout, token)) == null)
						State = ModelState.WaitingOnUser;
					State = ModelState.Running;

					// Parameters run one after another on a single background task, P records
					// first.
					await Task.Run(() =>
					{
						foreach (Parameter param in _ParFile.Parameters)
							RunParameter(j1939, param, token);
						foreach (Parameter param in _ParFile.FileParameters)
							RunFileParameter(j1939, param, token);
					});
				}
			}
			catch (OperationCanceledException)
			{
				ver.ProcessErrorType = ProcessError.VendorDefined;
				ver.ProcessErrorDescription = "Cancelled by the user";
			}
			catch (ProcessException ex)
			{
				ver.ProcessErrorType = ex.Error;
				ver.ProcessErrorDescription = ex.Message;
			}
			catch (Exception ex)
			{
				_Logger.Error<Exception>(ex);
				ver.ProcessErrorType = ProcessError.ModuleFailure;
				ver.ProcessErrorDescription = ex.Message;
			}

			ver.WriteToFile(_VerFile);
			// The run counts as failed on a process error or on any parameter error.
			Errors = ver.ProcessErrorType != ProcessError.NoError || ver.Parameters.Any(x => x.ErrorType != ParameterError.NoError);
			State = ModelState.Complete;
			return !Errors;
		}

		private void RunParameter(J1939 j1939, Parameter param, CancellationToken token)
		{
			param.Attempted = true;
			Func<string> read;
			// The name is checked before the access, so an unknown name reports InvalidParamName
			// whatever its access.
			switch (param.VendorName)
			{
				case "000": read = () => ReadCalibration(j1939, token); break;
				case "001": read = () => ReadComponentIdentification(j1939, token)[2]; break;
				case "010": read = () => Encoding.ASCII.GetString(RequestData(j1939, J1939.PGN_VehicleIdentification, token)).Split('*')[0]; break;
				case "012": read = () => ReadComponentIdentification(j1939, token)[0]; break;
				default:
					param.ErrorType = ParameterError.InvalidParamName;
					return;
			}
			if (param.Access != AccessControl.Read)
			{
				param.ErrorType = ParameterError.InvalidOperation;
				return;
			}
			// Only a ParameterException is stored on the parameter. Any other error reaches Run's
			// catch as ModuleFailure and stops the remaining parameters.
			try
			{ param.Value = read(); }
			catch (ParameterException ex)
			{
				param.ErrorType = ex.Error;
				param.ErrorDescription = ex.Message;
			}
		}

		private void RunFileParameter(J1939 j1939, Parameter param, CancellationToken token)
		{
			param.Attempted = true;
			// Any access other than Read may program.
			if (param.Access == AccessControl.Read)
			{
				param.ErrorType = ParameterError.InvalidOperation;
				return;
			}
			try
			{
				using (PackageFile package = new PackageFile(param.InputFile))
				{
					foreach (PackageItem item in package.Items.Values)
					{
						byte[] image;
						using (Stream cal = package.GetCalFile(item))
						using (MemoryStream buffer = new MemoryStream())
						{
							cal.CopyTo(buffer);
							image = buffer.ToArray();
						}
						Program(j1939, image, token);

						// After each item, DM19 must report the item's CALID and its CVN as 8
						// upper-case hex digits. A mismatch stops the remaining items of this
						// package.
						string expected = item.DM19_CalId + ";" + item.DM19_CVN.ToString("X8");
						string reported = ReadCalibration(j1939, token);
						if (reported != expected)
							throw new ParameterException(ParameterError.VendorSpecific, string.Format("DM19 reports {0} after {1}, expected {2}", reported, item.Id, expected));
					}
				}
			}
			catch (ParameterException ex)
			{
				param.ErrorType = ex.Error;
				param.ErrorDescription = ex.Message;
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				// Cancellation is let through, so Run records the run as cancelled rather than as
				// this parameter's error.
				param.ErrorType = ParameterError.VendorSpecific;
				param.ErrorDescription = ex.Message;
			}
		}

		private byte[] RequestData(J1939 j1939, uint pgn, CancellationToken token)
		{
			J1939.Message message = j1939.Request(pgn, EcuAddress, ResponseTimeout, token);
			if (message == null)
				throw new ParameterException(ParameterError.NoData, "The ECU did not answer");
			return message.Data;
		}

		/// <summary>
		/// The first calibration of DM19 as CALID;CVN: CVN (4 bytes) then calibration id (16 bytes).
		/// </summary>
		private string ReadCalibration(J1939 j1939, CancellationToken token)
		{
			byte[] dm19 = RequestData(j1939, J1939.PGN_DM19, token);
			if (dm19.Length < 20)
				throw new ParameterException(ParameterError.NoData, "DM19 holds no calibration");
			// BitConverter reads the CVN in machine order, little-endian on usual hardware, so
			// bytes 78 56 34 12 give "12345678". Trailing NULs and spaces are trimmed from the
			// CALID.
			return Encoding.ASCII.GetString(dm19, 4, 16).TrimEnd('\0', ' ') + ";" + BitConverter.ToUInt32(dm19, 0).ToString("X8");
		}

		/// <summary>
		/// Make, model, serial number and unit number.
		/// </summary>
		private string[] ReadComponentIdentification(J1939 j1939, CancellationToken token)
		{
			// "MAKE*MODEL*SN*UNIT*" gives the make at index 0 and the serial number at index 2.
			string[] fields = Encoding.ASCII.GetString(RequestData(j1939, J1939.PGN_ComponentIdentification, token)).Split('*');
			if (fields.Length < 3)
				throw new ParameterException(ParameterError.NoData, "Component identification incomplete");
			return fields;
		}

		/// <summary>
		/// Erases the ECU's image and writes the new one, with J1939-73 memory access (DM14, DM15, DM16).
		/// </summary>
		private void Program(J1939 j1939, byte[] image, CancellationToken token)
		{
			MemoryAccess(j1939, MemoryCommand.Erase, 0, 0, MemoryStatus.OperationCompleted, token);
			// A 600-byte image is written in chunks of 255, 255 and 90 bytes.
			for (int offset = 0; offset < image.Length; offset += ChunkSize)
			{
				int length = Math.Min(ChunkSize, image.Length - offset);
				MemoryAccess(j1939, MemoryCommand.Write, offset, length, MemoryStatus.Proceed, token);
				// DM16 is the count byte followed by the data; being over 8 bytes, it goes out as
				// a BAM transfer.
				byte[] dm16 = new byte[length + 1];
				dm16[0] = (byte)length;
				Array.Copy(image, offset, dm16, 1, length);
				j1939.Send(J1939.PGN_DM16, EcuAddress, dm16);
				ExpectStatus(j1939, MemoryStatus.OperationCompleted, token);
			}
		}

		private void MemoryAccess(J1939 j1939, MemoryCommand command, int pointer, int length, MemoryStatus expected, CancellationToken token)
		{
			// Byte 0 holds the length's low 8 bits. Byte 1 holds length bits 8–10 in bits 5–7, the
			// command in bits 1–3 and bit 0 set. Bytes 2–4 hold the pointer, LSB first. A Write of
			// 255 bytes at 0x100 sends FF 05 00 01 00 00 FF FF, and Erase sends 01 as byte 1.
			j1939.Send(J1939.PGN_DM14, EcuAddress, new byte[] { (byte)length, (byte)((length >> 8 & 7) << 5 | (int)command << 1 | 1), (byte)pointer, (byte)(pointer >> 8), (byte)(pointer >> 16), 0, 0xFF, 0xFF });
			ExpectStatus(j1939, expected, token);
		}

		private void ExpectStatus(J1939 j1939, MemoryStatus expected, CancellationToken token)
		{
			J1939.Message dm15 = j1939.Recieve(x => x.PGN == J1939.PGN_DM15 && x.Source == EcuAddress, ResponseTimeout, token);
			if (dm15 == null)
				throw new ParameterException(ParameterError.NoData, "The ECU did not answer memory access");
			// DM15 byte 1 of 0x09 gives (9 >> 1) & 7 = 4, which is OperationCompleted.
			MemoryStatus status = (MemoryStatus)(dm15.Data[1] >> 1 & 7);
			if (status != expected)
				throw new ParameterException(ParameterError.VendorSpecific, "The ECU answered memory access with status " + status);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void FirePropertyChanged(string name)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		private class ProcessException : Exception
		{
			public ProcessError Error;
			public ProcessException(ProcessError error, string message) : base(message) { Error = error; }
		}

		private class ParameterException : Exception
		{
			public ParameterError Error;
			public ParameterException(ParameterError error, string message) : base(message) { Error = error; }
		}
	}
}
