/*
 * Runs the built test program under mono as a separate process, captures its standard output and
 * checks the printed messages and the files it leaves behind. Run starts the process, waits for it
 * and returns the output. One test serves a stub listener from ClientTests on port 3333 for a full
 * session, and the other runs with no listener to see the connection error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using CPhyScopeDecoderRPC;
using Xunit;

namespace CPhyScopeDecoderRPC.Tests
{
    /// <summary>
    /// The program under Mono, as a user starts it. It always dials port 3333, so the tests of this
    /// class run one after the other.
    /// </summary>
    public class ProgramTests
    {
        private static string Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "CPhyScopeDecoderRPCTest.exe"));
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Closing standard input at once means any read the program makes sees end of
                // input instead of waiting on the test.
                process.StandardInput.Close();
                // The read starts before the wait, so a full output pipe cannot stall the child
                // while WaitForExit blocks.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // A run over 60000 ms is killed, so a hung program cannot hang the test run.
                if (!process.WaitForExit(60000))
                    process.Kill();
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        [Fact]
        public void DrivesAWholeSessionAgainstTheStandIn()
        {
            // Old outputs are deleted first, so the later File.Exists checks prove this run wrote
            // them.
            string[] files = { "frame1.bmp", "frame1.csv", "test.cfg", "test.trc" };
            foreach (string file in files)
                File.Delete(Path.Combine(AppContext.BaseDirectory, file));
            // Stopping the listener in finally frees port 3333 even when Run throws.
            TcpListener listener = ClientTests.StartStub(3333);
            string output;
            try
            {
                output = Run();
            }
            finally
            {
                listener.Stop();
            }

            // Splitting on '\n' and trimming '\r' copes with either line ending, and Assert.Single
            // then demands each message exactly once as a whole line.
            string[] lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            foreach (string line in new string[] { "Successful.", "Waiting for scope acquisition...",
                "Acquisition complete.  Uploading data from scope...", "Upload complete. Waiting for disassembly...",
                "Done.", "Frame 1 dimensions are 64 by 48", "(press key to exit)" })
                Assert.Single(lines, line);
            Assert.DoesNotContain("Error", output);
            foreach (string file in files)
                Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, file)), file);
            // The custom commands' arrays were sent, so the saved config holds them.
            Assert.Contains(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "test.cfg")),
                l => l.StartsWith(CPSDRPC.CS_SET_REAL64 + " "));
        }

        [Fact]
        public void ReportsTheConnectionErrorWithNoDecoder()
        {
            // No listener is started, so the program must fail to connect, yet Run still requires
            // exit code 0.
            string output = Run();
            Assert.Contains("Error -1 connecting to CPhyScopeDecoder", output);
            Assert.Contains("(press key to exit)", output);
            Assert.DoesNotContain("Successful.", output);
        }
    }
}
