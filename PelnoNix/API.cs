/*
 * Reads an ECU's parameter dump or summary, asks a cloud service which calibration it offers for
 * that ECU, downloads calibration and parameter (VEPS) files, and records each programming event
 * either by posting it or by saving it as local JSON. GetVeps parses TORSATOR.ver beside the
 * executable, while GetECSummary takes the same values from response objects. Both pass them to a
 * step picked by the BeforeAfter number. Calls must come in order: mode 1 runs before flashing and
 * saves the current values in prevcal, prevcvn and preVeps, and mode 2 runs afterwards and sends
 * them as the previous values. Likewise, mode 3 fills pcal, pcvn and pveps for a later mode 4.
 * Every web call sends basic auth and element 3 of the colon-separated identity string as the
 * license header, and downloads land under AppData/Local/SOLRENEX/data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TORSATOR;
using System.IO;
using SOLRENEX_Interface_Library.Security;
using static PelnoNix.MainWindow;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using SOLRENEX_Interface_Library;
using PelnoNix;

namespace PelnoNix
{
    public class API
    {
        /// <summary>
        /// Calibration ID, CVN and base64 dump read before flashing; Dialouge mode 1 or an Update
        /// click fills them, and Dialouge mode 2 sends them as the previous values of the program
        /// event.
        /// </summary>
        private String prevcal;
        private String prevcvn;
        private String preVeps;
        /// <summary>
        /// Set when the user types a serial and part number in GetECSummary; flashSerial true marks
        /// the serial as entered by hand.
        /// </summary>
        public String engineSerial;
        public String enginePart;
        public Boolean flashSerial;
        /// <summary>
        /// "MT88" enables the option to flash last known VEPS, "EControls" takes part in the
        /// up-to-date check, and the value is sent as ecu_type by API_ProgEvent.
        /// </summary>
        public String platform;
        public Boolean bootBlock;
        /// <summary>
        /// Filled by mode 3 of GetVeps or GetECSummary and read by Local as the previous values, so
        /// mode 3 must run before mode 4.
        /// </summary>
        private String pcal;
        private String pserial;
        private String pcvn;
        private String pveps;
        /// <summary>
        /// Written by Update_ClickAsync with the downloaded calibration path, "" after failed
        /// downloads, or null when the available ID is left unchecked; Dialouge returns it once the
        /// selection window closes.
        /// </summary>
        private string CalPath;
        /// <summary>
        /// Holds "1" as a request marker after an Update click with the VEPS box checked;
        /// API_VepsbySerial replaces it with the downloaded file's path if the user confirms, and
        /// Dialouge clears a leftover "1".
        /// </summary>
        internal string VEPSpath;
        /// <summary>
        /// Receives the calibration name the check_cal reply offers, in mode 1 of Dialouge.
        /// </summary>
        public string newFlashCal = "";
        /// <summary>
        /// API_ProgEvent sends both slaveecu and ecuSerial with each event; Local records only
        /// slaveecu.
        /// </summary>
        public string slaveecu = "";
        public string ecuSerial = "";
        /// <summary>
        /// Fetches the identity on every read; the web methods split the same string on ':' and use
        /// element 3, so it needs at least four fields.
        /// </summary>
        public string MyIdentity { get { return SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity(); } }

        /// <summary>
        /// Removes only the files directly in the folder; subfolders and their contents stay. The
        /// first failure, such as a locked file, ends the loop there, leaving later files, and only
        /// the message is written to the console.
        /// </summary>
        static void CleanFiles(string directoryPath)//deletes all files in the given directory
        {
            try
            {
                // Get all file paths in the directory
                string[] filePaths = Directory.GetFiles(directoryPath);

                // Iterate over each file path and delete the file
                foreach (string filePath in filePaths)
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deleting files: " + ex.Message);
            }
        }

        /// <summary>
        /// Points a new ViewModel at TORSATOR.par in the executable's folder and awaits its Program
        /// call with the smart flag.
        /// </summary>
        public async Task SendData(bool smart)
        {
            String pathBefore = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "TORSATOR.par");

            ViewModel vm = new ViewModel();
            vm.SelectedFile = pathBefore;
            await vm.Program(smart);
        }
        /// <summary>
        /// Reads TORSATOR.ver twice: once as raw bytes, kept as base64 for upload, and once as text
        /// lines to pull out the calibration ID, CVN, serial, VIN and manufacturer. BeforeAfter
        /// then decides what is done with them, and the smart flag is not read.
        /// </summary>
        public async Task<String> GetVeps(bool smart, int BeforeAfter)
        {
            string fileBefore = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "TORSATOR.ver");
            byte[] bytes = File.ReadAllBytes(fileBefore);//read veps file
            String Veps = Convert.ToBase64String(bytes);//turn veps into a string
            string[] linesBefore = File.ReadAllLines(fileBefore);
            string CALIBRATIONID = null;
            string CVN = null;
            string SerialNumber = null;
            string VINNUMBER = null;
            string MANIFACTURE = null;
            Boolean Cerrors = false;
            // A later matching line overwrites an earlier one. Each matched P line must have at
            // least four comma-separated fields for index 3 to exist, and an S,CERROR line at
            // least three.
            foreach (string line in linesBefore)
            {
                var Splitter = line.Split(',');//split the line by , commas
                if (line.StartsWith(@"S,CERROR"))//a way to check if communication errors are present
                {
                    if(Splitter[2]!="1000")//1000 is a clear so if there is a drive error in the veps then it will throw a true on the cerror check
                    {
                        Cerrors = true;
                    }
                }
                if (line.StartsWith(@"P,000,"))//see if the line starts with this.
                {

                    // Example: "P,000,x,AB12;9F3C" gives field 3 "AB12;9F3C", so CALIBRATIONID is
                    // AB12 and CVN 9F3C; anything after a second ';' is ignored.
                    if (Splitter[3].Contains(';'))//then check if the where the calid and cvn used to be have a ; in them. This Checks for both
                    {
                        var Splitter2 = Splitter[3].Split(';');
                        CALIBRATIONID = Splitter2[0];
                        CVN = Splitter2[1];
                    }
                    else
                    {
                        // A P,000 line without ';' yields "" rather than null, so the manual
                        // serial prompt below is skipped whenever such a line exists.
                        CALIBRATIONID = "";//if not it is just blank to say not found
                        CVN = "";
                    }
                }
                if (line.StartsWith(@"P,001,"))//serial number is stored under this veps parameter
                {
                    SerialNumber = Splitter[3];//take out the serial number from the veps
                }
                if (line.StartsWith(@"P,010,"))
                {
                    VINNUMBER = Splitter[3];//vin number is stored under this veps parameter....
                }
                if (line.StartsWith(@"P,012,"))
                {
                    MANIFACTURE = Splitter[3];//and manufacture is stored under this.
                }
            }
            // Both stay null only when the file had no P,000 and no P,001 line. A reported drive
            // error then ends with a message and null; otherwise the user is asked for the serial.
            if (CALIBRATIONID == null && SerialNumber == null)
            {
                if (Cerrors)//check for communication drive errors before trying to get serial number with a popup
                {
                    System.Windows.MessageBox.Show("Can't communicate with interface or ECU, TRY RESTARTING THE PROGRAM");
                    return null;
                }
                else//They typed the serial number in manually for turbo boot
                {
                    Enterserial NoCalEsn = new Enterserial();
                    NoCalEsn.Show();
                    // The TaskCompletionSource turns the window's Closed event into an awaitable
                    // task, so the text box is read only after the user closes it.
                    var tcs = new TaskCompletionSource<bool>();
                    NoCalEsn.Closed += (o, e) => { tcs.SetResult(true); }; // Called when user closes the window
                    await tcs.Task; // And here we wait (asynchronously! UI thread not blocked) until user closes the window
                    SerialNumber = NoCalEsn.SerialNoBoot.Text;//get their text box response to set equal to the serial number for cloud upload

                }
            }
            // Mode 1 asks the service for the offered calibration and returns the chosen file
            // path, and mode 2 reports the finished flash; both go to Dialouge, which branches on
            // the same number.
            if (BeforeAfter == 1)
            {
                String CalPath;
                CalPath = await Dialouge(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return CalPath;
            }
            else if (BeforeAfter == 2)
            {
                String CalPath;
                CalPath = await Dialouge(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return CalPath;
            }
            else if (BeforeAfter == 3)
            {
                // Mode 3 only remembers the current values so a later mode 4 call can pair them
                // with the new ones.
                pcal = CALIBRATIONID;
                pcvn = CVN;
                pveps = Veps;
                pserial = SerialNumber;
                return null;
            }
            else if (BeforeAfter == 4)
            {
                // Mode 4 writes the event to a local file instead of posting it, using the values
                // saved by mode 3 as previous ones.
                await Local(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return null;
            }
            else if (BeforeAfter == 5)
            {
                // Mode 5 posts an event with only the new calibration, CVN and dump filled in,
                // every previous field null.
                await API_ProgEvent(null, null, null, null, null, null, userIP_public(), CALIBRATIONID, CVN, Veps);
                return null;
            }
            else if (BeforeAfter == 6)
            {
                // Modes 6 and 7 return just the serial or calibration ID; any other number returns
                // null.
                return SerialNumber;
            }
            else if (BeforeAfter == 7)
            {
                return CALIBRATIONID;
            }
            else
            {
                return null;
            }

        }
        /// <summary>
        /// Same mode dispatch as GetVeps, but the calibration name, serial and make come from the
        /// response objects, VIN and CVN stay null, and the dump is empty, so posted events carry
        /// no VEPS data.
        /// </summary>
        public async Task<String> GetECSummary(bool smart, int BeforeAfter, ECSOFTResponse ECSOFT, ECCIResponse ECCI)
        {
            string CALIBRATIONID = ECSOFT.CalName;
            string CVN = null;
            string SerialNumber = ECCI.Serial;
            string VINNUMBER = null;
            string MANIFACTURE = ECCI.Make;
            bool Cerrors = false;
            string Veps = "";
            // Only a missing serial triggers the prompt; a null calibration name alone does not.
            if (SerialNumber == null)
            {
                if (Cerrors)//check for communication drive errors before trying to get serial number with a popup
                {
                    System.Windows.MessageBox.Show("Can't communicate with interface or ECU, TRY RESTARTING THE PROGRAM");
                    return null;
                }
                else//They typed the serial number in manually for turbo boot
                {
                    EnterserialEC NoCalEsn = new EnterserialEC();
                    NoCalEsn.Show();
                    var tcs = new TaskCompletionSource<bool>();
                    NoCalEsn.Closed += (o, e) => { tcs.SetResult(true); }; // Called when user closes the window
                    await tcs.Task; // And here we wait (asynchronously! UI thread not blocked) until user closes the window
                    SerialNumber = NoCalEsn.SerialNoBoot.Text;//get their text box response to set equal to the serial number for cloud upload
                    // The entered serial and part number are also kept on the instance for callers
                    // that read engineSerial and enginePart.
                    enginePart = NoCalEsn.PartNoBoot.Text;
                    flashSerial = true;
                    engineSerial = SerialNumber;
                }
            }
            if (BeforeAfter == 1)
            {
                String CalPath;
                CalPath = await Dialouge(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return CalPath;
            }
            else if (BeforeAfter == 2)
            {
                String CalPath;
                CalPath = await Dialouge(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return CalPath;
            }
            else if (BeforeAfter == 3)
            {
                pcal = CALIBRATIONID;
                pcvn = CVN;
                pveps = Veps;
                pserial = SerialNumber;
                return null;
            }
            else if (BeforeAfter == 4)
            {
                await Local(CALIBRATIONID, VINNUMBER, SerialNumber, MANIFACTURE, CVN, Veps, BeforeAfter);
                return null;
            }
            else if (BeforeAfter == 5)
            {
                await API_ProgEvent(null, null, null, null, null, null, userIP_public(), CALIBRATIONID, CVN, Veps);
                return null;
            }
            else if (BeforeAfter == 6)
            {
                return SerialNumber;
            }
            else if (BeforeAfter == 7)
            {
                return CALIBRATIONID;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Tries five public IP echo services in turn and moves to the next only on a WebException.
        /// The first answer is returned as received, without trimming. If all fail, a message is
        /// shown and "" is returned. Other exception types reach the caller, and each call blocks
        /// the calling thread until the service answers or times out.
        /// </summary>
        public string userIP_public()
        {
            // New IP lookup to see which server they are flashing from, has historic been a key metric for failed flashes/bad programmers
            // Also is will tell us if a tool is being used in that Region 
            String userIp = "";
            try
            {

                userIp = new WebClient().DownloadString("https://api.ipify.org");
            }
            catch (System.Net.WebException e)
            {
                try
                {

                    userIp = new WebClient().DownloadString("https://icanhazip.com/");
                }
                catch (System.Net.WebException u)
                {
                    try
                    {

                        userIp = new WebClient().DownloadString("https://checkip.amazonaws.com/");
                    }
                    catch (System.Net.WebException t)
                    {
                        try
                        {
                            userIp = new WebClient().DownloadString("https://wtfismyip.com/text");
                        }
                        catch (System.Net.WebException p)
                        {
                            try
                            {
                                userIp = new WebClient().DownloadString("http://ipinfo.io/ip");
                            }
                            catch (System.Net.WebException x)
                            {
                                System.Windows.MessageBox.Show("Could not determine location");
                                return userIp;
                            }
                        }
                    }
                }
            }
            return userIp;
        }
        /// <summary>
        /// Builds the same event record as API_ProgEvent but saves it as JSON under
        /// AppData/Local/SOLRENEX/data/ProgEv instead of sending it. Previous values come from
        /// pcal, pcvn and pveps, set by an earlier mode 3 call. The ECU type is fixed to "MT88",
        /// the IP is left empty, and BeforeAfter is not read.
        /// </summary>
        public async Task Local(string CALIBRATIONID, string VINNUMBER, string ENGINESERIAL, string MANIFACTURE, string CVN, string PrevVeps, int BeforeAfter)
        {
            string MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
            string[] MyIdentityArray = MyIdentity.Split(':');
            programEventData prog = new programEventData();
            prog.request_token = "";
            prog.tool_version = "SOLRENEX Field Programmer " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            // Element 3 of the colon-separated identity is the license; an identity with fewer
            // than four fields throws IndexOutOfRangeException here.
            prog.tool_license = MyIdentityArray[3];
            prog.engine_serial = ENGINESERIAL;
            prog.veh_vin = VINNUMBER;
            // Only the local date is recorded, with no time part.
            prog.program_date = DateTime.Now.ToString("yyyy-MM-dd");
            prog.program_user = Environment.UserName;
            prog.previous_cvn = pcvn;
            prog.previous_calid = pcal;
            prog.new_calid = CALIBRATIONID;
            prog.new_cvn = CVN;
            prog.previous_veps = pveps;
            prog.new_veps = PrevVeps;
            prog.manufacturer = MANIFACTURE;
            prog.ecu_type = "MT88";
            prog.previous_software = "";
            prog.new_software = "";
            prog.slave = slaveecu;
            prog.user_ip = "";
            string events = JsonConvert.SerializeObject(prog);//serialize the event to json to store it

            string pathlocal = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%/AppData/Local"), "SOLRENEX", "data","ProgEv");
            // CreateDirectory builds the whole folder chain and does nothing if it already exists.
            System.IO.Directory.CreateDirectory(pathlocal);//check to make sure the data file exists
            string localboy = pathlocal + "/ProgramEvent.txt";
            // Earlier events are kept: the first goes to ProgramEvent.txt and later ones to
            // ProgramEvent1.txt, ProgramEvent2.txt and so on.
            File.WriteAllText(MakeUnique(localboy), events);//name it fresh if it already exists
        }
        /// <summary>
        /// Inserts a counter before the extension until the name is free. Example: with
        /// ProgramEvent.txt and ProgramEvent1.txt present, the loop tries ProgramEvent1.txt
        /// (taken), then ProgramEvent2.txt, which is returned; a free path comes back unchanged.
        /// </summary>
        public string MakeUnique(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            string fileExt = Path.GetExtension(path);
            int i = 1;

            while (File.Exists(path))
                path = Path.Combine(dir, fileName + i++ + fileExt);

            return path;
        }
        /// <summary>
        /// Sends one ICMP echo with the default timeout and returns true only for Success. Timeouts
        /// and unreachable hosts give false, and a PingException is swallowed as false, while other
        /// exceptions, such as one for a null name, reach the caller.
        /// </summary>
        public bool PingHost(string nameOrAddress)//ping the cloud server to see if it is alive
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }
        /// <summary>
        /// Posts the calibration ID and serial to check_cal to learn which calibration the service
        /// offers. In mode 1 the user then chooses what to flash, and in mode 2 the finished flash
        /// is reported. Returns null when both inputs are null or the request fails, a file path or
        /// null in mode 1, and "" otherwise.
        /// </summary>
        public async Task<String> Dialouge(string CALIBRATIONID, string VINNUMBER, string ENGINESERIAL, string MANIFACTURE, string CVN, string PrevVeps, int BeforeAfter)
        {
            if (CALIBRATIONID == null && ENGINESERIAL == null)
            {
                return null;
            }
            // Request for API for availble CAL ID
            try
            {
                String MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
                String[] MyIdentityArray = MyIdentity.Split(':');

                // These are process-wide ServicePointManager settings, so they apply to every
                // later HttpWebRequest in the process, not only this one.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                String username = "<API_USERNAME>";
                String password = "<API_PASSWORD>";
                //cal by id
                String baseURI = "https://toolapi.cloud.example/SOLRENEX/torsator/check_cal";

                // Basic auth value: "username:password" turned into ISO-8859-1 bytes, then base64.
                string enc2 = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));


                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseURI);
                httpWebRequest.Headers.Add("Authorization", "Basic " + enc2);
                httpWebRequest.Headers.Add("API-License-SigVal", MyIdentityArray[3]);
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Method = "POST";
                // The body must be written and the writer disposed before GetResponse, which is
                // what sends the request.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(new CheckCalID
                    {
                        calibration_id = CALIBRATIONID,
                        engine_serial=ENGINESERIAL,
                    });
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                // GetResponse throws a WebException for 4xx and 5xx statuses, which lands in the
                // catch at the end of the method.
                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                var stream = response.GetResponseStream();
                // The name is taken by splitting on double quotes and picking piece 3. For a body
                // like {"cal":"AB13"} the pieces are {, cal, :, AB13, }, so this relies on the
                // name being the first string value. A reply with fewer than three quotes throws
                // IndexOutOfRangeException, which only the caller can catch.
                var result = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
                //result is the available cal name
                String CalName = result.Split('"')[3];

                if (BeforeAfter == 1)
                {

                    newFlashCal = CalName; 
                    // Debug-only table of the current and offered IDs, each right-aligned in 20
                    // characters.
                    string ectxt = String.Format("{0,20}{1,20}\n {2,20}{3,20}\n", "Current", "Available", CALIBRATIONID, CalName);
                    System.Diagnostics.Debug.WriteLine(ectxt);
                    var updateselect = new Window1();
                    updateselect.CurrentID.Content = "Current Cal ID: " + CALIBRATIONID;
                    // The option to flash the last known VEPS stays enabled only on the MT88
                    // platform.
                    Boolean vepsbool = true;
                    if (platform != "MT88"){
                        vepsbool = false;
                    }
                    // The up-to-date case applies only to EControls without boot block. Here the
                    // available ID option is disabled and the method returns null after the window
                    // closes, not the CalPath field, so the caller gets no calibration to flash
                    // from this branch.
                    if (CALIBRATIONID == CalName && platform =="EControls" && bootBlock ==false)
                    {
                        updateselect.AvalibleID.Content = "Calibration is up-to-date";
                        updateselect.AvalibleID.IsEnabled = false;
                        updateselect.VEPSAvalible.Content = "Flash previous VEPS for Calibration";
                        updateselect.VEPSAvalible.IsEnabled = vepsbool;
                        var tcs = new TaskCompletionSource<bool>();
                        updateselect.Closed += (o, e) => { tcs.SetResult(true); }; // Called when user closes the window
                        updateselect.Show();
                        updateselect.Update.IsEnabled = true;
                        // The checkbox states are read when Update is clicked, not when the
                        // handler is attached, so the user's final choice is what reaches
                        // Update_ClickAsync.
                        updateselect.Update.Click += (o, e) => { Update_ClickAsync(o, e, updateselect.AvalibleID.IsChecked, updateselect.VEPSAvalible.IsChecked, CALIBRATIONID, ENGINESERIAL, CVN, PrevVeps); };
                        await tcs.Task; // And here we wait (asynchronously! UI thread not blocked) until user closes the window
                        return null;

                    }
                    else if(CALIBRATIONID==null && ENGINESERIAL!=null)//no cal and its turbo boot
                    {
                        // With no calibration ID but a typed serial, Yes downloads the calibration
                        // by serial and returns its path, or "" on failure. Both answers save the
                        // current values as the previous ones for mode 2.
                        if (System.Windows.Forms.MessageBox.Show("Would you like to Update the ECU based off the serial you entered?", "Update Results", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                        {
                            String cp = API_CalbySerial(ENGINESERIAL);//then we use their given serial to query for cal by serial
                            Tuple<String, String, String> temp = Tuple.Create(CALIBRATIONID, CVN, PrevVeps);
                            prevcal = temp.Item1;
                            prevcvn = temp.Item2;
                            preVeps = temp.Item3;
                            return cp;
                        }
                        else
                        {
                            Tuple<String, String, String> temp = Tuple.Create(CALIBRATIONID, CVN, PrevVeps);
                            prevcal = temp.Item1;
                            prevcvn = temp.Item2;
                            preVeps = temp.Item3;
                            return null;
                        }
                    }
                    else
                    {
                        updateselect.AvalibleID.Content = "Avalible Cal ID: " + CalName;
                        updateselect.VEPSAvalible.Content = "Replace VEPS with Last Known Values?\n (Not Normally Selected)";//flash the last known veps
                        updateselect.VEPSAvalible.IsEnabled = vepsbool;
                        CalPath = null;//only a click on Update in this window sets what to flash
                        VEPSpath = null;
                        var tcs = new TaskCompletionSource<bool>();
                        updateselect.Closed += (o, e) => { tcs.SetResult(true); }; // Called when user closes the window
                        updateselect.Show();
                        updateselect.Update.Click += (o, e) => { Update_ClickAsync(o, e, updateselect.AvalibleID.IsChecked, updateselect.VEPSAvalible.IsChecked, CALIBRATIONID, ENGINESERIAL, CVN, PrevVeps); };
                        await tcs.Task; // And here we wait (asynchronously! UI thread not blocked) until user closes the window
                    }

                    // "1" means the VEPS box was checked. API_VepsbySerial sets the real file path
                    // if the user confirms; otherwise the "1" survives and is cleared here, so
                    // later readers see either a path or null.
                    if (VEPSpath == "1")
                    {
                        await API_VepsbySerial(ENGINESERIAL);
                    }
                    if (VEPSpath == "1")
                    {
                        VEPSpath = null;
                    }
                    // CalPath as left by the last Update click: a file path, "" if both downloads
                    // failed, or null when nothing was chosen or the window closed without a
                    // click.
                    return CalPath;
                }
                else if (BeforeAfter == 2)
                {
                    // Mode 2 sends the previous values saved during mode 1 alongside the current
                    // ones as new values; the public IP lookup runs before the post.
                    Tuple<String, String, String> temp = Tuple.Create(CALIBRATIONID, CVN, PrevVeps);
                    await API_ProgEvent(prevcal, ENGINESERIAL, VINNUMBER, MANIFACTURE,preVeps, prevcvn, userIP_public(), temp.Item1, temp.Item2, temp.Item3);//cal id then VEPS
                    return "";
                }
                return "";
            }
            catch (System.Net.WebException web_exception)
            {
                // Only a protocol error, meaning the server answered with an error status, shows
                // the message; timeouts and name failures return null silently.
                if (web_exception.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    System.Windows.MessageBox.Show("Current Calibration on ECU is Not Listed on the Cloud Server. Contact Support");//MT88
                }
                return null;
            }


        }
        /// <summary>
        /// Because it is async void, Dialouge cannot await it; its results reach Dialouge only
        /// through the CalPath, VEPSpath and previous-value fields.
        /// </summary>
        private async void Update_ClickAsync(object sender, RoutedEventArgs e, bool? avalID, bool? VEPSaval, string CALIBRATIONID, string ENGINESERIAL, string CVN, string PrevVeps)
        {
            if (avalID == true)
            {
                // Tries the download by ID first, and "" or null falls back to the download by
                // serial. Both write the same new.solrenex file, so the later download replaces
                // the earlier.
                CalPath = await API_CalID(CALIBRATIONID, ENGINESERIAL);
               
                if (CalPath == "" ||CalPath == null)
                {
                    CalPath = API_CalbySerial(ENGINESERIAL);
                }
                Tuple<String, String, String> temp = Tuple.Create(CALIBRATIONID, CVN, PrevVeps);
                prevcal = temp.Item1;
                prevcvn = temp.Item2;
                preVeps = temp.Item3;
            }
            else if (avalID == false)
            {
                // An unchecked available ID still records the previous values but clears CalPath,
                // so nothing new is flashed.
                Tuple<String, String, String> temp = Tuple.Create(CALIBRATIONID, CVN, PrevVeps);
                prevcal = temp.Item1;
                prevcvn = temp.Item2;
                preVeps = temp.Item3;
                CalPath = null;
            }
            // A null (indeterminate) VEPS box counts as unchecked; "1" is a marker for Dialouge,
            // not a path.
            if (VEPSaval == true)
            {
                VEPSpath = "1";
            }
            else
            {
                VEPSpath = null;
            }
        }
        /// <summary>
        /// Posts one JSON program event to program_event. The parameters lead with previous values
        /// and end with the new ones (NEWCAL, NEWCVN, NewVeps), and the IP comes from the caller.
        /// The response body is read but not used. Only a WebException is caught, and only a
        /// protocol error shows a message.
        /// </summary>
        public async Task API_ProgEvent(string CALIBRATIONID, string ENGINESERIAL, string VINNUMBER, string MANIFACTURE, string PrevVeps, string CVN, string userIp_public, string NEWCAL, string NEWCVN, string NewVeps)
        {
            try
            {
                String MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
                String[] MyIdentityArray = MyIdentity.Split(':');

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                String baseURI = "https://toolapi.cloud.example/SOLRENEX/torsator/program_event";
                String username = "<API_USERNAME>";
                String password = "<API_PASSWORD>";

                string enc2 = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));


                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseURI);
                httpWebRequest.Headers.Add("Authorization", "Basic " + enc2);
                httpWebRequest.Headers.Add("API-License-SigVal", MyIdentityArray[3]);
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Method = "POST";
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(new programEventData
                    {
                        request_token = "",
                        tool_version = "SOLRENEX Field Programmer " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                        tool_license = MyIdentityArray[3],
                        engine_serial = ENGINESERIAL,
                        veh_vin = VINNUMBER,
                        program_date = DateTime.Now.ToString("yyyy-MM-dd"),
                        program_user = Environment.UserName,
                        previous_cvn = CVN,
                        previous_calid = CALIBRATIONID,
                        new_calid = NEWCAL,
                        new_cvn = NEWCVN,
                        previous_veps = PrevVeps,
                        new_veps = NewVeps,
                        manufacturer = MANIFACTURE,
                        ecu_type = platform,
                        previous_software = "",
                        new_software = "",
                        slave = slaveecu,
                        ecusn = ecuSerial,
                        user_ip = userIp_public,
                    });
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                var result = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd(); ; ;


            }
            catch (System.Net.WebException web_exception)
            {
                if (web_exception.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    System.Windows.MessageBox.Show("Calibration on ECU is of unknown ID");//MT88
                }
            }
        }
        /// <summary>
        /// Downloads the calibration for an ID and serial and saves the body as
        /// AppData/Local/SOLRENEX/data/new.solrenex, replacing any earlier download. Returns the
        /// path on 200, null for another non-error status and "" on a WebException;
        /// Update_ClickAsync treats null and "" alike.
        /// </summary>
        public async Task<String> API_CalID(string CALIBRATIONID, string ENGINESERIAL)
        {
            try
            {
                String MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
                String[] MyIdentityArray = MyIdentity.Split(':');

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                String username = "<API_USERNAME>";
                String password = "<API_PASSWORD>";
                string baseURI = "https://toolapi.cloud.example/SOLRENEX/torsator/get_cal_by_id";
                string enc2 = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password)); ;

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseURI);
                httpWebRequest.Headers.Add("Authorization", "Basic " + enc2);
                httpWebRequest.Headers.Add("API-License-SigVal", MyIdentityArray[3]);
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Method = "POST";
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(new GetCalDataByID
                    {
                        calibration_id = CALIBRATIONID,
                        engine_serial = ENGINESERIAL,
                    });
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                var stream = response.GetResponseStream();
                string Datapath = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%/AppData/Local"), "SOLRENEX", "data");
                System.IO.Directory.CreateDirectory(Datapath);//check if it exists
                string newCal = Datapath + "/new.solrenex";
                // Since GetResponse already throws for error statuses, the else branch only sees
                // other non-error codes such as 204.
                if (response.StatusCode == HttpStatusCode.OK)//if the request returned 200, save the download
                {
                    using (var fileStream = File.Create(newCal))
                    {
                        stream.CopyTo(fileStream);//copy the download from raw data to a cal file
                        // Returning inside the using still disposes the file stream first, so the
                        // file is complete when the caller gets the path.
                        return newCal;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Unknown Calibration was detected on ECU");//MT88
                    return null;
                }
            }
            catch (System.Net.WebException web_exception)
            {
                if (web_exception.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    System.Windows.MessageBox.Show("Calibration on ECU is of unknown ID");//MT88
                }
                return "";
            }
        }

        /// <summary>
        /// Runs synchronously and posts only the serial. It saves the body to the same new.solrenex
        /// file without checking the status code. Any exception yields "", with the message shown
        /// unless its text is "OK".
        /// </summary>
        public String API_CalbySerial(string EngineSerial)
        {
            try
            {
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                String MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
                String[] MyIdentityArray = MyIdentity.Split(':');
                String username = "<API_USERNAME>";
                String password = "<API_PASSWORD>";
                string baseURI = "https://toolapi.cloud.example/SOLRENEX/torsator/get_cal_by_serial";
                string enc2 = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password)); ;


                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseURI);
                httpWebRequest.Headers.Add("Authorization", "Basic " + enc2);//as before for the encoding
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Headers.Add("API-License-SigVal", MyIdentityArray[3]);
                httpWebRequest.Method = "POST";
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(new GetCal_or_VepsDataBySerial
                    {
                        engine_serial = EngineSerial
                    });
                    streamWriter.Write(json);
                    streamWriter.Flush();//json up to here, the request object is ready for submission
                }

                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                var stream = response.GetResponseStream();
                string Datapath = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%/AppData/Local"), "SOLRENEX", "data");
                System.IO.Directory.CreateDirectory(Datapath);//check if it exists
                string newCal = Datapath + "/new.solrenex";//get it's new cal path
                using (var fileStream = File.Create(newCal))//save the request
                {
                    stream.CopyTo(fileStream);//copy the download from raw data to a cal file

                    return newCal;
                }
            }
            catch (System.Net.WebException web_exception)
            {
                if (web_exception.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    System.Windows.MessageBox.Show("Calibration on ECU is of unknown ID or Serial Not Found");//MT88
                }
                return "";
            }
            catch (Exception except)
            {
                if (except.Message != "OK")
                {
                    System.Windows.MessageBox.Show(except.Message);
                }
                return "";
            }

        }

        /// <summary>
        /// Fetches the parameter set for a serial, which arrives as base64 text. The data is
        /// decoded, stored encrypted, summarised and confirmed with the user. It always returns
        /// null; the outcome is whether VEPSpath ends up holding the file's path.
        /// </summary>
        public async Task<string> API_VepsbySerial(string EngineSerial)
        {
            try
            {
                String MyIdentity = SOLRENEX_Interface_Library.Security.SOLRENEXSecurity.GetMyIdentity();
                String[] MyIdentityArray = MyIdentity.Split(':');

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                String username = "<API_USERNAME>";
                String password = "<API_PASSWORD>";
                string baseURI = "https://toolapi.cloud.example/SOLRENEX/torsator/get_veps_by_serial";

                String enc2 = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password)); ;

            

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(baseURI);
                httpWebRequest.Headers.Add("Authorization", "Basic " + enc2);
                httpWebRequest.Headers.Add("API-License-SigVal", MyIdentityArray[3]);
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Method = "POST";
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(new GetCal_or_VepsDataBySerial
                    {
                        engine_serial = EngineSerial
                    });
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                var response = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
                var stream = response.GetResponseStream();
                Console.WriteLine(response.ContentType);
                String Datapath = Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%/AppData/Local"), "SOLRENEX", "data");
                System.IO.Directory.CreateDirectory(Datapath);
                String VepsPath = Datapath + "/newveps.par";
                var plaintext = new MemoryStream();
                stream.CopyTo(plaintext);
                byte[] bytes = plaintext.ToArray();
                // A body that is not valid base64 makes FromBase64String throw FormatException,
                // which the general catch turns into a message and null.
                String templateStr = System.Text.Encoding.Default.GetString(bytes);
                byte[] t2 = Convert.FromBase64String(templateStr);
                // The plaintext is written and read back as text, then overwritten by Encrypt's
                // base64 ciphertext. The file therefore holds the encrypted form even if the user
                // declines below.
                File.WriteAllBytes(VepsPath, t2);
                string veps = System.IO.File.ReadAllText(@VepsPath);
                String Encveps = this.Encrypt(veps);
                File.WriteAllText(VepsPath, Encveps);
                String VepsDesktop = "";
                // Summary built from the plaintext; "" means a P,001 value of 0 or a malformed P
                // line, and ends the method before asking.
                VepsDesktop = vepsList(veps);
                if (VepsDesktop == "")
                {
                    System.Windows.MessageBox.Show("No Valid VEPS File Found on Cloud Server");
                    return null;
                }
                if (veps != "")
                {
                    // Yes stores the encrypted file's path in VEPSpath; No leaves the "1" marker,
                    // which Dialouge then clears.
                    if (System.Windows.Forms.MessageBox.Show("Warning!! This will Replace the ECU with VEPs?\n" + VepsDesktop, "Update Results", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        VEPSpath = VepsPath;
                        return null;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("No VEPS found in Cloud to Update");
                    return null;
                }
            }
            catch (System.Net.WebException web_exception)
            {
                // Unlike the calibration downloads, any WebException shows its message here, not
                // only protocol errors.
                if (web_exception.Message != "OK")
                {
                    System.Windows.MessageBox.Show(web_exception.Message);
                }
                return null;
            }
            catch (Exception except)
            {
                if (except.Message != "OK")
                {
                    System.Windows.MessageBox.Show(except.Message);
                }
                return null;
            }
        }
        /// <summary>
        /// Turns each P line into "P&lt;id&gt; : field 3 : field 4"; for example "P,010,a,ABC,unit"
        /// becomes "P010 : ABC : unit" plus a newline. It returns "" when a P,001 line's field 3 is
        /// "0" or when a P line has fewer than five fields, which throws and is caught. Other lines
        /// are skipped, and a trailing '\r' stays in field 4.
        /// </summary>
        public string vepsList(string vepsFile)
        {
            string vepsParam = "";
            string[] lines = vepsFile.Split(new[] { "\n" }, StringSplitOptions.None);//split veps file into lines
            foreach (string line in lines)
            {
                try
                { //id all the credentials in the veps file to display for the uploading code
                    string[] line_split = line.Split(',');
                    if (line_split[0] == "P")
                    {
                        if (line_split[1] == "001")
                        {
                            if (line_split[3] == "0")
                            {
                                return "";
                            }
                        }
                        vepsParam = vepsParam + "P" + line_split[1] + " : " + line_split[3] + " : " + line_split[4] + '\n';
                    }
                }
                catch (Exception listEx)//here to capture a blank veps
                {
                    return "";
                }
            }
            return vepsParam;
        }
        /// <summary>
        /// Shared by Encrypt and Decrypt; both sides must use the same three values, and changing
        /// any leaves earlier stored files unreadable. The ASCII bytes of VIKey serve as the IV and
        /// must be 16 bytes to match Rijndael's default 128-bit block.
        /// </summary>
        private static readonly string PasswordHash = "<PASSWORD_HASH>";
        private static readonly string SaltKey = "<SALT_KEY>";
        private static readonly string VIKey = "<IV_PLACEHOLDER>";
        /// <summary>
        /// Derives a 32-byte AES-256 key with Rfc2898DeriveBytes (PBKDF2 with its default 1000
        /// SHA-1 iterations) from PasswordHash and SaltKey. The UTF-8 text is encrypted in CBC mode
        /// with zero padding and returned as base64. Example: 20 text bytes pad to 32 cipher bytes,
        /// giving 44 base64 characters, while exactly 16 bytes stay 16.
        /// </summary>
        public string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            var symmetricKey = new RijndaelManaged() { Mode = System.Security.Cryptography.CipherMode.CBC, Padding = System.Security.Cryptography.PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            byte[] cipherTextBytes;

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // FlushFinalBlock writes the padded last block into the memory stream; reading
                    // the array before it would lose that block.
                    cryptoStream.FlushFinalBlock();
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Uses the same key and IV with no padding removal, so Encrypt's zero bytes come through
        /// and TrimEnd strips them, along with any NULs that ended the original text. The input
        /// must be base64 whose decoded length is a multiple of 16.
        /// </summary>
        public string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            var symmetricKey = new RijndaelManaged() { Mode = System.Security.Cryptography.CipherMode.CBC, Padding = System.Security.Cryptography.PaddingMode.None };
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            // A single Read into a buffer the size of the ciphertext; without padding removal, the
            // plaintext is never longer than that.
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
    }
}
