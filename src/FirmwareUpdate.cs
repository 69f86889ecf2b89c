/*
 * Runs a firmware update as a table-driven state machine. ExecuteUpdate calls the current step,
 * each step returns PASS or FAIL, and MoveNextUpdStep looks up the next step in updProcessTable
 * until EndUpdate sets isUpdEnd. The normal path checks the arguments and opens the VISA session.
 * It then reads the identity, checks the model and asks whether to reinstall an identical version.
 * Next it sends a trimmed Install.xml recipe and streams the embedded package in indexed IEEE
 * blocks. Finally it closes the session, waits, reopens it and compares the new version. Every
 * Fail handler except FailDelayOrEnd clears updStatus, and each one leads to EndUpdate. The steps
 * share the session, the parsed identities and the status flags as instance state.
 */
using Ivi.Visa.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Text;
using System.Threading;

/// <summary>
/// Describes the embedded package to stream: the resource file name, the largest payload per block
/// in bytes, and the pause in milliseconds after each block (0 means no pause).
/// </summary>
public struct UPD_PACKAGE
{
    public UPD_PACKAGE(string name, uint size,uint delaytime)
    {
        UpdFileName = name;
        MaxPerBlockSize = size;
        delayms = delaytime;
    }

    public string UpdFileName;
    public uint MaxPerBlockSize;
    public uint delayms;
}
namespace FirmwareUpdate
{
    /// <summary>
    /// Carries the settings from Main into UpdateProcess. CheckArgument also writes argModelSkip
    /// back into it, and later steps read that value.
    /// </summary>
    public class UpdateArgs
    {
        public ResourceManager rm;
        public FormattedIO488 ioObj;
        public string[] args;
        public bool argModelSkip;
        public bool allowTCPIP;
        public string updModel;
        public string updSupportedModel;
        public UPD_PACKAGE upd_package;
        public string updToVersion;
        public int timeout;
        public Dictionary<string, int> updDelayIO;
        public bool allowTimeReport;
    }
    public class UpdateProcess
    {
        private class IDN_PARSE
        {
            public string idnFullStr;
            public string idnPersonaModel;
            public string idnActualModel;
            public string idnSerial;
            public string idnFwVersion;
        };
        /// <summary>
        /// Signature shared by every step and Fail handler; the returned PASS or FAIL picks the
        /// next entry in updProcessTable.
        /// </summary>
        private delegate int UPD_CURRENT_FUNC(UpdateArgs updArgs);
        private class UPD_NEXT_FUNC
        {
            public UPD_CURRENT_FUNC Pass;
            public UPD_CURRENT_FUNC Fail;
        }

        /// <summary>
        /// Maps each normal step to its successor on pass and on fail. Fail handlers and EndUpdate
        /// are not keys, so after any of them MoveNextUpdStep falls back to EndUpdate.
        /// </summary>
        Dictionary<UPD_CURRENT_FUNC, UPD_NEXT_FUNC> updProcessTable;
        UPD_CURRENT_FUNC updCurrFunc;

        private const int PASS = 0;
        private const int FAIL = 1;

        private const int LCD_UPDATE_NONE = 0;
        private const int LCD_UPDATE_TO_MAIN = 1;

        private const string modelChkSkip = "1";

        // VISA hardware interface type for TCPIP
        private const int HW_INTF_TCPIP = 6;

        private bool isUpdEnd;
        /// <summary>
        /// Set when the serial field of *IDN? reads UNKNOWN. It skips sending the recipe and ends
        /// the run after the transfer without the reboot wait or version check.
        /// </summary>
        private bool isUpdFromFailSafe;
        private bool allowTimeReport;
        private string startTime;
        private ResourceManager rm = new ResourceManager();
        private FormattedIO488 ioObj = new FormattedIO488();
        private IDN_PARSE idn_Str;
        /// <summary>
        /// Identity read again after the reboot; idn_Str holds the identity read before the update.
        /// </summary>
        private IDN_PARSE idn_UpdatedStr;
        private string scpiUpdModel;
        private string scpiUpdBlock;
        private string scpiUpdStart;
        private string scpiQueryFileExist;
        private string scpiUpdReset;

        // true = pass ; false = fail
        private bool updStatus = true;
        // default value is true
        private bool allowTCPIP = true;
        private int timeout = 5000;
        // forced update fw to avoid -254 error
        private bool isOverrideUpdRecipe = true;

        // Constructor
        public UpdateProcess(UpdateArgs args)
        {
            rm = args.rm;
            ioObj = args.ioObj;
            allowTCPIP = args.allowTCPIP;
            timeout = args.timeout;
            allowTimeReport = args.allowTimeReport;

            idn_Str = new IDN_PARSE();
            idn_UpdatedStr = new IDN_PARSE();

            // All update commands share this prefix; with updModel "11713E" the block command
            // becomes ":HIDD:K11713E:BLOCK".
            scpiUpdModel = ":HIDD:K" + args.updModel;
            scpiUpdBlock = scpiUpdModel + ":BLOCK";
            scpiUpdStart = scpiUpdModel + ":STAR";
            scpiQueryFileExist = scpiUpdModel + ":EXIS?";
            scpiUpdReset = scpiUpdModel + ":RES";

            // The machine always starts at CheckArgument; the table below fixes the rest of the
            // order.
            updCurrFunc = CheckArgument;
            updProcessTable = new Dictionary<UPD_CURRENT_FUNC, UPD_NEXT_FUNC>() {
                    { CheckArgument, new UPD_NEXT_FUNC {Pass = OpenIO, Fail = FailCheckArgument} },
                    { OpenIO, new UPD_NEXT_FUNC {Pass = GetIdnString, Fail = FailOpenIO} },
                    { GetIdnString, new UPD_NEXT_FUNC { Pass = CheckModelCompatibility, Fail = FailGetIdnString} },
                    { CheckModelCompatibility, new UPD_NEXT_FUNC {Pass = CheckFwVersionPrompt, Fail = FailCheckModelCompatibility} },
                    { CheckFwVersionPrompt, new UPD_NEXT_FUNC {Pass = OverrideUpdRecipe, Fail = FailCheckFwVersionPrompt} },
                    { OverrideUpdRecipe, new UPD_NEXT_FUNC {Pass = StartBinaryTransfer, Fail = FailOverrideUpdRecipe} },
                    { StartBinaryTransfer, new UPD_NEXT_FUNC {Pass = DelayOrEnd, Fail = FailStartBinaryTransfer} },
                    { DelayOrEnd, new UPD_NEXT_FUNC {Pass = CheckUpdatedIdn, Fail = FailDelayOrEnd} },
                    { CheckUpdatedIdn, new UPD_NEXT_FUNC {Pass = CloseIO, Fail = FailCheckUpdatedIdn} },
                    { CloseIO, new UPD_NEXT_FUNC { Pass = EndUpdate, Fail = EndUpdate} },
                };
        }
        public void MoveNextUpdStep(int status)
        {
            UPD_NEXT_FUNC step;
            // Steps missing from the table (Fail handlers, EndUpdate) resolve to EndUpdate, so the
            // run always reaches EndUpdate and the loop in ExecuteUpdate stops.
            if (!updProcessTable.TryGetValue(updCurrFunc, out step))
            {
                updCurrFunc = EndUpdate;
                return;
            }
            updCurrFunc = status == PASS ? step.Pass : step.Fail;
        }
        public int ExecuteUpdate(UpdateArgs updArgs)
        {
            while (!isUpdEnd)
            {
                // Runs until EndUpdate sets isUpdEnd. The return value is PASS in every case, so
                // the outcome is seen only in the console text. Exceptions from VISA or parsing
                // leave this loop and reach the caller.
                int ret = updCurrFunc(updArgs);
                MoveNextUpdStep(ret);
            }
            return PASS;
        }
        private int CheckArgument(UpdateArgs updArgs)
        {
            int ret = PASS;
            // Accepts one or two arguments. For example, "GPIB0::28::INSTR 1" passes and turns on
            // the model-check skip; any second argument other than "1" is ignored.
            if (updArgs.args.Length == 0 || updArgs.args.Length > 2)
            {
                ret = FAIL;
            }
            else if (updArgs.args.Length == 2 && String.Equals(updArgs.args[1], modelChkSkip))
            {
                updArgs.argModelSkip = true;
            }
            return ret;
        }
        private int FailCheckArgument(UpdateArgs updArgs)
        {
            updStatus = false;
            string loc = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            string processname = Path.GetFileName(loc);
            System.Console.WriteLine("Example: " + processname.ToLower() + " GPIB0::28::INSTR");
            return FAIL;
        }
        private int OpenIO(UpdateArgs updArgs)
        {
            int ret = PASS;
            // The first argument is the VISA resource string. The TCPIP prefix check is
            // case-sensitive.
            string strConnection = updArgs.args[0];
            
            if(strConnection.StartsWith("TCPIP") && !allowTCPIP)
            {
                ret = FAIL;
            }
            else
            {
                System.Console.WriteLine("Connecting to instrument (" + strConnection + ")"); 
                // Opens the session without locking; the timeout set next applies to every read
                // and write that follows.
                ioObj.IO = (IMessage)rm.Open(strConnection, AccessMode.NO_LOCK, 0, "");
                ioObj.IO.Timeout = timeout;
                if (IsTcpipSocketConnection())
                {
                    // On raw socket sessions, reads need the termination character to know where a
                    // response ends.
                    ioObj.IO.TerminationCharacterEnabled = true;
                }
            }
            return ret;
        }
        private int FailOpenIO(UpdateArgs updArgs)
        {
            updStatus = false;
            System.Console.WriteLine("Updating through LAN / TCPIP is not allowed.");
            return FAIL;
        }
        private bool IsTcpipSocketConnection()
        {
            bool ret = false;
            // True only for a TCPIP interface with a SOCKET session, not for other LAN session
            // types.
            if (ioObj.IO.HardwareInterfaceType == HW_INTF_TCPIP
                && ioObj.IO.SessionType == "SOCKET")    {
                ret = true;
            }
            return ret;
        }
        private int GetIdnString(UpdateArgs updArgs)
        {
            getIdnParseStr(idn_Str);
            // GetIdnString always returns PASS, so FailGetIdnString is never chosen; a malformed
            // response throws instead.
            isUpdFromFailSafe = String.Equals(idn_Str.idnSerial, "UNKNOWN");
            return PASS;
        }
        private int FailGetIdnString(UpdateArgs updArgs)
        {
            updStatus = false;
            return FAIL;
        }
        private void getIdnParseStr(IDN_PARSE idnStr)
        {
            // *CLS clears earlier status before the identity query. getIdnParseStr is used both
            // before the update and after the reboot.
            ioObj.WriteString("*CLS");
            ioObj.WriteString("*IDN?");
            idnStr.idnFullStr = ioObj.ReadString();
            // Drops the final character (the line feed). The remaining fields, split on commas,
            // give the model at index 1, the serial at 2 and the firmware version at 3.
            idnStr.idnFullStr = idnStr.idnFullStr.Substring(0, (idnStr.idnFullStr.Length) - 1);

            string[] strArr = (idnStr.idnFullStr).Split(',');

            idnStr.idnPersonaModel = strArr[1].Trim();
            idnStr.idnSerial = strArr[2].Trim();
            idnStr.idnFwVersion = strArr[3].Trim();

            ioObj.WriteString("SYST:PERS:MOD:DEF?");
            idnStr.idnActualModel = ioObj.ReadString();
            // mid index 1 for removal of LF and dquotes
            idnStr.idnActualModel = idnStr.idnActualModel.Substring(1, (idnStr.idnActualModel.Length) - 3);

            // debug print
            System.Console.WriteLine("*IDN? = " + idnStr.idnFullStr);
        }
        private int CheckModelCompatibility(UpdateArgs updArgs)
        {
            int ret = FAIL;
            // Compares against the model from SYST:PERS:MOD:DEF?, not the persona model in *IDN?.
            // The argument skip bypasses the check.
            if (updModelCompatibility(idn_Str.idnActualModel, updArgs.updSupportedModel)
                || updArgs.argModelSkip == true)
            {
                ret = PASS;
                // Sends the reset command with argument 0 before any transfer starts.
                resetUpdateSequence(scpiUpdReset + " " + LCD_UPDATE_NONE);
            }
            return ret;
        }
        private int FailCheckModelCompatibility(UpdateArgs updArgs)
        {
            updStatus = false;
            System.Console.WriteLine("Incompatible firmware update file.");
            System.Console.WriteLine("Firmware update software: " + updArgs.updSupportedModel);
            System.Console.WriteLine("Detected model          : " + idn_Str.idnActualModel);
            return FAIL;
        }
        private bool updModelCompatibility(string idnModel, string modStr)
        {
            // The supported list is comma-separated. A match must be exact and case-sensitive, so
            // "11713E" matches "11713E,11713F" but "11713e" does not.
            string[] ModelList = modStr.Split(',');
            bool matchModel = false;
            foreach (string model in ModelList)
            {
                if (String.Equals(idnModel, model))
                {
                    matchModel = true;
                }
            }
            return matchModel;
        }
        private int CheckFwVersionPrompt(UpdateArgs updArgs)
        {
            int ret = PASS;
            // Prefix test: the installed version "2.1-3.4-17" starts with the target "2.1-3.4", so
            // the prompt appears.
            bool promptFwUpdate = idn_Str.idnFwVersion.StartsWith(updArgs.updToVersion);

            if (promptFwUpdate == true)
            {
                System.Console.WriteLine("\nFirmware update version identical to current instrument.");
                System.Console.Write("Do you want to install the same firmware version? (y/n) : ");

                // Polls every 250 ms until a key is pressed; only Y or y continues, and any other
                // key ends the update as a failure.
                while (!Console.KeyAvailable)
                {
                    Thread.Sleep(250);
                }

                ConsoleKeyInfo cki = Console.ReadKey();
                Console.WriteLine();

                if (cki.Key == ConsoleKey.Y)
                {
                    ret = PASS;
                    // A deliberate reinstall keeps the full recipe, because trimming would remove
                    // the steps for parts already at the target version.
                    isOverrideUpdRecipe = false;
                }
                else
                {
                    ret = FAIL;
                }
            }
            
            return ret;
        }
        private int FailCheckFwVersionPrompt(UpdateArgs updArgs)
        {
            updStatus = false;
            System.Console.WriteLine("Firmware update will now exit.");
            return FAIL;
        }
        private int OverrideUpdRecipe(UpdateArgs updArgs)
        {
            // The recipe is sent only on a normal (not fail-safe) update that was not a confirmed
            // reinstall. It returns what sendInstallRecipe reports, or PASS when no recipe is sent.
            if (isOverrideUpdRecipe && !isUpdFromFailSafe)
            {
                XmlDocument doc = new XmlDocument();

                // prevent tempering of installation recipe: Install.xml
                readInstallRecipe(doc, "Install.xml");

                // parse fw version to remove specific recipe
                ParseFwVersionRemoveRecipe(updArgs, doc, idn_Str.idnFwVersion);

                byte[] xml = convertXmlToByte(doc);
                return sendInstallRecipe(doc, xml);
            }
            return PASS;
        }
        private int FailOverrideUpdRecipe(UpdateArgs updArgs)
        {
            updStatus = false;
            System.Console.WriteLine("Please restart firmware update.");
            System.Console.WriteLine("Firmware version not updated.");
            return FAIL;
        }
        private void ParseFwVersionRemoveRecipe(UpdateArgs updArgs, XmlDocument doc, string idnFwVerStr)
        {
            // 0 = nk
            // 1 = fpga
            Dictionary<int, string> stepFileDict = new Dictionary<int, string>()
            { { 0, "nk.hth" },
              { 1, "fpga.bit" }
            };

            // Splits both versions on '-' and compares them segment by segment. For installed
            // "2.1-3.0-7" against target "2.1-3.4", segment 0 matches, so the nk.hth step is
            // removed, while segment 1 differs and the fpga.bit step stays.
            string[] installedVerArr = idnFwVerStr.Split(new string[] { "-" }, StringSplitOptions.None);
            string[] updaterVerArr = updArgs.updToVersion.Split(new string[] { "-" }, StringSplitOptions.None);

            // index is parsed as the key
            foreach (KeyValuePair<int, string> kvp in stepFileDict)
            {
                if (installedVerArr[kvp.Key] == updaterVerArr[kvp.Key])
                {
                    removeInstallStep(doc, kvp.Value);
                } 
            }
            
        }

        private int sendInstallRecipe(XmlDocument doc, byte[] xmlByte)
        {
            int ret = PASS;
            string filePath = "\\Temp\\Install.xml";
            int offset = 0;
            int size = xmlByte.Length;
            // Builds the file transfer query with the target path, offset 0 and the byte count;
            // the IEEE block holding the XML follows the final comma.
            string sendCmd = "HIDD:FILE:TRAN? \"" + filePath + "\"," + offset + "," + size + ",";
            ioObj.WriteIEEEBlock(sendCmd, xmlByte, true);
            // The instrument answers with the number of bytes it stored; a count that differs from
            // the length sent gives FAIL.
            string sizeWritten = ioObj.ReadString();
            if(Convert.ToUInt32(sizeWritten) != size)
            {
                ret = FAIL;
            }
            return ret;
        }
        private void readInstallRecipe(XmlDocument doc, string xmlFile)
        {
            // Install.xml is loaded from the embedded resources, not from disk.
            StreamReader sr = new StreamReader(OpenStreamToEmbeddedImage(xmlFile));
            doc.LoadXml(sr.ReadToEnd());
            sr.Close();
        }
        private int removeInstallStep(XmlDocument doc, string removeStepFileName)
        {
            int ret = PASS;
            XmlNodeList installList = doc.GetElementsByTagName("installStep");
            for(int i = 0; i <installList.Count; i++)
            {
                // Matches an installStep whose first child node holds exactly the given file name,
                // and detaches that step from its parent.
                if(installList[i].ChildNodes[0].InnerText == removeStepFileName)
                {
                    installList[i].ParentNode.RemoveChild(installList[i]);
                    ret = FAIL;
                }
            }
            return ret;
        }
        private string convertXmlToString(XmlDocument doc)
        {
            string xmlstr = string.Empty;
            // Pretty-prints with two-space indentation; the result is then encoded as ASCII for
            // the transfer.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings() { Indent = true, IndentChars = "  " };

            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter xmlTextWriter = XmlWriter.Create(stringWriter, xmlWriterSettings))
                {
                    doc.WriteTo(xmlTextWriter);
                    xmlTextWriter.Flush();
                    xmlstr = stringWriter.GetStringBuilder().ToString();
                }
            }

            return xmlstr;
        }
        private byte[] convertXmlToByte(XmlDocument doc)
        {
            string sXML = convertXmlToString(doc);
            return System.Text.Encoding.ASCII.GetBytes(sXML);
        }
        private int StartBinaryTransfer(UpdateArgs updArgs)
        {
            int ret = FAIL;
            System.Console.WriteLine("\nFile transfer in progress ...");
            // Requires every block to be accepted and the EXIS? query to confirm the file before
            // the start command is sent.
            if (binarySplitTransfer(updArgs.upd_package, scpiUpdBlock)
                && queryUpdFileExist(scpiQueryFileExist))
            {
                if (updArgs.argModelSkip == false)
                {
                    ioObj.WriteString(scpiUpdStart, true);
                }
                else
                {
                    // The start command gets the argument 1 when the model check was skipped.
                    ioObj.WriteString(scpiUpdStart + " 1", true);
                }
                System.Console.WriteLine("Update in progress ...");
                ret = PASS;
            }
            return ret;
        }
        private int FailStartBinaryTransfer(UpdateArgs updArgs)
        {
            updStatus = false;
            // Sends the reset command with argument 1 when a transfer fails.
            resetUpdateSequence(scpiUpdReset + " " + LCD_UPDATE_TO_MAIN);
            System.Console.WriteLine("Please restart firmware update.");
            System.Console.WriteLine("Firmware transfer incomplete / error.");
            return FAIL;
        }
        private void resetUpdateSequence(string scpiToReset)
        {
            ioObj.WriteString(scpiToReset, true);
        }
        private bool binarySplitTransfer(UPD_PACKAGE pack, string scpiUpd)
        {
            // meas byte is 1
            int bytesize = 1;
            // Line-feed byte (10), checked at the end of each block on socket sessions.
            byte lineFeed = 10;

            bool ret = true;
            byte[] binarydata;
            BinaryReader br = new BinaryReader(OpenStreamToEmbeddedImage(pack.UpdFileName));

            int length = (int)br.BaseStream.Length;
            binarydata = br.ReadBytes(length);
            br.Close();

            if(allowTimeReport)
            {
                startTime = getTime();
            }

            //send 50000 byte per transfer. last is residue
            for (uint sendcnt = 0; sendcnt * pack.MaxPerBlockSize < binarydata.Length; sendcnt++)
            {
                // determine amount of byte to transfer, send 50000 byte per transfer. last is residue
                uint remainder = (uint)binarydata.Length - (pack.MaxPerBlockSize * sendcnt);
                uint binarylength = (remainder > pack.MaxPerBlockSize) ? pack.MaxPerBlockSize : remainder;
                uint partialIndex = (pack.MaxPerBlockSize * sendcnt);

                // length in bytes of the block index put before each block
                int blockIndexLength = Marshal.SizeOf(binarylength);
                // next three lines concats block index to byte[] partialstream
                byte[] blockIndex = BitConverter.GetBytes(sendcnt);
                // Each block is the 4-byte counter from BitConverter, in machine byte order,
                // followed by that block's slice of the package.
                byte[] partialstream = new byte[binarylength];
                Array.Copy(binarydata, partialIndex, partialstream, 0, binarylength);

                byte[] sendcmd2byte = blockIndex.Concat(partialstream).ToArray();

                ioObj.WriteIEEEBlock(scpiUpd, sendcmd2byte, true);

                // The last byte of the block sits at binarylength + 4 - 1. When it is a line feed
                // on a socket session, one more line-feed byte is written after the block.
                if(IsTcpipSocketConnection() && (sendcmd2byte[binarylength + blockIndexLength - bytesize] == lineFeed))
                {
                    byte[] data = new byte[bytesize];
                    data[0] = lineFeed;
                    ioObj.IO.Write(ref data, bytesize);
                }

                if (pack.delayms != 0)
                {
                    System.Threading.Thread.Sleep((int)pack.delayms);
                }

                // SYST:ERR? is checked after every block; the first reply that does not start with
                // "+0" stops the loop and fails the transfer.
                if (queryNoError() == false)
                {
                    ret = false;
                    break;
                }
            }
            if(allowTimeReport)
            {
                System.Console.WriteLine("Duration : " + getElapsedTime(startTime));
            }
            return ret;
        }
        private bool queryUpdFileExist(string scpiQuery)
        {
            ioObj.WriteString(scpiQuery, true);
            string rsltStr = ioObj.ReadString();
            // A reply starting with "+1" means the instrument holds the transferred file.
            return rsltStr.StartsWith("+1");
        }

        // retrieve fw installation instruction from modular project, separate by resources
        private Stream OpenStreamToEmbeddedImage(string embeddedImageName)
        {
            Assembly thisExe;
            thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            // The resource name is the prefix from GetCurrentNamespace, a dot, and then the file
            // name.
            return thisExe.GetManifestResourceStream(GetCurrentNamespace() + "." + embeddedImageName);
        }
        private string GetCurrentNamespace()
        {
            Assembly thisExe;
            thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            string assName = thisExe.ToString();
            // Takes the text before the first ", " in the assembly's full name, which is its
            // simple name. If no ", " is found, it returns an empty string.
            string[] assParts = assName.Split(new string[] { ", " }, StringSplitOptions.None);

            if (assParts.Length > 1)
            {
                return assParts[0];
            }

            return String.Empty;
        }
        private bool queryNoError()
        {
            ioObj.WriteString("SYST:ERR?", true);
            var ret = ioObj.ReadString();
            return ret.StartsWith("+0");
        }
        private int DelayOrEnd(UpdateArgs updArgs)
        {
            int ret = PASS;
            // The interface name is read before CloseIO, because it selects the reboot wait in
            // DelayUpdate.
            string visaType = ioObj.IO.HardwareInterfaceName;
            CloseIO(updArgs);

            if (isUpdFromFailSafe)
            {
                // The fail-safe path ends here through FailDelayOrEnd, which reports PASS and
                // skips the version check.
                ret = FAIL;
            }
            else
            {
                // os delay
                DelayUpdate(updArgs.updDelayIO, visaType);
            }
            
            return ret;
        }
        private int FailDelayOrEnd(UpdateArgs updArgs)
        {
            updStatus = true;
            System.Console.WriteLine("Instrument will reboot after firmware update completes.");
            return FAIL;
        }
        private void DelayUpdate(Dictionary<string, int> lookupDelay, string visaType)
        {
            // Looks up the wait by interface name; names missing from the table wait 60000 ms.
            int delay = (lookupDelay.ContainsKey(visaType))
                ? lookupDelay[visaType] : 60000;
            System.Threading.Thread.Sleep(delay);
        }
        private int CheckUpdatedIdn(UpdateArgs updArgs)
        {
            int ret = FAIL;
            // Reopens the session with the same resource string, since DelayOrEnd closed it before
            // the wait.
            OpenIO(updArgs);
            getIdnParseStr(idn_UpdatedStr);

            // strip build string from firmware version
            string updatedFwVersion = idn_UpdatedStr.idnFwVersion;
            // Strips everything from the last '-' onward, so "2.1-3.4-17" becomes "2.1-3.4", which
            // is then compared exactly with the target.
            string updatedVersion = updatedFwVersion.Substring(0, updatedFwVersion.LastIndexOf("-"));

            if (String.Equals(updatedVersion, updArgs.updToVersion))
            {
                ret = PASS;
            }
            return ret;
        }
        private int FailCheckUpdatedIdn(UpdateArgs updArgs)
        {
            updStatus = false;
            System.Console.WriteLine("Please restart firmware update.");
            System.Console.WriteLine("Firmware version not updated.");
            return FAIL;
        }
        private int CloseIO(UpdateArgs updArgs)
        {
            if (ioObj.IO != null)
            {
                try
                {
                    // Close errors are swallowed so that CloseIO always returns PASS. The table
                    // sends both outcomes to EndUpdate.
                    ioObj.IO.Close();
                }
                catch
                {
                }
            }
            return PASS;
        }
        private int EndUpdate(UpdateArgs updArgs)
        {
            // Setting isUpdEnd stops the loop in ExecuteUpdate after this step returns.
            isUpdEnd = true;
            string boolStrResult = (updStatus) ? "PASS.\n" : "FAIL!\n";
            System.Console.WriteLine("\nUpdate Status : " + boolStrResult);
            return PASS;
        }
        private string getTime()
        {
            string startTime = DateTime.Now.TimeOfDay.ToString();
            // Cuts the last four characters of the time of day, so "14:03:07.1234567" becomes
            // "14:03:07.123".
            startTime = startTime.Remove(startTime.Length - 4);
            return startTime;
        }
        private string getElapsedTime(string startTime)
        {
            DateTime startDate = DateTime.Parse(startTime);
            DateTime endDate = DateTime.Parse(getTime());
            // Parses both trimmed times and subtracts them, then trims the TimeSpan text the same
            // way as getTime.
            string durationTime = endDate.Subtract(startDate).ToString();
            durationTime = durationTime.Remove(durationTime.Length - 4);
            return durationTime;
        }
    }
}
