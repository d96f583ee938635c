/*
 * Records network connection recovery events and keeps them as JSON session logs under
 * ProgramData. HPAHLogger is the entry point: its constructor picks the log folder and decides
 * whether logging is active. WriteEvent then makes sure a metadata file exists, refreshes or
 * replaces the current AppSession, appends an HPAHEvent and rewrites that session's whole file. An
 * AppSession holds the event list, timing and OS caption, and when created it runs the
 * signature-checked agent through HPAHAgent, waiting for it to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace _DaldaRex
{
    enum NetworkType
    {
        Unknown,
        WLAN,
        LAN,
        WWAN,
    }

    enum ConnectionError
    {
        RedX,
        YellowBang,
        NoAutoConnect,
        APOverLoad
    }

    enum RecoverResult
    {
        Success,
        Fail
    }

    enum RecoveryMethod
    {
        ReEnable,
        ReInstall,
        AutoConnect,
        SwitchAP
    }

    class HPAHEvent
    {
        public DateTime EventTime;
        public string DevID;
        public string DevName;
        public NetworkType Type;
        public ConnectionError Error;
        public RecoverResult Result;
        public RecoveryMethod Method;
        public int Duration;

        /// <summary>
        /// Keywords are tested in order against the lower-cased name, so a name such as "Mobile
        /// Broadband WLAN" gives WLAN, not WWAN. A null name throws here, so the public constructor
        /// needs a non-null DevName.
        /// </summary>
        private NetworkType GetNetworkTypeByName(string Name)
        {
            string name = Name.ToLower();

            if (name.Contains("802.11") || name.Contains("wireless") || name.Contains("wlan"))
                return NetworkType.WLAN;
            else if (name.Contains("ethernet"))
                return NetworkType.LAN;
            else if (name.Contains("3g") || name.Contains("4g") || name.Contains("hspa") || name.Contains("modem")
                    || name.Contains("mobile") || name.Contains("broadband"))
                return NetworkType.WWAN;
            else
                return NetworkType.Unknown;

        }

        /// <summary>
        /// ClassVersion is written as the key that wraps each event's fields in the JSON, and
        /// Version as that object's "V" value.
        /// </summary>
        public string ClassVersion = "10.5";
        public string Version = "1.0";

        private HPAHEvent()
        {

        }

        public HPAHEvent(DateTime Current, string DevID, string DevName, ConnectionError Error, RecoverResult Result
            , RecoveryMethod Method, int Duration)
        {
            EventTime = Current;
            this.DevID = DevID;
            this.DevName = DevName;
            // The network type is not passed in; it follows the device name's wording alone.
            Type = GetNetworkTypeByName(DevName);
            this.Error = Error;
            this.Result = Result;
            this.Method = Method;
            this.Duration = Duration;
        }
    }

    class HPAHAgent
    {
        /// <summary>
        /// The agent is started only if its embedded signature verifies. It runs elevated up to
        /// twice on the same Process object: first with --check-consent, then with no arguments.
        /// WaitForExit blocks each time, so whoever creates an AppSession waits for both runs.
        /// </summary>
        public static void CallAgent()
        {
            string AgentPath = @"C:\Program Files\DaldaRex\HPAH\ActiveHealthAppAnalytics.exe";
            Tools.Signtool Signtool = new Tools.Signtool();

            if (Signtool.VerifyExe(AgentPath))
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = AgentPath;
                p.StartInfo.WorkingDirectory = @"C:\Program Files\DaldaRex\HPAH\";
                // With UseShellExecute, the "runas" verb asks for elevation, which can show a
                // prompt to the user.
                p.StartInfo.Verb = "runas";

                p.StartInfo.Arguments = "--check-consent";
                try
                {
                    p.Start();
                    p.WaitForExit();
                    // Only a zero exit code from the consent run leads to the second,
                    // argument-free run.
                    if (p.ExitCode == 0)
                    {
                        p.StartInfo.Arguments = "";
                        p.Start();
                        p.WaitForExit();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // A declined elevation prompt, or a collector that can't be started, skips the
                    // collection.
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

    }

    class AppSession
    {
        private const string Version = "1.0";
        private DateTime Date;
        private const string AppName = "IXVEVO Sure Connect";
        private string AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// The "B" format wraps the GUID in braces. SaveAndClose strips the first and last
        /// character to write the bare GUID.
        /// </summary>
        private string SessionID = Guid.NewGuid().ToString("B").ToUpper();
        private long SessionDuration;
        private const string UserID = "YOUR_ANALYTICS_USER_ID";
        private string OSName;
        private const string TestFlag = "Product";
        public List<HPAHEvent> EventList = new List<HPAHEvent>();
        public string LogFile = "";

        /// <summary>
        /// Only the Caption of the first Win32_OperatingSystem result is kept. If there is no
        /// result, OSName stays null and is written as an empty string.
        /// </summary>
        private void GetOSName()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    OSName = obj["Caption"].ToString();
                    break;
                }
            }
        }

        private void Initialization()
        {
            GetOSName();
            // Runs after the OS name is read. It blocks until the agent runs end, so constructing
            // a session can take as long as the agent does.
            HPAHAgent.CallAgent();

        }

        public AppSession(DateTime Current, string LogPath)
        {
            // The session start is set 10 seconds ahead of the given time, and UpdateDuration adds
            // the same 10 seconds back. For example, a session created at 12:00:00 has Date
            // 12:00:10, so a call at 12:05:00 gives 290 + 10 = 300 seconds.
            Date = Current.AddSeconds(10);
            // The file name uses the shifted start time down to milliseconds. Two sessions started
            // in the same millisecond would therefore name the same file.
            LogFile = Path.Combine(LogPath, Date.ToString("yyyyMMddTHHmmssfff") + ".json");
            Initialization();
        }

        public AppSession(string LogPath)
        {
            // Takes the current local time itself. Otherwise it matches the other constructor,
            // including the 10-second shift.
            Date = DateTime.Now.ToLocalTime().AddSeconds(10);
            LogFile = Path.Combine(LogPath, Date.ToString("yyyyMMddTHHmmssfff") + ".json");
            Initialization();
        }

        public void UpdateDuration(DateTime Current)
        {
            TimeSpan Elapsed = Current - Date;
            // The cast truncates fractional seconds. For example, 299.9 elapsed seconds becomes
            // 299 + 10 = 309.
            SessionDuration = (long)Elapsed.TotalSeconds + 10;
        }

        /// <summary>
        /// Measured from the shifted start, so a session expires once more than 1440 minutes (24
        /// hours) have passed since Date. Exactly 1440 minutes is not yet expired.
        /// </summary>
        public bool IsExpired(DateTime Current)
        {
            TimeSpan Elapsed = Current - Date;
            if (Elapsed.TotalMinutes > 1440)
                return true;
            else return false;
        }

        public void AddEvent(HPAHEvent Event)
        {
            EventList.Add(Event);
        }

        /// <summary>
        /// Builds the JSON line by line and overwrites the file each time (append is false), so
        /// every call writes all events gathered so far. An empty event list gives an empty "data"
        /// array.
        /// </summary>
        public void SaveAndClose()
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(LogFile, false);
                sw.WriteLine("{\n\t\"events\": [\n\t\t{");
                sw.WriteLine("\t\t\t\"appsession\": {");
                sw.WriteLine("\t\t\t\t\"V\": \"" + Version + "\",");
                sw.WriteLine("\t\t\t\t\"DT\": \"" + Date.ToString("yyyyMMddTHHmmss") + "\",");
                sw.WriteLine("\t\t\t\t\"1\": \"" + AppName + "\",");
                sw.WriteLine("\t\t\t\t\"2\": \"" + AppVersion + "\",");
                // Drops the surrounding braces from the "B"-format session ID.
                sw.WriteLine("\t\t\t\t\"3\": \"" + SessionID.Substring(1, SessionID.Length - 2) + "\",");
                sw.WriteLine("\t\t\t\t\"4\": \"" + SessionDuration.ToString() + "\",");
                sw.WriteLine("\t\t\t\t\"5\": \"" + UserID + "\",");
                sw.WriteLine("\t\t\t\t\"6\": \"" + OSName + "\",");
                sw.WriteLine("\t\t\t\t\"7\": \"" + TestFlag + "\"");
                sw.WriteLine("\t\t\t},");

                sw.WriteLine("\t\t\t\"data\": [");
                // The 1-based index lets the last event be detected, so its closing brace gets no
                // trailing comma.
                for (int Index = 1; Index <= EventList.Count; Index++)
                {
                    HPAHEvent Event = EventList[Index-1];
                    
                    sw.WriteLine("\t\t\t\t{");
                    sw.WriteLine("\t\t\t\t\t\"" + Event.ClassVersion + "\": {");
                    sw.WriteLine("\t\t\t\t\t\t\"V\": \"" + Event.Version + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"DT\": \"" + Event.EventTime.ToString("yyyyMMddTHHmmss") + "\",");
                    // Backslashes in device IDs are doubled so they stay literal inside the JSON
                    // string.
                    sw.WriteLine("\t\t\t\t\t\t\"1\": \"" + Event.DevID.Replace("\\", "\\\\") + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"2\": \"" + Event.DevName + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"3\": \"" + Event.Type.ToString() + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"4\": \"" + Event.Error.ToString() + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"5\": \"" + Event.Result.ToString() + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"6\": \"" + Event.Method.ToString() + "\",");
                    sw.WriteLine("\t\t\t\t\t\t\"7\": \"" + Event.Duration.ToString() + "\"");
                    sw.WriteLine("\t\t\t\t\t}");
                    if (Index == EventList.Count)
                        sw.WriteLine("\t\t\t\t}");
                    else
                        sw.WriteLine("\t\t\t\t},");
                }
                sw.WriteLine("\t\t\t]");

                sw.WriteLine("\t\t}\n\t]\n}");
                // Only IOException is caught.
                sw.Close();
            }
            catch (IOException)
            {
                // A failed write leaves the writer open; closing it can fail the same way.
                try { if (sw != null) sw.Close(); } catch (IOException) { }
            }
        }


    }
    /// <summary>
    /// Gives callers one object for logging events. It is active unless old logs are found at
    /// construction, and it starts a new session when the current one expires or loses its file.
    /// </summary>
    class HPAHLogger
    {
        private AppSession Session;
        /// <summary>
        /// Only Initialization clears this flag. Once cleared, WriteEvent and CheckSession do
        /// nothing and Session is never created.
        /// </summary>
        private bool Activated = true;
        private const string MetaFileName = "metadata-10.5-1.0.json";
        private string LogPath;

        /// <summary>
        /// Replaces the session with an empty one. Events already saved stay in the old file, and
        /// the agent runs again during construction.
        /// </summary>
        public void NewSession()
        {
            DateTime Current = DateTime.Now.ToLocalTime();
            Session = new AppSession(Current, LogPath);
        }

        private void Initialization()
        {
            string ProgramData = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%");
            LogPath = Path.Combine(ProgramData, @"Velvito-Calmelix\IXVEVO Active Health\App Analytics\App Logs\IXVEVO Sure Connect");

            if (!Directory.Exists(LogPath))
                Directory.CreateDirectory(LogPath);

            // Starts at now and drops to the oldest last-write time among the .json logs, leaving
            // out metadata files. EnumerateFiles yields full paths, so Path.Combine returns
            // FileName unchanged.
            DateTime PolicyDate = DateTime.Now;
            foreach (string FileName in Directory.EnumerateFiles(LogPath, "*.json"))
            {
                if (!FileName.ToLower().Contains("metadata"))
                {
                    DateTime Date = File.GetLastWriteTime(Path.Combine(LogPath, FileName));
                    if (Date < PolicyDate)
                        PolicyDate = Date;
                }
            }
            // If the oldest log was last written more than 30 days ago, logging stays off for this
            // logger's lifetime. An empty folder leaves PolicyDate at now, so logging is on.
            if ((DateTime.Now - PolicyDate).TotalDays > 30)
                Activated = false;
            else
                Session = new AppSession(LogPath);
        }

        /// <summary>
        /// The order matters. The metadata copy is ensured first, then the session is checked or
        /// replaced and its duration updated, and only then is the event added and the file
        /// rewritten.
        /// </summary>
        public void WriteEvent(string DevID, string DevName, ConnectionError Error, RecoverResult Result, RecoveryMethod Method, int Duration)
        {
            if (Activated)
            {
                string FilePath = Path.Combine(LogPath, MetaFileName);
                if (!File.Exists(FilePath))
                {
                    File.Copy(@"C:\Program Files\DaldaRex\" + MetaFileName, FilePath, true);
                }
                CheckSession();

                HPAHEvent Event = new HPAHEvent(DateTime.Now.ToLocalTime(), DevID, DevName, Error, Result, Method, Duration);
                Session.AddEvent(Event);
                Session.SaveAndClose();
            }
        }

        public void CheckSession()
        {
            if (Activated)
            {
                // A new session starts when the current one has expired, or when its file is
                // missing although events were already added. In the second case those earlier
                // events are not carried over.
                if (Session.IsExpired(DateTime.Now.ToLocalTime()) || (!File.Exists(Session.LogFile) && Session.EventList.Count != 0))
                    NewSession();
                // Refreshed before each save, so the written duration reflects the time of the
                // latest event.
                Session.UpdateDuration(DateTime.Now.ToLocalTime());
            }
        }

        public HPAHLogger()
        {
            Initialization();
        }

    }
}
