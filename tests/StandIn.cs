/*
 * Starts a Python script for one test, takes the first line it prints as the serial port name, and
 * collects every later line in the background. Answered polls those lines for a command and its
 * reply, and Dispose ends the process. Test parallelization is turned off for the assembly, so the
 * scripts run one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenSerial.Tests
{
    // Runs stubs/btmodule.py for one test and keeps the lines it prints.
    sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        public readonly string Port;

        public StandIn(string arguments)
        {
            // The path climbs four folders from the test output directory to reach the script.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/btmodule.py");
            process = Process.Start(new ProcessStartInfo("python3", script + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the script prints its first line.
            Port = process.StandardOutput.ReadLine();
            // Later lines are added under lock because Answered reads the list from the test
            // thread.
            Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (lines) lines.Add(line);
            });
        }

        // True once the stand-in has printed that it took the command and gave this answer to it.
        public bool Answered(string command, string answer)
        {
            // Polls up to 20 times, 50 ms apart, which is about one second.
            for (int wait = 0; wait < 20; wait++, Thread.Sleep(50))
                lock (lines)
                {
                    int i = lines.IndexOf("> " + command);
                    // Only the first matching command counts, and if its reply has not been
                    // printed yet, the loop keeps waiting.
                    if (i >= 0 && i + 1 < lines.Count)
                        return lines[i + 1] == "< " + answer;
                }
            return false;
        }

        // Runs the action while a timer on this thread closes the message boxes that it opens.
        public static void DismissingMessageBoxes(Action action)
        {
            // Forms already open, such as a window under test, are left alone.
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            // A Forms timer ticks on this thread's message loop, which keeps running while a modal
            // box is shown.
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Except(before).ToArray())
                        form.Close();
                };
                timer.Start();
                action();
            }
        }

        public void Dispose()
        {
            process.Kill();
            // Waits for the exit so that the next test's script starts only after this one has
            // ended.
            process.WaitForExit();
        }
    }
}
