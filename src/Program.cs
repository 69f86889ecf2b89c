/*
 * Sets the fixed update settings and starts the update. These are the target model and supported
 * list, the target version from the assembly's product version, the embedded package and its block
 * size, and the reboot wait for each VISA interface. It places them in UpdateArgs, builds
 * UpdateProcess and runs ExecuteUpdate. Any exception is reported as a FAIL status, split into
 * VISA errors and program errors.
 */
using Ivi.Visa.Interop;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Reflection;

namespace FirmwareUpdate
{
    class Program
    {
        static ResourceManager rm = new ResourceManager();
        static FormattedIO488 ioObj = new FormattedIO488();
        static int timeout = 5000;

        // if false, disable TCPIP connection within the update processs
        static bool allowTCPIP = true;

        // display elapsed time
        static bool allowTimeReport = false;
        static void Main(string[] args)
        {
            // unique model name for fw install / model check only
            string modelNameForFwInstall = "11713E";

            // assigned in application, string of 2 integer delimited by dot
            // extracted from standalone nk.hth and fpga.bit 
            string fwToInstall = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            // optional parameter to skip model check, currently does not work for zzz
            bool updModelSkip = false;
            // Reboot waits in milliseconds, keyed by VISA interface name; interfaces not listed
            // wait 60000 ms.
            Dictionary<string, int> delayBasedOnVisa = new Dictionary<string, int>()
            { { "USB", 40000 },     // typical: 28.462
              { "GPIB", 40000 },    // typical: 33.225
              { "TCPIP", 60000 }    // typical: 57.780
            };

            string updFile = @"updPackage.UPD";
            // The package is sent in blocks of at most 50000 bytes, with no pause between blocks.
            uint updMaxPerBlock = 50000;
            uint updDelayms = 0;
            UPD_PACKAGE updPackage = new UPD_PACKAGE(updFile, updMaxPerBlock, updDelayms);

            UpdateArgs updArgs = new UpdateArgs()
            {
                rm = rm,
                ioObj = ioObj,
                args = args,
                argModelSkip = updModelSkip,
                allowTCPIP = allowTCPIP,
                allowTimeReport = allowTimeReport,
                upd_package = updPackage,
                updModel = modelNameForFwInstall,
                updSupportedModel = "11713E",
                updToVersion = fwToInstall,
                updDelayIO = delayBasedOnVisa,
                timeout = timeout
            };

            try
            {
                UpdateProcess updProcess = new UpdateProcess(updArgs);
                updProcess.ExecuteUpdate(updArgs);
            }
            catch (Exception e)
            {
                // Decides whether the method that threw belongs to the VISA ResourceManager or
                // FormattedIO488 type. If so, the failure is shown as a VISA error without its
                // message; otherwise the exception message is printed.
                if (e.TargetSite.ReflectedType.IsInstanceOfType(rm) || e.TargetSite.ReflectedType.IsInstanceOfType(ioObj))
                {
                    Console.WriteLine("\nUpdate Status : FAIL!");
                    Console.WriteLine("VISA Error\n");
                }
                else
                {
                    Console.WriteLine("\nUpdate Status : FAIL!");
                    Console.WriteLine("PROGRAM Error: " + e.Message + "\n");
                }
            }
        }
    }
}
