using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tmTrigger.Tests
{
    /// <summary>
    /// Each test runs Form1 in a working folder of its own that holds a todo.xml and copies of the
    /// stand-in's app host, one for each program, found by Mono under the copy's name.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The whole build folder is copied, not just the exe, so each copy has the files it runs
        /// with.
        /// </summary>
        static readonly string Stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/tmRest/bin/Debug/net10.0"));
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// Dispose kills every name listed here. tmRest is listed from the start because Form1
        /// starts it even when Setup names no programs.
        /// </summary>
        readonly List<string> names = new List<string> { "tmRest" };
        Form1 form;

        void Setup(string items, params string[] programs)
        {
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Stub))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            foreach (string name in programs)
                File.Copy(Exe("tmRest"), Exe(name));
            names.AddRange(programs);
            File.WriteAllText(Path.Combine(dir, "todo.xml"), "<todo>" + items + "</todo>");
            Directory.SetCurrentDirectory(dir);
        }

        string Exe(string name) => Path.Combine(dir, name + ".exe");

        /// <summary>
        /// start and end are objects, so a test can put a non-number such as noon into an hour.
        /// </summary>
        string Item(string name, object start, object end) =>
            $"<item ProgramPath=\"{Exe(name)}\" ProgramName=\"{name}\" StartTime=\"{start}\" EndTime=\"{end}\" />";

        /// <summary>
        /// The returned id lets a test tell the process it started from one that Form1 starts later
        /// under the same name.
        /// </summary>
        int Start(string name) => Process.Start(Exe(name)).Id;

        static int[] Ids(string name) => Process.GetProcessesByName(name).Select(p => p.Id).ToArray();

        void Open()
        {
            form = new Form1();
            form.Show();
        }

        // A pass that runs before the handle exists skips its starts, so the deadline covers the next one.
        static void WaitFor(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(70);
            while (!done() && DateTime.Now < deadline)
            {
                // DoEvents runs the form's queued messages on this test thread, which a plain
                // sleep would not do.
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // The condition is checked once more, so a timeout fails the test instead of passing.
            Assert.True(done());
        }

        public void Dispose()
        {
            form?.Dispose();
            foreach (string name in names)
                foreach (Process p in Process.GetProcessesByName(name))
                    p.Kill();
            // The previous folder is made current again first, because a folder in use as the
            // working directory cannot be deleted.
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartEndsTmRestAndRunsEachProgramByItsHours()
        {
            // At hour 23, inside covers 23 to 0 and outside covers 0 to 1, so only inside holds
            // the current hour.
            int h = DateTime.Now.Hour;
            Setup(Item("inside", h, (h + 1) % 24) + "<!-- a comment is no item -->" + Item("outside", (h + 1) % 24, (h + 2) % 24), "inside", "outside");
            Start("tmRest");
            Start("outside");
            Open();
            WaitFor(() => Ids("tmRest").Length == 0 && Ids("outside").Length == 0 && Ids("inside").Length == 1);
        }

        [Fact]
        public void EqualHoursRestartTheProgram()
        {
            // Equal hours give the same result at any hour: the running copy is ended and a new
            // one is started.
            Setup(Item("restarted", 5, 5), "restarted");
            int first = Start("restarted");
            Open();
            WaitFor(() => !Ids("restarted").Contains(first) && Ids("restarted").Length == 1);
        }

        [Fact]
        public void HandsOverToTmRestAndClosesWhenTheLoopEndsEarly()
        {
            Setup("");
            Open();
            MethodInfo doWork = typeof(Form1).GetMethod("bw_DoWork", BindingFlags.NonPublic | BindingFlags.Instance);
            // bw_DoWork runs on its own thread with null sender and arguments. The interrupt, sent
            // before the thread blocks, stays pending and throws at its first sleep or wait, which
            // ends the loop early.
            Thread worker = new Thread(() => doWork.Invoke(form, new object[] { null, null }));
            worker.Start();
            worker.Interrupt();
            WaitFor(() => form.IsDisposed && Ids("tmRest").Length == 1);
        }

        [Fact]
        public void SchedulingRules()
        {
            int h = DateTime.Now.Hour;
            // With h at 10, wrapOutside runs from 11 through midnight to 10 and leaves out 10,
            // while wrapInside runs from 10 to 9 and includes 10. The start of notANumber is not
            // an hour at all.
            Setup(Item("running", h, (h + 1) % 24)
                + Item("notANumber", "noon", h)
                + Item("HLB Malaysia", (h + 1) % 24, (h + 2) % 24)
                + Item("wrapOutside", (h + 1) % 24, h)
                + Item("wrapInside", h, (h + 23) % 24),
                "running", "notANumber", "HLB Malaysia", "wrapOutside", "wrapInside", "mshta");
            int running = Start("running");
            int skipped = Start("notANumber");
            // This copy has no item in the schedule, yet the wait below expects Form1 to end it.
            Start("mshta");
            Start("wrapOutside");
            Open();
            // Start hours above end hours wrap past midnight, outside and inside.
            WaitFor(() => Ids("mshta").Length == 0 && Ids("wrapOutside").Length == 0 && Ids("wrapInside").Length == 1);
            // A second copy would have been started before wrapInside in the same pass.
            Assert.Equal(new[] { running }, Ids("running"));
            Assert.Equal(new[] { skipped }, Ids("notANumber"));
        }
    }
}
