// Stand-in for the classes of the separate Hand Reader program, which this project does not have:
// only the members that src/Program.cs calls.
using System.IO;
using Newtonsoft.Json;
using RecogSys.RdrAccess;

namespace Hand_Reader
{
    public class ProgramLog
    {
        public string deviceIP;
        public bool connected;
        public string command;
        public string response;
        public string data;

        public ProgramLog(string ip)
        {
            deviceIP = ip;
        }

        public void FillFeilds(bool connected, string command, string response, string data)
        {
            this.connected = connected;
            this.command = command;
            this.response = response;
            this.data = data;
        }
    }

    public static class Utils
    {
        public static void JsonifyOverwrite(string path, object obj)
        {
            string folder = Path.GetDirectoryName(path);
            if (folder != string.Empty)
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }

    // The reader is a device this machine lacks: its status stays blank.
    public class ReaderManger
    {
        public ReaderManger(string ip)
        {
        }

        public RSI_STATUS GetStatus()
        {
            return new RSI_STATUS();
        }
    }
}
