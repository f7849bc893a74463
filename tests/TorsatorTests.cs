/*
 * Drives the TORSATOR Model end to end. Each test writes a par file, and where needed an encrypted
 * package, into its own temporary folder. It saves the first Kvaser device as the selected
 * interface and answers on the second Kvaser device with a StandInEcu. It then compares the ver
 * file line by line. The constructor prepares the folder and settings before each test. Dispose
 * stops the ECU, deletes the settings file and removes the folder, so no files carry over between
 * tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CANAdapters;
using Stubs;
using TORSATOR;
using Xunit;

namespace Tests
{
    public class TorsatorTests : IDisposable
    {
        string _Folder = Path.Combine(Path.GetTempPath(), "torsator-" + Guid.NewGuid().ToString("N"));
        StandInEcu _Ecu;

        public TorsatorTests()
        {
            Directory.CreateDirectory(_Folder);
            // The folder of Model.SettingsFile may not exist yet. CreateDirectory does nothing
            // when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(Model.SettingsFile));
            var devices = CANAdapter.FindAvailableDevices(CANAdapterType.Kvaser).ToList();
            // The tool side uses Kvaser device 0 and the ECU uses device 1, the two ends of one
            // bus.
            new SelectedInterface(devices[0], 250000).SaveToXML(Model.SettingsFile);
        }

        public void Dispose()
        {
            if (_Ecu != null) _Ecu.Dispose();
            File.Delete(Model.SettingsFile);
            Directory.Delete(_Folder, true);
        }

        void StartEcu(byte[] image)
        {
            var device = CANAdapter.FindAvailableDevices(CANAdapterType.Kvaser).ToList()[1];
            // The ECU owns this channel and closes it in its own Dispose. The make, serial number
            // and VIN given here reappear in the expected ver file lines.
            _Ecu = new StandInEcu(CANAdapter.CreateCANChannel(device, 250000), "SOLRENEX", "X15", "79512345", "1XKYD49X8KJ123456", image);
        }

        static byte[] Image(string calibrationId, int size)
        {
            // The bytes are index * 7 cut to a byte, for example index 40 gives 280, which becomes
            // 24. The first 16 bytes are cleared and the id is written over them, so
            // StandInEcu.CalibrationId reads the id back. The size must be at least 16.
            byte[] image = Enumerable.Range(0, size).Select(x => (byte)(x * 7)).ToArray();
            Array.Clear(image, 0, 16);
            Encoding.ASCII.GetBytes(calibrationId).CopyTo(image, 0);
            return image;
        }

        // A package as Package reads it: a zip whose entries are an 8-byte IV then DES-encrypted gzip.
        string WritePackage(string name, params Tuple<string, byte[], string, uint>[] items)
        {
            string path = Path.Combine(_Folder, name);
            // CVN is written in decimal, which is how XmlSerializer reads PackageItem's UInt32
            // attribute.
            string contents = "<EOLXML Timestamp=\"2026-12-18T10:00:00\">" +
                string.Concat(items.Select(x => string.Format("<Item id=\"{0}\" CalID=\"{1}\" CVN=\"{2}\" />", x.Item1, x.Item3, x.Item4))) + "</EOLXML>";
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (var entry in new[] { Tuple.Create("contents.xml", Encoding.ASCII.GetBytes(contents)) }.Concat(items.Select(x => Tuple.Create(x.Item1, x.Item2))))
                    using (var stream = zip.CreateEntry(entry.Item1).Open())
                    {
                        var des = new DESCryptoServiceProvider { Key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };
                        // Each entry gets a fresh IV written in clear ahead of the ciphertext,
                        // which is where Package.GetStream reads it.
                        des.GenerateIV();
                        stream.Write(des.IV, 0, 8);
                        // Disposing the gzip and crypto streams writes the last compressed block
                        // and the DES padding before the entry stream closes.
                        using (var crypto = new CryptoStream(stream, des.CreateEncryptor(), CryptoStreamMode.Write))
                        using (var gzip = new GZipStream(crypto, CompressionMode.Compress))
                            gzip.Write(entry.Item2, 0, entry.Item2.Length);
                    }
            return path;
        }

        string WritePar(params string[] records)
        {
            string path = Path.Combine(_Folder, "job.par");
            // Every par file starts with a remark and the setup record that P and F records
            // require.
            File.WriteAllLines(path, new[] { "R,made by the tests", "S,VENDOR,SOLRENEX" }.Concat(records));
            return path;
        }

        static string[] Run(Model model, bool expected)
        {
            // Run returns a task whose Result is true only without errors. State must be Complete
            // in either case.
            Assert.Equal(expected, model.Run().Result);
            Assert.Equal(ModelState.Complete, model.State);
            Assert.Equal(!expected, model.Errors);
            return File.ReadAllLines(model._VerFile);
        }

        [Fact]
        public void RunReadsEcuValuesIntoTheVerFile()
        {
            byte[] image = Image("CAL-A", 100);
            StartEcu(image);
            // The expected lines are as follows. Parameter 000 gives the calibration id and the
            // 8-digit hex CVN. The unknown 999 gets 0003 InvalidParamName. Writing 001 and reading
            // the F record each get 0004 InvalidOperation. Those failures make PERROR T.
            string par = WritePar("P,000,R,,calibration", "P,001,R,,serial", "P,010,R,,vin", "P,012,R,,make",
                "P,999,R,,unknown", "P,001,W,123,write", "F,cal,R,in.pkg,out,read");
            Assert.Equal(new[]
            {
                "S,CERROR,1000,\"\"",
                "S,PERROR,T",
                "S,INVOCATION," + par,
                "P,000,0000,CAL-A;" + StandInEcu.CVN(image).ToString("X8") + ",calibration",
                "P,001,0000,79512345,serial",
                "P,010,0000,1XKYD49X8KJ123456,vin",
                "P,012,0000,SOLRENEX,make",
                "P,999,0003,,InvalidParamName",
                "P,001,0004,,InvalidOperation",
                "F,cal,0004,,InvalidOperation",
            }, Run(new Model(new[] { par }), false));
        }

        [Fact]
        public void RunProgramsAPackageAndChecksEachItemByDM19()
        {
            byte[] old = Image("OLD", 40);
            StartEcu(old);
            byte[] first = Image("CAL-B", 300), second = Image("CAL-C", 16);
            string good = WritePackage("good.pkg",
                Tuple.Create("first.cal", first, "CAL-B", StandInEcu.CVN(first)),
                Tuple.Create("second.cal", second, "CAL-C", StandInEcu.CVN(second)));
            // P records run before F records.
            string par = WritePar("F,program,W," + good + ",out,programmed", "P,000,R,,before");
            Assert.Equal(new[] { "P,000,0000,OLD;" + StandInEcu.CVN(old).ToString("X8") + ",before", "F,program,0000,,programmed" },
                Run(new Model(new[] { par }), true).Skip(3));
            // Programming both items leaves the image equal to the 16-byte second item, with
            // nothing of the 300-byte first one left over.
            Assert.Equal(second, _Ecu.Image);

            // Adding one to the expected CVN makes the DM19 check after first.cal fail.
            string bad = WritePackage("bad.pkg", Tuple.Create("first.cal", first, "CAL-B", StandInEcu.CVN(first) + 1));
            par = WritePar("F,program,B," + bad + ",out,programmed");
            // Code 0006 is VendorSpecific. The description is quoted because it contains a comma.
            Assert.Equal("F,program,0006,,\"DM19 reports CAL-B;" + StandInEcu.CVN(first).ToString("X8") + " after first.cal, expected CAL-B;" + (StandInEcu.CVN(first) + 1).ToString("X8") + "\"",
                Run(new Model(new[] { par }), false).Last());
            // The item is written before it is checked, so the ECU keeps the image even though the
            // check failed.
            Assert.Equal(first, _Ecu.Image);
        }

        [Fact]
        public void RunReportsAnInterfaceThatIsNotDefinedOrDoesNotOpen()
        {
            string par = WritePar("P,000,R,,calibration");
            // Without settings the run reports 1009 CommSwIntNotDef. The P line is still written
            // with 0000 and an empty value.
            File.Delete(Model.SettingsFile);
            var lines = Run(new Model(new[] { par }), false);
            Assert.StartsWith("S,CERROR,1009,", lines[0]);
            Assert.Equal("P,000,0000,,calibration", lines[3]);

            // This bit rate does not open on the ECOM device, and the test expects 1007
            // VendorIntfFalure.
            new SelectedInterface(CANAdapter.FindAvailableDevices(CANAdapterType.ECOM).First(), 300000).SaveToXML(Model.SettingsFile);
            Assert.StartsWith("S,CERROR,1007,", Run(new Model(new[] { par }), false)[0]);
        }

        [Fact]
        public void CancelWhileTheEcuIsSilentEndsTheRun()
        {
            var model = new Model(new[] { WritePar("P,000,R,,calibration") });
            var waiting = new ManualResetEventSlim();
            // No ECU is started in this test, so nothing answers. The event fires once the model
            // reaches WaitingOnUser.
            model.PropertyChanged += (s, e) => { if (model.State == ModelState.WaitingOnUser) waiting.Set(); };
            var run = model.Run();
            Assert.True(waiting.Wait(5000));
            model.Cancel();
            Assert.False(run.Result);
            // Cancelling makes the run return false and writes 1950 VendorDefined with the
            // description "Cancelled by the user".
            Assert.Equal("S,CERROR,1950,\"Cancelled by the user\"", File.ReadAllLines(model._VerFile)[0]);
        }
    }
}
