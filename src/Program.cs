/*
 * Reads a JSON array of devices from the third command-line argument or from devices.json, drops
 * entries whose IP repeats, and starts one thread per device running
 * ServerThread.AuthenticationThread. Each ServerThread owns a named pipe keyed by the device IP.
 * Its async callbacks read one terminated text command into buffer and set dataRceived, and the
 * device thread's loop acts on KILL, Pause or UnPause and then clears the flag. The same loop
 * periodically runs an external Hand Reader process with SERVER PING and SERVER APPROVE arguments,
 * and stops pinging after repeated failures. Main spins until every device thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json;
using Hand_Reader;
using Newtonsoft.Json.Linq;

namespace Hand_Reader_Live_Auth
{
    class Program
    {
        /// <summary>
        /// Process exit code used when the devices file named by the argument, or the default file,
        /// does not exist.
        /// </summary>
        static readonly int ERROR_INAVLID_DEVICES_FILE = -15;
        /// <summary>
        /// Process exit code used when the JSON array parses but holds no devices.
        /// </summary>
        static readonly int UNABLE_TO_PARSE_DEVICE_JSON = -14;
        static string test = string.Empty;

        /// <summary>
        /// One entry of the devices JSON array; Newtonsoft fills the public fields by name after
        /// the constructor runs, so fields absent from the JSON keep the defaults below.
        /// </summary>
        class Device
        {
            public string IP;
            public string facility;
            public double call_hold;
            public byte address;

            public Device()
            {
                IP = string.Empty;
                facility = string.Empty;
                // Default hold is 90 seconds in milliseconds, used as the interval between SERVER
                // APPROVE calls.
                call_hold = 90 * 1000;
                address = 0;
            }

            public override string ToString()
            {
                return "Device at " + IP + ", in the " + facility;
            }

            /// <summary>
            /// Keeps the first device for each IP. For IPs [A, A, B], i = 0 matches k = 0 (count 1)
            /// and then k = 1 (count 2), so the second A is removed and count drops back to 1 so
            /// that later copies are removed too. Removal works on the live list while iterating
            /// over the array copy dupp.
            /// </summary>
            public static void RemoveDupliactes(List<Device> list)
            {
                Device[] dupp = list.ToArray();
                for (int i = 0; i < dupp.Length - 1; i++)
                {
                    int count = 0;
                    for (int k = 0; k < dupp.Length; k++)
                    {
                        count += dupp[i].IP == dupp[k].IP ? 1 : 0;
                        if (count == 2)
                        {
                            Console.WriteLine("Device IP " + dupp[k].IP + " is already exists");
                            Console.WriteLine("The " + dupp[k].ToString() + " removed");
                            list.Remove(dupp[k]);
                            count = 1;
                        }
                    }
                }
            }
        }
        
        static readonly string CONFIG_DEFUALT_FILE = "devices.json";
        static void Main(string[] args)
        {
            string filePull = CONFIG_DEFUALT_FILE;
            string jsonText = string.Empty;
            List<Device> devices;
            List<Thread> threads = new List<Thread>();
            List<ServerThread> serverThreads = new List<ServerThread>();
            // Only a third argument (args[2]) overrides the default file; one or two arguments
            // fall through to devices.json.
            if (args.Length > 2)
            {
                if (File.Exists(args[2]))
                {
                    jsonText = File.ReadAllText(args[2]);
                }
                else
                {
                    Environment.Exit(ERROR_INAVLID_DEVICES_FILE);
                }
            }
            else if (File.Exists(CONFIG_DEFUALT_FILE))
            {
                jsonText = File.ReadAllText(filePull);
            }
            else
            {
                Environment.Exit(ERROR_INAVLID_DEVICES_FILE);
            }
            // Throws if the text is not a JSON array; an empty array reaches the check below.
            devices = JArray.Parse(jsonText).ToObject<List<Device>>();
            if (devices.Count < 1)
            {
                Environment.Exit(UNABLE_TO_PARSE_DEVICE_JSON);
            }
            jsonText = null;
            Device.RemoveDupliactes(devices);

            foreach (Device dev in devices)
            {
                ServerThread serverThread = new ServerThread(dev.IP, dev.address, dev.facility, dev.call_hold);
                Thread thread = new Thread(new ThreadStart(serverThread.AuthenticationThread));
                serverThreads.Add(serverThread);
                thread.Name = dev.facility;
                threads.Add(thread);

                // Starts of device threads are spaced 200 ms apart.
                Thread.Sleep(200);
                Console.WriteLine(string.Format("Thread Managed ID #{0}\nDevice info:\n{1}", thread.ManagedThreadId, dev));
                thread.Start();

            }
            devices.Clear();
            devices = null;

            // Busy-waits without sleeping and ends Main once no thread reports IsAlive.
            bool isAlive = true;
            while (isAlive)
            {
                isAlive = false;
                foreach (Thread t in threads)
                {
                    isAlive = isAlive || t.IsAlive;
                }
            }
        }
    }
    /// <summary>
    /// Per-device worker: the pipe callbacks run on thread-pool threads and hand commands to
    /// AuthenticationThread through the shared buffer and dataRceived fields.
    /// </summary>
    public class ServerThread
    {
        private enum CallBackState
        {
            CONNECTION_SUCCESSFUL,
            DATA_RECEIVED,
            DATA_FINSHED
        };

        private NamedPipeServerStream serverStream;
        string buffer = string.Empty;
        /// <summary>
        /// volatile because it is set by the pipe callback thread and read and cleared by the
        /// device thread.
        /// </summary>
        private volatile bool dataRceived;
        private string NamedPipeName;
        string ip;
        string facility;
        double hold;
        byte addres;

        public ServerThread(string ip, byte addres, string facility, double hold)
        {
            this.addres = addres;
            this.ip = ip;
            this.facility = facility;
            this.hold = hold;
            // The pipe name carries the IP, so each device gets its own pipe.
            this.NamedPipeName = "HandReader-" + ip;

        }

        /// <summary>
        /// Single callback for every async pipe operation; the AsyncState passed at each Begin call
        /// selects the branch.
        /// </summary>
        void PipeCallbacks(IAsyncResult state)
        {
            CallBackState cbState = (CallBackState)state.AsyncState;
            switch (cbState)
            {
                case CallBackState.CONNECTION_SUCCESSFUL:
                    try
                    {
                        // If completing the wait throws IOException, the pipe is rebuilt and a new
                        // wait is started, so the device keeps listening.
                        serverStream.EndWaitForConnection(state);
                    }
                    catch (IOException)
                    {
                        serverStream.Dispose();
                        serverStream = null;
                        serverStream = new NamedPipeServerStream(NamedPipeName,
                            PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        serverStream.BeginWaitForConnection(new AsyncCallback(PipeCallbacks),
                            CallBackState.CONNECTION_SUCCESSFUL);
                        return;
                    }
                
                    byte[] len = new byte[1];
                    // Issues a zero-byte read whose state is DATA_RECEIVED, so its completion
                    // callback runs the branch that reads the command.
                    IAsyncResult res = serverStream.BeginRead(len, 0, 0,
                        new AsyncCallback(PipeCallbacks), CallBackState.DATA_RECEIVED);
                    serverStream.EndRead(res);
                    break;
                case CallBackState.DATA_RECEIVED:
                    // Holds off until the device thread has consumed the previous command, so
                    // buffer is not overwritten before it is read.
                    while (dataRceived)
                    {
                        Thread.Sleep(10);
                    }
                    // ReadByte returns -1 at end of stream, and the cast turns that into 0xff, so
                    // a closed pipe ends the loop the same way as a 0xff or 0 terminator.
                    byte b = (byte)serverStream.ReadByte();
                    buffer = string.Empty;
                    while (b != 0xff && b != 0)
                    {
                        // Each byte becomes one char, so only single-byte characters arrive
                        // intact.
                        buffer += Char.ToString((char)b);
                        b = (byte)serverStream.ReadByte();
                    }
                    dataRceived = true;
                    // Drops this client and waits for the next one; each connection delivers one
                    // command.
                    serverStream.Disconnect();
                    serverStream.BeginWaitForConnection(new AsyncCallback(PipeCallbacks),
                       CallBackState.CONNECTION_SUCCESSFUL);
                    break;
            } // End of Switch
        }

        /// <summary>
        /// Runs the Hand Reader executable with the given arguments. It returns false if the
        /// process is killed after 120 seconds, and otherwise true only for a positive exit code.
        /// </summary>
        private bool runFromPro(string command)
        {
            using (System.Diagnostics.Process proccess = new System.Diagnostics.Process())
            {
                proccess.StartInfo.UseShellExecute = false;
                proccess.StartInfo.FileName = "Hand Reader";
                proccess.StartInfo.Arguments = command;
                proccess.StartInfo.CreateNoWindow = true;
                proccess.Start();
                if (!proccess.WaitForExit(120000)) // 120 Seconds
                {
                    proccess.Kill();
                    return false;
                }
                int exitCode = proccess.ExitCode;
                proccess.Close();
                proccess.Dispose();
                return exitCode > 0;
            }
        }

        public void AuthenticationThread()
        {
            ReaderManger rdr_mgr = new ReaderManger(this.ip);
            RecogSys.RdrAccess.RSI_STATUS thisReaderStatus = rdr_mgr.GetStatus();
            RecogSys.RdrAccess.RSI_RESULTS results = new RecogSys.RdrAccess.RSI_RESULTS();
            bool runThread = true;
            bool pause = false;
            bool connected = true;
            int timeOutCounter = 0;
            ProgramLog log = new ProgramLog(this.ip);
            DateTime workTime = DateTime.Now;
            DateTime pingTime = DateTime.Now;
            DateTime pauseTime = DateTime.Now;
            try
            {
                // Only one server instance is allowed per pipe name; a failure here ends the whole
                // process with -1, not just this thread.
                serverStream = new NamedPipeServerStream(NamedPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                serverStream.BeginWaitForConnection(new AsyncCallback(PipeCallbacks), CallBackState.CONNECTION_SUCCESSFUL);
            }
            catch (InvalidOperationException)
            {

                Console.WriteLine("Error fro device " + NamedPipeName);
                Console.WriteLine("the pipe wasn't able to open\n\tAlready open or wasn't able to open async method");
                Environment.Exit(-1);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error fro device " + NamedPipeName);
                Console.WriteLine("Unlnoknown error while opennig pipe " + e.Message);
                Environment.Exit(-1);
            }
            while (runThread)
            {
                if (!pause)
                {
                    if (DateTime.Now.CompareTo(pingTime) > 0)
                    {
                        // The next ping time advances from its previous value rather than from
                        // now, so pings that fall behind fire back to back until they catch up.
                        pingTime = pingTime.AddSeconds(10);
                        bool response = runFromPro(string.Format("SERVER PING {0}&{1}", this.ip, this.addres));
                        log.FillFeilds(connected, "DEVICE_STATUS", response == true ? "OK" : "NO ANSWER",
                            string.Format("{0}", timeOutCounter));
                        // Consecutive misses are counted; one answered ping resets the count to 0,
                        // and the fifth straight miss sets pause.
                        timeOutCounter = (response == true) ? 0 : timeOutCounter + 1;
                        pause = timeOutCounter == 5;
                        if (pause)
                        {
                            Console.WriteLine(string.Format("The device at {0} address {1} out of connection tries at {2}",
                                this.ip, this.addres, DateTime.Now));
                        }
                        Utils.JsonifyOverwrite("Responses/Response" + log.deviceIP + ".json", log);
                    }
                    if (DateTime.Now.CompareTo(workTime) > 0)
                    {
                        // The approve interval is measured from now, so with the default hold a
                        // call goes out about every 90 seconds, plus the time the call itself
                        // takes.
                        workTime = DateTime.Now.AddMilliseconds(hold);
                        runFromPro(string.Format("SERVER APPROVE {0} {1}&{2}", this.facility, this.ip,
                            this.addres));
                    }
                }
                // pauseTime starts at the thread's start time, so this runs on the first pass. The
                // counter therefore begins at 2, and three straight misses pause pinging. Every
                // two hours it resumes with the count at 2.
                if (DateTime.Now.CompareTo(pauseTime) > 0)
                {
                    pauseTime = pauseTime.AddHours(2);
                    pause = false;
                    timeOutCounter = 2;
                }
                if (dataRceived)
                {
                    Console.WriteLine("Recived " + buffer +
                        " about scanner in IP " + log.deviceIP);

                    // Commands arrive from the pipe as plain text. KILL ends the entire process,
                    // Pause sets the counter to the pause threshold, and UnPause clears it.
                    switch (buffer)
                    {
                        case "KILL":
                            runThread = false;
                            Environment.Exit(0);
                            break;
                        case "Pause":
                            timeOutCounter = 5;
                            pause = true;
                            break;
                        case "UnPause":
                            timeOutCounter = 0;
                            pause = false;
                            break;
                        default:
                            Console.WriteLine("Unkonw data " + buffer);
                            break;
                    }
                    buffer = string.Empty;
                    // Clearing the flag after buffer is reset lets the waiting pipe callback read
                    // the next command.
                    dataRceived = false;
                }
            }
        }
    }
}
