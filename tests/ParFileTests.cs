/*
 * Checks par file parsing and saved interface settings. A good par file mixes remarks, a blank
 * line, lower-case record types and a quoted field. Bad files are refused through Model with the
 * number of the offending line. Model refuses an empty argument list. A SelectedInterface round
 * trip is run for the last device of every adapter type.
 */
using System;
using System.IO;
using System.Linq;
using CANAdapters;
using TORSATOR;
using Xunit;

namespace Tests
{
    public class ParFileTests
    {
        static string Write(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ParFileReadsRecordsAfterRemarksAndSetup()
        {
            // The blank line is skipped, and lower-case s and p are accepted. The quoted "a,b"
            // keeps its comma. The setup key VENDOR is found as vendor, because keys ignore case.
            var par = new ParFile(Write("R,remark", "", "S,VENDOR,SOLRENEX", "s,vendor2,X", "P,001,R,\"a,b\",the comment", "p,010,b,V", "F,cal,W,in.pkg,out.txt,file"));
            Assert.Equal("SOLRENEX", par.SetupRecords["vendor"]);
            Assert.Equal(new[] { "001", "010" }, par.Parameters.Select(x => x.VendorName));
            Assert.Equal("a,b", par.Parameters[0].Value);
            Assert.Equal("the comment", par.Parameters[0].Comment);
            Assert.Equal(AccessControl.WriteRead, par.Parameters[1].Access);
            var file = par.FileParameters.Single();
            Assert.True(file.FileRecord);
            Assert.Equal(new[] { "in.pkg", "out.txt", "file" }, new[] { file.InputFile, file.OutputFile, file.Comment });
        }

        [Theory]
        [InlineData("Only Remarks can precede the setup record in a par file. occured at Line 2", "R,remark", "P,001,R,")]
        [InlineData("Invalid Parameter access control occured at Line 3", "R,remark", "S,VENDOR,SOLRENEX", "P,001,X,,c")]
        [InlineData("Invalid record type in Par file occured at Line 2", "S,VENDOR,SOLRENEX", "X,001,R,")]
        [InlineData("Invalid parameter record occured at Line 2", "S,VENDOR,SOLRENEX", "F,cal,W,in.pkg")]
        public void ABadParFileIsRefusedWithItsLineNumber(string message, params string[] lines)
        {
            // Write puts the lines in a temporary file, and the Model constructor parses it and
            // throws at the first bad line.
            Assert.Equal(message, Assert.Throws<ParFileException>(() => new Model(new[] { Write(lines) })).Message);
        }

        [Fact]
        public void AMissingArgumentIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new Model(new string[0]));
            Assert.Contains("TORSATOR.exe <file.par>", Model.HelpText);
        }

        [Theory]
        [MemberData(nameof(CANAdapterTests.Types), MemberType = typeof(CANAdapterTests))]
        public void ADeviceInfoSavedInSelectedInterfaceLoadsBackEqual(CANAdapterType type)
        {
            string path = Path.GetTempFileName();
            DeviceInfo device = CANAdapter.FindAvailableDevices(type).Last();
            new SelectedInterface(device, 500000).SaveToXML(path);
            SelectedInterface loaded = SelectedInterface.LoadFromXML(path);
            Assert.Equal(device, loaded.Device);
            Assert.Equal(device.DisplayName, loaded.Device.DisplayName);
            Assert.Equal(500000, loaded.BaudRate);
        }
    }
}
