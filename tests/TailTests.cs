/*
 * Drives the built program end to end under Mono inside a pseudo-terminal and checks what it
 * prints. Run starts the process, collects its output on a background task and lets a test append
 * to log files, answer prompts and poll for expected text. Each TailTests case uses its own
 * temporary directory as the working directory, so the files a test writes are the ones the
 * program opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TailCsharp.Tests
{
    // The built Tail.exe under mono, inside a terminal (script) so that Mono writes its colour codes.
    sealed class Run : IDisposable
    {
        /// <summary>
        /// Resolved from the test output directory, four levels up, to the program's build output.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Tail.exe"));
        readonly Process process = new Process();
        readonly StringBuilder output = new StringBuilder();

        public Run(string dir, string args, string before = "")
        {
            var info = process.StartInfo;
            info.FileName = "script";
            info.ArgumentList.Add("-qfec");
            // The before text goes in front of mono so a wrapper command can run it, as the
            // midnight test does.
            info.ArgumentList.Add($"{before}mono \"{Exe}\" {args}");
            // The typescript goes to /dev/null, so the program's output reaches the test only
            // through standard output.
            info.ArgumentList.Add("/dev/null");
            info.WorkingDirectory = dir;
            info.Environment["TERM"] = "xterm";
            // Standard input is redirected so Send can answer the program's prompts.
            info.RedirectStandardInput = info.RedirectStandardOutput = true;
            process.Start();
            // The output is drained in the background while the test goes on writing files; the
            // lock is shared with WaitFor.
            Task.Run(() =>
            {
                var buffer = new char[4096];
                int n;
                while ((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output) output.Append(buffer, 0, n);
            });
        }

        /// <summary>
        /// Paths are taken relative to the directory the run was started in.
        /// </summary>
        public void Append(string file, string text) => File.AppendAllText(Path.Combine(process.StartInfo.WorkingDirectory, file), text);

        /// <summary>
        /// Flushing sends the answer at once, while the prompt is waiting.
        /// </summary>
        public void Send(string answer) { process.StandardInput.WriteLine(answer); process.StandardInput.Flush(); }

        /// <summary>
        /// Returns false if the process is still running after a minute.
        /// </summary>
        public bool Exits() => process.WaitForExit(60000);

        // Waits up to a minute for text to have been printed count times, and returns all that was printed.
        public string WaitFor(string text, int count = 1)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                string seen;
                lock (output) seen = output.ToString();
                // The text is escaped so it matches literally; with count 2, "Y/N:" needs a second
                // prompt.
                if (Regex.Matches(seen, Regex.Escape(text)).Count >= count) return seen;
                Assert.True(clock.Elapsed < TimeSpan.FromMinutes(1), $"no \"{text}\" in:\n{seen}");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, including mono under script.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    public class TailTests
    {
        /// <summary>
        /// A raw log line; Shown is how it should be printed, with the tab part replaced by " | "
        /// and a resolved destination appended.
        /// </summary>
        const string Line = "2011-03-15 10:00:00 Accept TCP 127.0.0.1:1025 127.0.0.1:80\t[no if info] out";
        const string Shown = "2011-03-15 10:00:00 Accept TCP 127.0.0.1:1025 127.0.0.1:80 | out| dst: localhost";

        /// <summary>
        /// A fresh temporary directory keeps tests from seeing each other's files.
        /// </summary>
        static string NewDir() => Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void FollowsGivenFileFromWhereItOpened()
        {
            var dir = NewDir();
            // This earlier content must never be shown, because following starts at the current
            // end of the file.
            File.WriteAllText(Path.Combine(dir, "fw.log"), "Accept TCP 127.0.0.1 127.0.0.1 before\n");
            using var run = new Run(dir, "fw.log");
            run.WaitFor("Monitorizando fw.log");
            run.Append("fw.log", Line + "\nDeny UDP 127.0.0.1 single\n");
            var output = run.WaitFor("single| dst: no se resuelve");
            Assert.Contains(Shown, output);
            Assert.DoesNotContain("before", output);
        }

        [Fact]
        public void FollowsTodaysDefaultLog()
        {
            var dir = NewDir();
            // On Unix the backslashes are ordinary characters, so this whole string is one file
            // name inside dir.
            var name = @"c:\Windows\security\logs\wipfw" + DateTime.Today.ToString("yyyyMMdd") + ".log";
            File.WriteAllText(Path.Combine(dir, name), "");
            using (var run = new Run(dir, ""))
            {
                run.WaitFor("Monitorizando " + name);
                run.Append(name, Line + "\n");
                run.WaitFor(Shown);
            }
            // Started just before midnight, it goes on with the next day's log.
            name = @"c:\Windows\security\logs\wipfw20260102.log";
            // Both days' logs exist; the run must end up on the second one once its clock passes
            // midnight.
            File.WriteAllText(Path.Combine(dir, @"c:\Windows\security\logs\wipfw20260101.log"), "");
            File.WriteAllText(Path.Combine(dir, name), "");
            using (var run = new Run(dir, "", "faketime -f '@2026-01-01 23:59:55' "))
            {
                run.WaitFor("Monitorizando " + name);
                run.Append(name, Line + "\n");
                run.WaitFor(Shown);
            }
        }

        [Fact]
        public void MissingFileAsksWhetherToReopen()
        {
            var dir = NewDir();
            using (var run = new Run(dir, "fw.log"))
            {
                run.WaitFor("No hay eventos. Puede que no exista el fichero fw.log");
                run.WaitFor("¿Deseas reabrir el fichero? Y/N:");
                run.Send("y");
                // The file still does not exist, so after the first answer the question has to be
                // asked again.
                run.WaitFor("Y/N:", 2);
                File.WriteAllText(Path.Combine(dir, "fw.log"), "");
                run.Send("Y");
                run.WaitFor("Monitorizando fw.log");
                run.Append("fw.log", Line + "\n");
                run.WaitFor(Shown);
            }
            using (var run = new Run(dir, "gone.log"))
            {
                run.WaitFor("Y/N:");
                run.Send("n");
                // Answering "n" must end the process within a minute.
                Assert.True(run.Exits());
            }
        }

        [Fact]
        public void ColoursLinesByAcceptDenyAndUdp()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "fw.log"), "");
            using var run = new Run(dir, "fw.log");
            run.WaitFor("Monitorizando fw.log");
            run.Append("fw.log", "Accept TCP one\nAccept UDP two\nDeny TCP three\nDeny UDP four\nneither five\nAccept Deny six\n");
            // Waiting for the last line makes sure all six have been printed.
            var output = run.WaitFor("six| dst");
            // The background a line is printed on is the last colour code written before it.
            string Background(string line) => Regex.Matches(output.Substring(0, output.IndexOf(line)), @"\e\[(4\d)m").Last().Groups[1].Value;
            // A line with both Accept and Deny gets the same code as Deny TCP, and a line with
            // neither gets the same as Deny UDP.
            Assert.Equal(new[] { "44", "42", "41", "43", "43", "41" },
                new[] { "one", "two", "three", "four", "five", "six" }.Select(Background));
        }
    }
}
