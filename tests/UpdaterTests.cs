using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Ivi.Visa.Interop;
using Xunit;

namespace FirmwareUpdate.Tests
{
    // Runs the updater against the instrument stand-in (stubs/Instrument) on a free loopback port.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Its entry point runs Program.Main, and its file location both launches it in a terminal
        /// and supplies the ProductVersion used as the target version.
        /// </summary>
        static readonly Assembly updater = typeof(UpdateProcess).Assembly;
        Process instrument;
        int port;

        string Socket => "TCPIP0::127.0.0.1::" + port + "::SOCKET";

        void StartInstrument(params string[] options)
        {
            // Standard output is redirected so the port line and, later, the command log can be
            // read from it.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Instrument.dll"));
            start.ArgumentList.Add("0");
            options.ToList().ForEach(start.ArgumentList.Add);
            instrument = Process.Start(start);
            string listening = instrument.StandardOutput.ReadLine();
            port = int.Parse(listening.Substring(listening.LastIndexOf(':') + 1));
        }

        // Waits until the stand-in has served every earlier connection, stops it and returns what it printed.
        string StopInstrument()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes("*IDN?\n"));
                new StreamReader(client.GetStream()).ReadLine();
            }
            // After the kill the output pipe ends, so ReadToEnd returns the whole log instead of
            // waiting.
            instrument.Kill();
            return instrument.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            if (instrument != null && !instrument.HasExited)
            {
                instrument.Kill();
            }
        }

        static string Capture(Action run)
        {
            // Console.Out is restored in the finally block so later tests print normally; if run
            // throws, the exception propagates and nothing is returned.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Program.Main with its fixed settings; the session that a failed run leaves open is closed
        // as the end of the process would.
        static string RunMain(params string[] args)
        {
            string output = Capture(() => updater.EntryPoint.Invoke(null, new object[] { args }));
            FormattedIO488 io = (FormattedIO488)updater.EntryPoint.DeclaringType
                .GetField("ioObj", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // IO is null when Main never opened a session, as in the argument check.
            io.IO?.Close();
            return output;
        }

        // UpdateProcess with UpdateArgs built as Main builds them, but with no reboot wait.
        static string RunUpdate(Action<UpdateArgs> change, params string[] args)
        {
            UpdateArgs updArgs = new UpdateArgs()
            {
                rm = new ResourceManager(),
                ioObj = new FormattedIO488(),
                args = args,
                allowTCPIP = true,
                upd_package = new UPD_PACKAGE("updPackage.UPD", 50000, 0),
                updModel = "11713E",
                updSupportedModel = "11713E",
                updToVersion = FileVersionInfo.GetVersionInfo(updater.Location).ProductVersion,
                updDelayIO = new Dictionary<string, int>() { { "TCPIP", 0 } },
                timeout = 5000
            };
            // Applied after the defaults, so a test overrides only what it names; null keeps them
            // all.
            change?.Invoke(updArgs);
            string output = Capture(() => new UpdateProcess(updArgs).ExecuteUpdate(updArgs));
            updArgs.ioObj.IO?.Close();
            return output;
        }

        /// <summary>
        /// Escaping is needed because parts such as "*IDN? =" hold regex metacharacters.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void ArgumentCheckShowsExample()
        {
            // Both no arguments and three arguments must fail the argument check.
            foreach (string[] args in new[] { new string[0], new[] { "GPIB0::28::INSTR", "1", "2" } })
            {
                string output = RunMain(args);
                Assert.Contains("Example: firmwareupdate.dll GPIB0::28::INSTR", output);
                Assert.Contains("Update Status : FAIL!", output);
            }
        }

        [Fact]
        public void TcpipRefusedWhenNotAllowed()
        {
            string output = RunUpdate(a => a.allowTCPIP = false, "TCPIP0::127.0.0.1::5025::SOCKET");
            Assert.Contains("Updating through LAN / TCPIP is not allowed.", output);
            Assert.DoesNotContain("Connecting", output);
            Assert.Contains("Update Status : FAIL!", output);
        }

        [Fact]
        public void ModelCheckRefusesOtherModelUnlessSkipped()
        {
            // The --updated version is one that the version check accepts, as the transfer test
            // shows; the extra "1" argument is what lets the other model through.
            StartInstrument("--model", "N1913A", "--updated", "2.1-3.4-17");
            Assert.Contains("Update Status : PASS.", RunUpdate(null, Socket, "1"));
            string output = RunMain(Socket);
            Assert.Contains("Incompatible firmware update file.", output);
            Assert.Contains("Detected model          : N1913A", output);
            Assert.Contains("Update Status : FAIL!", output);
            string received = StopInstrument();
            Assert.Contains("> :HIDD:K11713E:STAR 1\n", received);
            // Only the run with "1" started an update; the refused run never reached :STAR.
            Assert.Equal(1, Count(received, ":STAR"));
        }

        // The prompt reads a key from a terminal: the program runs in a pseudo-terminal made by script.
        Process RunInTerminal(string key)
        {
            // script -q runs quietly, -e returns the child's exit code, -c gives the command, and
            // /dev/null discards the typescript.
            ProcessStartInfo start = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add("-qec");
            start.ArgumentList.Add("dotnet '" + updater.Location + "' " + Socket);
            start.ArgumentList.Add("/dev/null");
            Process run = Process.Start(start);
            // The key is written before the prompt appears; the terminal holds it until the
            // program reads a key.
            run.StandardInput.Write(key);
            run.StandardInput.Flush();
            return run;
        }

        [Fact]
        public void SameVersionPromptsBeforeReinstall()
        {
            StartInstrument("--firmware", "2.1-3.4-9");
            string output = RunInTerminal("n").StandardOutput.ReadToEnd();
            Assert.Contains("Do you want to install the same firmware version? (y/n) : ", output);
            Assert.Contains("Firmware update will now exit.", output);
            Assert.DoesNotContain("File transfer", output);

            // After y the program goes on to the transfer and then waits for the reboot: stop it there.
            using (Process run = RunInTerminal("y"))
            {
                string line;
                while ((line = run.StandardOutput.ReadLine()) != null && !line.Contains("Update in progress ..."))
                {
                }
                Assert.NotNull(line);
                // Kill(true) ends the whole tree, both script and the dotnet process under it.
                run.Kill(true);
            }
            string received = StopInstrument();
            Assert.Contains("> :HIDD:K11713E:STAR\n", received);
            // Both runs skip the recipe transfer; only the y run sent :STAR.
            Assert.DoesNotContain("HIDD:FILE:TRAN?", received);
        }

        [Theory]
        [InlineData("2.1-3.0-7", "fpga.bit", "nk.hth")]
        [InlineData("2.0-3.4-7", "nk.hth", "fpga.bit")]
        public void RecipeLeavesOutPartsAtTarget(string installed, string kept, string leftOut)
        {
            // In the first row the installed version shares its first field 2.1 with --updated,
            // and nk.hth must be left out; in the second it shares the middle field 3.4, and
            // fpga.bit must be.
            StartInstrument("--firmware", installed, "--updated", "2.1-3.4-17");
            Assert.Contains("Update Status : PASS.", RunUpdate(null, Socket));
            string received = StopInstrument();
            Assert.Contains("Stored \\Temp\\Install.xml:", received);
            Assert.Contains("<file>" + kept + "</file>", received);
            Assert.DoesNotContain(leftOut, received);
        }

        [Fact]
        public void ShortStoredRecipeFailsBeforeTransfer()
        {
            StartInstrument("--capacity", "50");
            string output = RunMain(Socket);
            Assert.Contains("Please restart firmware update.\nFirmware version not updated.", output);
            Assert.Contains("Update Status : FAIL!", output);
            Assert.DoesNotContain(":BLOCK", StopInstrument());
        }

        [Theory]
        [InlineData("2.1-3.4-17", "Update Status : PASS.")]
        [InlineData("2.1-3.3-17", "Firmware version not updated.")]
        public void TransferInNumberedBlocksThenCheckVersion(string updated, string outcome)
        {
            StartInstrument("--updated", updated);
            string output = RunUpdate(a =>
            {
                // With 100 here the blocks carry 100, 100, 100 and 95 bytes, which with their
                // numbers gives 104, 104, 104 and 99.
                a.upd_package = new UPD_PACKAGE("updPackage.UPD", 100, 0);
                // Makes the updater print the Duration line checked below.
                a.allowTimeReport = true;
            }, Socket);
            Assert.Matches(@"Duration : \d\d:\d\d:\d\d", output);
            Assert.Contains("*IDN? = STAND-IN,11713E,MY00000001," + updated, output);
            Assert.Contains(outcome, output);
            string received = StopInstrument();
            // the placeholder package of 395 bytes goes in 4 blocks, each with its 4-byte number
            Assert.Equal(3, Count(received, ":BLOCK <block of 104 bytes>"));
            Assert.Equal(1, Count(received, ":BLOCK <block of 99 bytes>"));
            Assert.Contains("Rebooted with firmware " + updated, received);
        }

        [Fact]
        public void BlockErrorResetsAndFails()
        {
            StartInstrument("--capacity", "300");
            string output = RunUpdate(a => a.upd_package = new UPD_PACKAGE("updPackage.UPD", 100, 0), Socket);
            Assert.Contains("Firmware transfer incomplete / error.", output);
            Assert.Contains("Update Status : FAIL!", output);
            string received = StopInstrument();
            // All four blocks are sent before the error is read back.
            Assert.Equal(4, Count(received, ":BLOCK"));
            Assert.Contains("> :HIDD:K11713E:RES 1\n", received);
            Assert.DoesNotContain(":STAR", received);
        }

        [Fact]
        public void FailSafeTransfersWithoutRecipeOrVersionCheck()
        {
            // Serial UNKNOWN sends the updater down its fail-safe path.
            StartInstrument("--serial", "UNKNOWN");
            // A GPIB resource has no bus here, so the VISA stub connects to this address; it is
            // cleared right after because the setting is process-wide.
            Environment.SetEnvironmentVariable("VISA_STUB_ADDRESS", "127.0.0.1:" + port);
            string output = RunMain("GPIB0::28::INSTR");
            Environment.SetEnvironmentVariable("VISA_STUB_ADDRESS", null);
            Assert.Contains("Instrument will reboot after firmware update completes.", output);
            Assert.Contains("Update Status : PASS.", output);
            // Only one identity query is printed, so there is no version check after the reboot.
            Assert.Equal(1, Count(output, "*IDN? ="));
            string received = StopInstrument();
            Assert.DoesNotContain("HIDD:FILE:TRAN?", received);
            Assert.Contains("> :HIDD:K11713E:STAR\n", received);
        }

        [Fact]
        public void ErrorsAreSplitIntoVisaAndProgramErrors()
        {
            // A firmware version of another form must surface as a PROGRAM error.
            StartInstrument("--firmware", "A.01.02");
            Assert.Contains("PROGRAM Error: Index was outside the bounds of the array.", RunMain(Socket));
            StopInstrument();
            string output = RunMain(Socket);
            Assert.Contains("Update Status : FAIL!\nVISA Error", output);
        }
    }
}
