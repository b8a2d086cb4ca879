using System;
using System.Collections;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using LanvoFen.String;
using LanvoFen.Utility.IO;

namespace LanvoFen
{
    /// <summary>
    /// Watches for the disc labelled FastOSAPI and hands the actions in its data.json to
    /// Controller.BuildAndRunScript, once for each time a disc goes in.
    /// </summary>
    public class CVMService : ServiceBase
    {
        private Thread watcher;
        private volatile bool running;

        public CVMService()
        {
            ServiceName = "CVMService";
        }

        protected override void OnStart(string[] args)
        {
            running = true;
            watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        protected override void OnStop()
        {
            running = false;
            watcher.Join();
        }

        private void Watch()
        {
            string lastDrive = "";
            while (running)
            {
                string drive = "";
                try
                {
                    drive = Controller.GetVolumeLabel("FastOSAPI");
                    if (drive != "" && drive != lastDrive)
                    {
                        string json = File.ReadAllText(Path.Combine(drive + Path.DirectorySeparatorChar, "data.json"));
                        Controller.BuildAndRunScript(json.JsonToObj<Hashtable>());
                    }
                }
                catch (Exception e)
                {
                    Log.WriteTxtLog("\r\n读取光盘指令出错：" + e.Message);
                }
                lastDrive = drive;
                Thread.Sleep(2000);
            }
        }
    }
}
