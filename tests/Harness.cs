using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the tests share: the one UI thread (as Program runs it), the controller stand-in and
    /// socat processes, and waiting for a condition.
    /// </summary>
    public static class Harness
    {
        private static Form host;

        public static string Repo(string path)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, path);
        }

        /// <summary>Runs f on the UI thread, which pumps messages as Application.Run does.</summary>
        public static T Ui<T>(Func<T> f)
        {
            if (host == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread t = new Thread(() =>
                {
                    host = new Form();
                    host.Load += (s, e) => { host.Hide(); ready.Set(); };
                    Application.Run(host);
                });
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.WaitOne();
                // Under Mono the first Invoke from another thread, made before the UI thread had
                // built a menu row, was seen to be lost: one is built here first.
                Thread warm = new Thread(() => host.Invoke(new Action(() => new VirtualHMI.TextItem("", 1).Dispose())));
                warm.Start();
                warm.Join();
            }
            return (T)host.Invoke(f);
        }

        public static void Ui(Action a)
        {
            Ui<object>(() => { a(); return null; });
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>Waits up to seconds for the condition.</summary>
        public static bool Wait(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>Starts a stand-in (stubs/device) or socat; dispose stops it.</summary>
        public static Process Start(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            if (file == "python3")
                Assert.Equal("ready", p.StandardOutput.ReadLine());
            else
                Thread.Sleep(300);
            return p;
        }

        public static Process Device(string args)
        {
            return Start("python3", Repo("stubs/device/device.py") + " " + args);
        }

        public static void Stop(Process p)
        {
            if (!p.HasExited)
                p.Kill();
            p.WaitForExit();
        }
    }
}
