using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace cowscriptw.Tests
{
    // Each test writes a script, runs the real Program.exe on it under mono and looks at what it does.
    public class ScriptTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe");
        static readonly string NL = Environment.NewLine;

        static string Script(params string[] lines)
        {
            // The name without its extension also serves as the window title searched for and as
            // the tmux socket name.
            string path = Path.Combine(Path.GetTempPath(), "script" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            return path;
        }

        static string Quote(string text) => "\"" + text + "\"";

        static string Command(string path) => "mono '" + Exe + "' '" + path + "'";

        static Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["TERM"] = "xterm";
            var process = Process.Start(info);
            // With input closed, any read of input by the program gets end of input instead of
            // waiting forever.
            process.StandardInput.Close();
            return process;
        }

        // Every process is bounded: one that hangs is killed and fails the test.
        static string Finish(Process process)
        {
            // Output is read while waiting, so a child that fills the pipe cannot stall and be
            // counted as hung.
            var output = process.StandardOutput.ReadToEndAsync();
            bool exited = process.WaitForExit(30000);
            if (!exited)
                process.Kill();
            Assert.True(exited, "hung: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
            return output.Result;
        }

        static string Run(string file, string arguments) => Finish(Start(file, arguments));

        static Process StartScript(string path) => Start("mono", Quote(Exe) + " " + Quote(path));

        static void Until(Func<bool> condition)
        {
            for (int tries = 0; !condition(); tries++)
            {
                // 300 tries of 100 ms give about 30 seconds, matching the limit in Finish.
                Assert.True(tries < 300, "condition not met in time");
                Thread.Sleep(100);
            }
        }

        // The shown windows titled with the script path; with "--sync " it waits for one.
        static string Boxes(string path, string sync) => Run("xdotool", "search " + sync + "--onlyvisible --name " + Path.GetFileNameWithoutExtension(path));

        // Waits for the script's message box and closes it with Return.
        static void CloseBox(string path)
        {
            string window = Boxes(path, "--sync ").Trim();
            Run("xdotool", "key Return");
            // The closed window must be gone before the next search, or it would be found again.
            Until(() => !Boxes(path, "").Contains(window));
        }

        [Fact]
        public void ScriptRunsInOrderSkipsCommentsFillsPlaceholdersAndStopsAtAnUnknownCommand()
        {
            string path = Script("' note", "// note", "REM note", "print first",
                "print %year%-%month%-%day% %cowversion% %pcname% %hours%:%minutes%:%seconds%", "bogus", "print never");
            string expected = Regex.Escape("first" + NL + DateTime.Now.ToString("yyyy-MM-dd") + " 1.7.0 " + Environment.MachineName + " ")
                + @"\d\d:\d\d:\d\d" + Regex.Escape(NL + "Error at " + path + ":6 > Unknown Command" + NL + "Press any key to continue . . . ");
            Assert.Matches("^" + expected + @"\z", Finish(StartScript(path)));
            // Without a script argument the program writes nothing.
            Assert.Equal("", Run("mono", Quote(Exe)));
        }

        [Fact]
        public void PrintWritesTheTextAndPrintDotAnEmptyLine()
        {
            Assert.Equal("hello  world" + NL + NL + "end" + NL, Finish(StartScript(Script("print hello  world", "print.", "print end"))));
        }

        [Fact]
        public void WaitForEnterAndWaitForKeyHoldTheScriptUntilGiven()
        {
            string path = Script("print first", "waitforenter", "print second", "waitforkey", "print third");
            // A tmux server per script name keeps tests that run at once apart.
            string tmux = "-L " + Path.GetFileNameWithoutExtension(path) + " ";
            Func<string> screen = () => Run("tmux", tmux + "capture-pane -p");
            // The trailing sleep keeps the pane open after the program exits, so its last output
            // can still be captured.
            Run("tmux", tmux + "new-session -d -x 80 -y 10 " + Quote(Command(path) + "; sleep 60"));
            try
            {
                Until(() => screen().Contains("first"));
                // The pause shows the script is being held, not merely slow to print the next
                // line.
                Thread.Sleep(1000);
                Assert.DoesNotContain("second", screen());
                Run("tmux", tmux + "send-keys Enter");
                Until(() => screen().Contains("second"));
                Thread.Sleep(1000);
                Assert.DoesNotContain("third", screen());
                Run("tmux", tmux + "send-keys x");
                Until(() => screen().Contains("third"));
            }
            finally
            {
                Run("tmux", tmux + "kill-server");
            }
        }

        [Fact]
        public void BoxesShowADialogTitledWithThePathAndTheScriptGoesOnOnceClosed()
        {
            string path = Script("msgbox one", "errorbox two", "infobox three", "print done");
            var program = StartScript(path);
            for (int box = 0; box < 3; box++)
            {
                CloseBox(path);
                // The first two boxes must leave the program running; after the third it may
                // already have finished.
                Assert.False(box < 2 && program.HasExited);
            }
            Assert.Equal("done" + NL, Finish(program));
        }

        [Fact]
        public void DownloadSavesTheBodyAndReportsErrorsThenGoesOn()
        {
            var body = new byte[5000];
            new Random(7).NextBytes(body);
            // Port 0 makes the system pick a free port; the probe is stopped again at once so the
            // HttpListener can bind that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = server.GetContext();
                        if (context.Request.Url.AbsolutePath == "/file")
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                string path = Script("download " + url + "file " + saved, "download " + url + "missing " + saved + "2", "download " + url, "print done");
                string output = Finish(StartScript(path));
                Assert.Equal(body, File.ReadAllBytes(saved));
                Assert.Matches(@"\(404\).*" + Regex.Escape(NL + "Error at " + path + ":2 > Got Error from above"), output);
                Assert.Contains("Error at " + path + ":3 > needed 2 Arguments but got 1. See docs for help.", output);
                Assert.EndsWith("done" + NL, output);
            }
            finally
            {
                // Stopping the listener makes GetContext throw, which ends the serving thread
                // through its empty catch.
                server.Stop();
            }
        }

        [Fact]
        public void PressKeysSendsTheKeysAndGoesOn()
        {
            Assert.Equal("done" + NL, Finish(StartScript(Script("presskeys abc{ENTER}", "print done"))));
        }

        [Fact]
        public void TitleSetsTheTerminalTitleAndWritesNothingWhenRedirected()
        {
            string path = Script("title My Title", "print done");
            // script gives the program a pseudo terminal, so the title escape is actually written;
            // the typescript itself goes to /dev/null.
            Assert.Contains("\u001b]0;My Title\a", Run("script", "-qec " + Quote(Command(path)) + " /dev/null"));
            Assert.Equal("done" + NL, Finish(StartScript(path)));
        }

        [Fact]
        public void SetClipPutsTheTextOnTheClipboard()
        {
            string path = Script("setclip copied text", "msgbox shown", "print done");
            var program = StartScript(path);
            // Waiting for the box ensures setclip has already run before the clipboard is read.
            Boxes(path, "--sync ");
            Assert.Equal("copied text", Run("xclip", "-o -selection clipboard"));
            CloseBox(path);
            Assert.Equal("done" + NL, Finish(program));
        }
    }
}
