/*
 * Runs the built program as a child process in its own temporary folder and checks its behaviour
 * through the lines it prints, the JSON files it writes and the named pipes it listens on. Start
 * writes the device list, puts the temporary folder and then the stubs directory first on PATH,
 * and collects standard output. Output, Count and WaitFor poll that text. Send writes one word to
 * a reader's pipe. Dispose kills the process tree and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Hand_Reader_Live_Auth.Tests
{
    // Starts the built program in a temporary folder with stubs/ on PATH, as the README does.
    // One class, so its tests run one at a time: each reader has one pipe.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder that serves
        /// as the program's working directory.
        /// </summary>
        string folder = Directory.CreateTempSubdirectory().FullName;
        StringBuilder output = new StringBuilder();
        Process process;
        /// <summary>
        /// Only the ping test opens this listener, so Dispose has to allow null.
        /// </summary>
        TcpListener reader;

        Process Start(string devices, params string[] args)
        {
            // With null, no devices.json is written, so the run sees no device file.
            if (devices != null)
            {
                File.WriteAllText(Path.Combine(folder, "devices.json"), devices);
            }
            string root = AppContext.BaseDirectory;
            // Climbs from the test output folder until it reaches a folder holding stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(typeof(Hand_Reader.Utils).Assembly.Location);
            args.ToList().ForEach(info.ArgumentList.Add);
            // The ':' separator assumes a Unix-style PATH. Because the temporary folder comes
            // first, an executable placed there wins over one of the same name in stubs.
            info.Environment["PATH"] = folder + ":" + Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(info);
            // Lines arrive on another thread, so appends and reads both lock the same builder.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        string Output()
        {
            lock (output) return output.ToString();
        }

        int Count(string text)
        {
            return Output().Split('\n').Count(line => line.Contains(text));
        }

        static void WaitFor(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms and then asserts once more, so a timeout fails the test instead
            // of returning silently.
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        static void Send(string ip, string word)
        {
            // The pipe name is "HandReader-" plus the IP. Disposing the client closes the pipe
            // once the word has been written.
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "HandReader-" + ip))
            {
                pipe.Connect(10000);
                pipe.Write(Encoding.ASCII.GetBytes(word));
            }
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                // Kill(true) also ends any child processes the program started.
                process.Kill(true);
            }
            reader?.Stop();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Missing_or_empty_devices_file_exits_with_its_code()
        {
            // A missing default file and a missing named file both give 241; an empty list gives
            // 242.
            Assert.True(Start(null).WaitForExit(20000));
            Assert.Equal(241, process.ExitCode);
            Assert.True(Start(null, "a", "b", "missing.json").WaitForExit(20000));
            Assert.Equal(241, process.ExitCode);
            Assert.True(Start("[]").WaitForExit(20000));
            Assert.Equal(242, process.ExitCode);
        }

        [Fact]
        public void Loads_the_third_argument_file_and_drops_a_repeated_ip()
        {
            File.WriteAllText(Path.Combine(folder, "readers.json"),
                "[{'IP':'127.0.0.5','facility':'A'},{'IP':'127.0.0.5','facility':'B'},{'IP':'127.0.0.6','facility':'C'}]");
            Start("[{'IP':'127.0.0.7'}]", "a", "b", "readers.json");
            WaitFor(() => Output().Contains("Device at 127.0.0.6, in the C"));
            Assert.Contains("Device IP 127.0.0.5 is already exists", Output());
            Assert.Equal(2, Count("Thread Managed ID"));
            Assert.DoesNotContain("127.0.0.7", Output());
        }

        [Fact]
        public void Pings_every_10_seconds_and_writes_the_status()
        {
            reader = new TcpListener(IPAddress.Loopback, 3001);
            reader.Start();
            Start("[{'IP':'127.0.0.1','facility':'A'},{'IP':'127.0.0.2','facility':'B'}]");
            string responses = Path.Combine(folder, "Responses");
            WaitFor(() => File.Exists(Path.Combine(responses, "Response127.0.0.2.json")) &&
                File.ReadAllText(Path.Combine(responses, "Response127.0.0.2.json")).Contains("\"NO ANSWER\""));
            Assert.Contains("\"OK\"", File.ReadAllText(Path.Combine(responses, "Response127.0.0.1.json")));
            // The first ping must appear within 5 seconds and the second within the following 15
            // seconds.
            WaitFor(() => Count("SERVER PING 127.0.0.1&0") == 1, 5);
            WaitFor(() => Count("SERVER PING 127.0.0.1&0") == 2, 15);
        }

        [Fact]
        public void Approves_every_call_hold()
        {
            Start("[{'IP':'127.0.0.3','facility':'East Wing','call_hold':300,'address':2}]");
            // The expected line carries the facility, the IP and, after &, the address 2 given in
            // the JSON.
            WaitFor(() => Count("SERVER APPROVE East Wing 127.0.0.3&2") >= 3);
        }

        [Fact]
        public void Pipe_words_pause_unpause_and_kill()
        {
            Start("[{'IP':'127.0.0.1','facility':'A','call_hold':300},{'IP':'127.0.0.2','facility':'B','call_hold':300}]");
            WaitFor(() => Count("APPROVE B 127.0.0.2") > 0);
            Send("127.0.0.1", "Hello");
            // Hello goes first, so once the Pause line appears the reader has already logged Hello
            // as unknown data.
            Send("127.0.0.1", "Pause");
            WaitFor(() => Output().Contains("Recived Pause about scanner in IP 127.0.0.1"));
            Assert.Contains("Unkonw data Hello", Output());
            int approvals = Count("APPROVE A 127.0.0.1");
            // After the wait of one second, A's approval count must not have grown while it was
            // paused.
            Send("127.0.0.2", "Pause");
            WaitFor(() => Output().Contains("Recived Pause about scanner in IP 127.0.0.2"));
            Thread.Sleep(1000);
            Assert.Equal(approvals, Count("APPROVE A 127.0.0.1"));
            Send("127.0.0.1", "UnPause");
            WaitFor(() => Count("APPROVE A 127.0.0.1") > approvals);
            Send("127.0.0.1", "KILL");
            Assert.True(process.WaitForExit(20000));
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void Ends_a_Hand_Reader_run_over_120_seconds_as_no_answer()
        {
            string helper = Path.Combine(folder, "Hand Reader");
            // $0 is the script's own path, so its PID goes to "Hand Reader.pid". exec keeps that
            // PID for sleep.
            File.WriteAllText(helper, "#!/bin/sh\necho $$ >> \"$0.pid\"\nexec sleep 300\n");
            File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Start("[{'IP':'127.0.0.4','facility':'A'}]");
            string response = Path.Combine(folder, "Responses", "Response127.0.0.4.json");
            WaitFor(() => File.Exists(response), 130);
            Assert.Contains("\"NO ANSWER\"", File.ReadAllText(response));
            // A missing /proc entry shows that the program ended the run it started.
            WaitFor(() => !Directory.Exists("/proc/" + File.ReadLines(helper + ".pid").First()), 5);
        }
    }
}
