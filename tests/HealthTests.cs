/*
 * Tests the disk health path in three ways: the --health command, StorageHealthReader and
 * StorageHealthReport against fake disks built by TestFolder from key=value text, and the
 * whole-disk window closing while a health query is still running. The last test pumps a real
 * Windows Forms message loop. It also puts a named pipe where the disk's .ini belongs, so the
 * query blocks until the test decides to feed it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DiskSpeedTest.Benchmark;
using Xunit;

namespace DiskSpeedTest.Tests
{
    public class HealthTests
    {
        [Fact]
        public void HealthReportsTheDisksLifeTemperatureAndHours()
        {
            using (var folder = new TestFolder())
            {
                // No Disk call is made here, so the fixed figures come from TestFolder's default
                // disk data; remaining life is 100 minus used, so 3 gives 97.
                int code = Program.Main(new[] { "--health", folder.File("h.txt"), "0" });

                string text = File.ReadAllText(folder.File("h.txt"));
                Assert.Equal(0, code);
                Assert.Contains("健康状态：健康", text);
                Assert.Contains("寿命：已用 3%，估算剩余 97%", text);
                Assert.Contains("温度：38.0 °C", text);
                Assert.Contains("通电时间：1,234 小时", text);
            }
        }

        [Fact]
        public void MissingWearAndEachHealthCodeAreReported()
        {
            // Each disk carries one HealthStatus code: 2, 1 and 5 map to the unhealthy, warning
            // and unknown labels checked below. Only disk 1 has Wear, and disk 0 has no wear or
            // hours key.
            using (var folder = new TestFolder().Disk(0, 1, "HealthStatus=2\nTemperature=40").Disk(1, 1, "HealthStatus=1\nWear=100").Disk(2, 1, "HealthStatus=5"))
            {
                var disks = PhysicalDiskInventory.GetDisks();
                StorageHealthInfo unhealthy = StorageHealthReader.Query(disks[0]);
                StorageHealthInfo warning = StorageHealthReader.Query(disks[1]);
                StorageHealthInfo unknown = StorageHealthReader.Query(disks[2]);

                Assert.Equal("不健康", unhealthy.HealthStatus);
                // Missing keys come back as null rather than zero, and the built report prints a
                // not-provided line for each.
                Assert.Null(unhealthy.LifeUsedPercent);
                Assert.Null(unhealthy.PowerOnHours);
                Assert.Contains("该盘未提供寿命百分比", StorageHealthReport.Build(unhealthy));
                Assert.Contains("通电时间：未提供", StorageHealthReport.Build(unhealthy));
                Assert.Equal("警告", warning.HealthStatus);
                // Wear=100 leaves 100 − 100 = 0 percent remaining.
                Assert.Equal(0, warning.LifeRemainingPercent);
                Assert.Equal("未知", unknown.HealthStatus);
            }
        }

        /// <summary>
        /// The user closes the whole-disk window during a health query and answers Yes: the window
        /// closes when the query ends, or at once when it ended while the question was open. The
        /// disk's .ini is a pipe, so the query waits until the test feeds it.
        /// </summary>
        [Fact]
        public void ClosingTheWindowDuringAHealthQueryClosesIt()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            // Installs a Windows Forms context so awaited continuations in the form come back to
            // this thread, where the DoEvents loop below runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // In the false pass, Yes is given first and the query ends afterwards; in the true
            // pass, the query ends while the question box is still open and is answered after
            // that.
            foreach (bool queryEndsBeforeTheAnswer in new[] { false, true })
            {
                using (var folder = new TestFolder().Disk(0, 1, "HealthStatus=0"))
                using (var form = new WholeDiskForm())
                using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    string ini = folder.File("PhysicalDrive0.ini"), saved = folder.File("saved.ini");
                    // Moves the real data aside and creates a FIFO at the .ini path, so the
                    // query's read blocks until something writes to it.
                    File.Move(ini, saved);
                    Process.Start("mkfifo", ini).WaitForExit();
                    form.Show();
                    // Depth-first search for the first control whose Text matches, used to find
                    // the health button and the completion message.
                    Control Find(Control parent, string text) => parent.Controls.Cast<Control>().Select(c => c.Text == text ? c : Find(c, text)).FirstOrDefault(c => c != null);
                    bool answered = false, fed = false, closed = false;
                    Stopwatch watch = Stopwatch.StartNew();
                    form.FormClosed += delegate { closed = true; };
                    answer.Tick += delegate
                    {
                        // Any other visible open form is taken as the confirmation box raised by
                        // Close.
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                        // With the box open, feed only in the pass where the query should end
                        // first; with no box, feed only after Yes has been given.
                        if (!fed && (box != null ? queryEndsBeforeTheAnswer : answered))
                        {
                            // Feeds the waiting query through the pipe; the next query reads a plain file.
                            Process.Start("sh", "-c 'exec 3>\"$0\"; rm \"$0\"; cp \"$1\" \"$0\"; cat \"$1\" >&3' " + ini + " " + saved);
                            fed = true;
                        }
                        else if (box != null && (!queryEndsBeforeTheAnswer || Find(form, "健康信息读取完成") != null || watch.Elapsed.TotalSeconds > 5))
                        {
                            box.DialogResult = DialogResult.Yes;
                            answered = true;
                        }
                    };
                    ((Button)Find(form, "健康/寿命")).PerformClick();
                    answer.Start();
                    form.Close();
                    // Timer ticks, the close prompt and the query's continuation all run only
                    // inside this pumping loop, which is capped at 10 seconds.
                    while (!closed && watch.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }

                    Assert.True(answered && closed, "query ends before the answer: " + queryEndsBeforeTheAnswer);
                }
            }
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
