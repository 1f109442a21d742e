/*
 * Provides the test doubles for the updater tests. Cable links two pseudo-terminals through socat
 * and can start a device program under Mono on the far end. RecordingGui implements every GUI
 * interface and records each callback. A test opens the code under test on HostEnd, reads the
 * device program's stdout and stderr through Output or waitFor, and disposes the Cable to end both
 * processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CALVABEX.Messaging;
using CALVABEX.Microprocessor;
using CALVABEX.UpdaterLib;
using Xunit;

// The updater's factory, the USB bus variable and the device singletons are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALVABEX.Tests
{
    /// <summary>
    /// A socat cable with a device stand-in, if one is named, on its far end; HostEnd is the line
    /// for the code under test.
    /// </summary>
    public sealed class Cable : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private Process socat;
        private Process device;
        /// <summary>
        /// Filled from the stdout and stderr event threads, so every access locks on the list.
        /// </summary>
        private List<string> output = new List<string>();

        public string HostEnd { get; private set; }

        public string DeviceEnd { get; private set; }

        public Cable(params string[] deviceArguments)
        {
            string name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            HostEnd = name + "A";
            DeviceEnd = name + "B";
            // raw,echo=0 passes bytes unchanged and unechoed, and link makes socat create symlinks
            // at the two temporary names.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + HostEnd + " pty,raw,echo=0,link=" + name + "B") { UseShellExecute = false });
            // Waits up to 100 × 20 ms = 2 s for both links to appear, and goes on even if they
            // never do.
            for (int i = 0; i < 100 && !(File.Exists(HostEnd) && File.Exists(name + "B")); i++)
            {
                Thread.Sleep(20);
            }
            if (deviceArguments.Length > 0)
            {
                // The arguments become program name, device end, then the rest; for
                // Cable("renesas", "4C01", "LunaBasic") that is renesas <name>B 4C01 LunaBasic.
                device = start(deviceArguments[0] + " " + name + "B " + string.Join(" ", deviceArguments.Skip(1)));
                // Blocks until the program reports that it is answering, or for up to 10 s.
                waitFor("answering on");
            }
        }

        private Process start(string arguments)
        {
            Process process = new Process { StartInfo = new ProcessStartInfo("mono", Path.Combine(Folder, "Devices.exe") + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// The device's lines so far, once one contains text (or after 10 s).
        /// </summary>
        public string[] waitFor(string text)
        {
            // 500 polls of 20 ms give the 10 s limit, and the lines are returned whether or not
            // the text appeared.
            for (int i = 0; i < 500 && !Output.Any(line => line.Contains(text)); i++)
            {
                Thread.Sleep(20);
            }
            return Output;
        }

        public string[] Output
        {
            // The copy is taken under the lock, so callers can enumerate it while output keeps
            // arriving.
            get { lock (output) return output.ToArray(); }
        }

        public void Dispose()
        {
            if (device != null && !device.HasExited)
            {
                // The device program may have exited on its own, and Kill on an exited process
                // throws, so only a running one is killed.
                device.Kill();
            }
            socat.Kill();
            // Waits for socat to exit before Dispose returns.
            socat.WaitForExit();
        }
    }

    /// <summary>
    /// A GUI for every library: Invoke calls the delegate, and the calls are recorded.
    /// </summary>
    public class RecordingGui : IUpdaterGUI, CommandGuiSync, BSRGui
    {
        public List<int> Progress = new List<int>();
        public List<string> Messages = new List<string>();
        public List<string[]> Information = new List<string[]>();
        public List<BSRData> BsrData = new List<BSRData>();
        public bool? Successful;
        public string FinishMessage;
        public List<Message> Finished = new List<Message>();
        public List<Message> Errors = new List<Message>();
        public ManualResetEvent Done = new ManualResetEvent(false);

        /// <summary>
        /// Reporting that no invoke is needed lets callers run the handlers directly on their own
        /// thread.
        /// </summary>
        public bool InvokeRequired { get { return false; } }

        public object Invoke(Delegate method, object[] args)
        {
            // Runs the delegate synchronously on the calling thread and returns its result.
            return method.DynamicInvoke(args);
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            // Only synchronous calls through Invoke are supported.
            throw new NotSupportedException();
        }

        public object EndInvoke(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public void setProgressbar(int percent)
        {
            Progress.Add(percent);
        }

        public void writeMessage(string userMessage, string expertMessage)
        {
            Messages.Add(userMessage + "\n" + expertMessage);
        }

        /// <summary>
        /// Keeps only the last outcome; Successful stays null until a library calls this.
        /// </summary>
        public void finishHandler(bool successful, string message)
        {
            Successful = successful;
            FinishMessage = message;
        }

        public void informationReceived(string[] information)
        {
            Information.Add(information);
        }

        public void errorHandler(Message m)
        {
            Errors.Add(m);
            // Both the error and finish paths set Done, so a waiter wakes on either.
            Done.Set();
        }

        public void finishHandler(Message m)
        {
            Finished.Add(m);
            Done.Set();
        }

        public void finishCommandHandler(Message message)
        {
            // Command callbacks share the Finished and Errors lists with the plain handlers.
            finishHandler(message);
        }

        public void errorCommandHandler(Message message)
        {
            errorHandler(message);
        }

        public void bsrdataHandler(BSRData bsrData)
        {
            BsrData.Add(bsrData);
        }
    }
}
