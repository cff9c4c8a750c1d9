/*
 * Collects machine, operating-system and installed-tool details and records usage events through a
 * single shared instance, sending them to Application Insights when connected or queuing them on
 * disk otherwise. ApplicationStartupEvent runs Initialize once. Initialize checks the network
 * domain and registry opt-ins, tests connectivity, writes a system-info event and starts a timer.
 * Every event goes through WriteEvent, which either sends it or adds it to OfflineEventList and
 * rewrites the current ".arc" archive. A successful TestConnection replays and deletes all ".arc"
 * archives once a telemetry key has been read and tracking is enabled. Four lock objects guard the
 * shared queue, session identifier and connection flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AnalyticsEngineNET
{
  /// <summary>
  /// Singleton: the constructor is private and the only instance is the static field returned by
  /// Instance.
  /// </summary>
  public class AnalyticsEngine
  {
    // Registry Links to get Version information
    private System.Threading.Timer ServerTimer;

    // Toolbox Registry Information
    private String ToolboxVersion;

    /// <summary>
    /// Each LOCATION/VERSION pair names a subkey under HKEY_LOCAL_MACHINE and the value name that
    /// GetVersionRegistryKey reads for one installed tool.
    /// </summary>
    const string TOOLBOX_REG_LOCATION = @"Software\Crestron Electronics Inc.\Crestron Toolbox";
    const string TOOLBOX_REG_VERSION  = "version";
    
    // VTPro Registry Information
    private String VTPro;

    const string VTPRO_REG_LOCATION   = @"Software\Crestron Electronics Inc.\VisionTools Pro-e";
    const string VTPRO_REG_VERSION    = "Version";
    
    // CoreUI Registry Information
    private String Core3UI;

    const string CORE3UI_REG_LOCATION = @"Software\Crestron Electronics Inc.\Crestron Core 3 UI Controls";
    const string CORE3UI_REG_VERSION  = "Version";
    
    // XPanelConvert Registry Information
    private String XPanelConvert;

    const string XPCONVERT_REG_LOCATION = @"Software\Crestron Electronics Inc.\XPanelConvert";
    const string XPCONVERT_REG_VERSION  = "Version";
    
    // D3Pro Registry Information
    private String D3Pro;

    const string D3PRO_REG_LOCATION   = @"Software\Crestron Electronics Inc.\Crestron D3 Pro";
    const string D3PRO_REG_VERSION    = "Version";
    
    // Engraver Registry Information
    private String Engraver;

    const string ENGRAVER_REG_LOCATION = @"Software\Crestron Electronics Inc.\Crestron Engraver";
    const string ENGRAVER_REG_VERSION  = "Version";
    
    // Studio Registry Information
    private String Studio;

    const string STUDIO_REG_LOCATION  = @"Software\Crestron Electronics Inc.\Crestron Studio";
    const string STUDIO_REG_VERSION   = "Version";
    
    // SIMPL Registry Information
    private String SIMPL;

    const string SIMPL_REG_LOCATION   = @"Software\Crestron Electronics Inc.\SIMPL Windows";
    const string SIMPL_REG_VERSION    = "Version";
    
    // SIMPLCross Registry Information
    private String SIMPLCross;

    const string SIMPLCROSS_REG_LOCATION  = @"Software\Crestron Electronics Inc.\SIMPL+ Cross Compiler";
    const string SIMPLCROSS_REG_VERSION   = "Version";
    
    // CD Registry Information
    private String CrestronDatabase;

    const string CD_REG_LOCATION      = @"Software\Crestron Electronics Inc.\Crestron Database";
    const string CD_REG_VERSION       = "Version";
    
    // DD Registry Information
    private String DeviceDatabase;

    const string DD_REG_LOCATION      = @"Software\Crestron Electronics Inc.\Device Database";
    const string DD_REG_VERSION       = "Version";
    
    // UserId
    const string RK_UserId     = @"Software\Crestron Electronics Inc.\Toolbox\ComServer\Settings";
    /// <summary>
    /// Same HKEY_CURRENT_USER subkey as RK_SessionId; this class only writes these values and never
    /// reads them back.
    /// </summary>
    const string RK_UserId_Key = "Install";

    // SessionId
    const string RK_SessionId     = @"Software\Crestron Electronics Inc.\Toolbox\ComServer\Settings";
    const string RK_SessionId_Key = "Session";

    public static AnalyticsEngine Instance { get { return _instance; } }
    public Int32 TestFn() { return 10; }

    private AnalyticsEngine()
    {
    }
    /// <summary>
    /// Timer callback. ServerLock keeps it from overlapping Initialize. A new session identifier
    /// makes later Flush calls write to a new archive file. The queue can be cleared because Flush
    /// has already saved its events to the previous file. TestConnection can then replay that file
    /// along with any others.
    /// </summary>
    void AttemptToWriteToServer()
    {
      lock(ServerLock)
      {
        // A new archive file holds only the events written after it was opened
        lock (AnalyticsEngineSessionLock)
        {
          // Appending the hex tick count to a random file name keeps identifiers from colliding
          // across rotations.
          analyticsEngineSessionIdentifier = Path.GetRandomFileName() + DateTime.Now.Ticks.ToString("x");
          OfflineEventList.Clear();
        }
        TestConnection();
      }
    }
    /// <summary>
    /// Idempotent: IsInitialized is checked and set under ServerLock, so only the first call does
    /// the work. The session identifier is assigned first because PathToOfflineEvents depends on
    /// it.
    /// </summary>
    void Initialize()
    {
      lock(ServerLock)
      {
        if(IsInitialized)
          return;
        
        try
        {
          analyticsEngineSessionIdentifier   = Path.GetRandomFileName() + DateTime.Now.Ticks.ToString("x");

          string Domain                      = IPGlobalProperties.GetIPGlobalProperties().DomainName;
          
          // Only on this domain is IsInternal set and tracking turned off unless a registry opt-in
          // follows; on any other domain IsTracking keeps its default of true.
          if (Domain.ToLower() == "corp.toolvendor.example")
          {
            IsInternal                     = true;
            IsTracking                     = false;

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Crestron Electronics Inc.\Toolbox\"))
            {
              if (key != null)
              {
                // Any Enable_Toolbox_Tracking value turns tracking back on, whatever its type or
                // content.
                var value                  = key.GetValue("Enable_Toolbox_Tracking");
                if (value != null)
                {
                  IsTracking               = true;
                }
              }
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Crestron Electronics Inc.\Toolbox\ComServer\Settings"))
            {
              if (key != null)
              {
                var value                  = key.GetValue("DataMiningOptIn");
                if (value != null)
                {
                  var data                 = value as string;
                  // The DataMiningOptIn value must be the exact string "true"; a non-string value
                  // becomes null through "as" and is ignored.
                  if (data == "true")
                    IsTracking             = true;
                }
              }
            }
          }
        }
        catch (Exception)
        {
        }
        // Ensure the Local Settings Folder exists on this path
        if (!Directory.Exists(PathToLocalSettings))
        {
          // Creation failures are swallowed; later archive writes and reads then fail inside their
          // own catch blocks.
          try
          {
            Directory.CreateDirectory(PathToLocalSettings);
          }
          catch (IOException)                      {}
          catch (UnauthorizedAccessException)      {}
          catch (ArgumentException)                {}
          catch (NotSupportedException)            {}
        }
    
        // Runs before the startup event, so IsConnected and the tracking settings reflect this
        // check when that event is written.
        TestConnection();

        WriteInitialStartUpEvent();
        // First fires after 15 seconds, then every 15 minutes on a thread-pool thread; holding the
        // timer in a field keeps it from being collected.
        ServerTimer = new System.Threading.Timer(e => AttemptToWriteToServer(), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(15));

        // Set only after every step above has run, so an exception escaping a step lets a later
        // call try again.
        IsInitialized = true;
      }
    }

    /// <summary>
    /// Resolves to a fixed folder under the user's local application data.
    /// </summary>
    string PathToLocalSettings
    {
      get
      {
        return Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
              @"Crestron\Toolbox\T2Config");
      }
    }
    /// <summary>
    /// One archive file per session identifier; the replay picks up every ".arc" file in the
    /// folder, not just this one.
    /// </summary>
    string PathToOfflineEvents
    {
      get
      {
        return Path.Combine(
          PathToLocalSettings,
          analyticsEngineSessionIdentifier + ".arc");
      }
    }

    /// <summary>
    /// Marks the engine offline, probes one site, then downloads a JSON map of boolean tracking
    /// settings. A WebException returns early with IsOnline false and TrackingSettings empty. Any
    /// other exception, such as malformed JSON, still falls through to the online path.
    /// </summary>
    void TestConnection()
    {
      lock(TestConnectionLock)
      {
        IsOnline          = false;
        using (WebClient webClient = new WebClient())
        {
          // Reset before the download, so a failed fetch leaves no settings from the previous
          // check.
          TrackingSettings = new Dictionary<string, bool>();
          
          try
          {
            // Reachability probe only; the stream is opened and disposed without being read.
            using (webClient.OpenRead("https://www.toolvendor.example"))
            {
            }

            using (Stream stream = webClient.OpenRead("https://settings.toolvendor.example/toolboxanalytics/a_settings.json"))
            {
              using (StreamReader streamReader = new StreamReader(stream))
              {
                  AnalyticsTrackingFile = streamReader.ReadToEnd();
              }

              // The JSON must be an object whose values are all booleans, for example
              // {"Custom:Save": true}; otherwise the catch below leaves the settings empty.
              TrackingSettings           = JsonConvert.DeserializeObject<Dictionary<string, bool>>(AnalyticsTrackingFile);
            }
          }
          catch (System.Net.WebException)
          {
            return;
          }
          catch (Exception)
          {
          }

          IsOnline                  = true;
          IsConnected               = true;

          // Runs while IsConnected is true and TestConnectionLock is still held.
          WritePreviousAnalyticsData();
        }
      }
      // Reached only after the replay path, so IsConnected stays true only for the duration of
      // WritePreviousAnalyticsData.
      IsConnected               = false;
    }

    /// <summary>
    /// Reads the named file from the directory of the executing assembly; "Location + /../" steps
    /// from the assembly file up to that directory. A 32-bit length is read at offset BufferSize,
    /// and that many ASCII bytes are read starting at offset Timeout. They are parsed as a Guid and
    /// stored in hyphenated form. A missing file or any failure leaves AttemptConnect unchanged.
    /// </summary>
    void GetErrorProtocal()
    {
      if (File.Exists(
            Assembly.GetExecutingAssembly().Location + "/../" + ErrorDLL))
      {
        try
        {
          byte[] DLLBytes = File.ReadAllBytes(
                      Assembly.GetExecutingAssembly().Location + "/../" + ErrorDLL);

          // Example: if those four bytes read as 36, the 36 characters starting at offset Timeout
          // must form a GUID such as the "D" format, or the constructor below throws.
          Int32 PEStart = BitConverter.ToInt32(DLLBytes, BufferSize);
          _errorProtocal = Encoding.ASCII.GetString(DLLBytes, Timeout, PEStart);
          _errorProtocal = new Guid(_errorProtocal).ToString();
          AttemptConnect = true;
        }
        catch (Exception)
        {
          return;
        }
      }
    }

    /// <summary>
    /// Lock order is ErrorProtocalLock then AnalyticsEngineSessionLock. Nothing is replayed unless
    /// a key was read and tracking is on. The client is created once and reused by WriteEvent and
    /// Flush.
    /// </summary>
    void WritePreviousAnalyticsData()
    {
      lock (ErrorProtocalLock)
      lock (AnalyticsEngineSessionLock)
      {
        GetErrorProtocal();

        if (AttemptConnect && IsTracking)
        {
          if (_telemetry == null)
            _telemetry = GetAppInsightsClient();
        }
        else
          return;

        try
        {
          foreach (var file in Directory.GetFiles(PathToLocalSettings, "*.arc"))
          {
            // Each archive is read with EventArchiveBinder as the type binder, while Flush writes
            // archives without one.
            IFormatter formatter = new BinaryFormatter { Binder = new EventArchiveBinder() };
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
              try
              {
                // Replaces the shared queue; holding AnalyticsEngineSessionLock stops WriteEvent
                // from adding to it during the replay.
                OfflineEventList = (List<EventArchive>)formatter.Deserialize(stream);
              }
              catch (Exception)
              {
                // An unreadable archive becomes an empty list, so that file is deleted below and
                // contributes no events.
                OfflineEventList = new List<EventArchive>();
              }
            }

            try
            { 
              // The file is removed before its events are sent, whatever the outcome of sending.
              File.Delete(file);
            }
            catch (Exception)
            {
            }

            foreach (var item in OfflineEventList)
            {
              // Each archived event receives the shared client and the downloaded settings map.
              item.WriteEvent(_telemetry, TrackingSettings);
            }
          }
        }
        catch (Exception)
        {
        }
        finally
        {
          // Emptying the queue stops the next Flush from writing the replayed events to a new
          // archive.
          OfflineEventList.Clear();
        }
      }
    }

    /// <summary>
    /// Returns the string value, "" when the subkey or value is missing or the read throws, and
    /// null when the value exists but is not a string.
    /// </summary>
    string GetVersionRegistryKey(string regKeyLocation, string regKey)
    {
      try
      {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyLocation))
        {
          if (key != null)
          {
            var value = key.GetValue(regKey);
            if (value != null)
            {
              return (value as string);
            }
          }
        }
      }
      catch (Exception)
      {
      }

      return ("");
    }

    /// <summary>
    /// Opens the HKEY_CURRENT_USER subkey for writing; if the subkey does not exist, nothing is
    /// created and nothing is written. Errors are swallowed.
    /// </summary>
    void SetSessionRegistryKey(string regKeyLocation, string regKey, string regKeyValue)
    {
      try
      {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKeyLocation, true))
        {
          if (key != null)
          {
            key.SetValue(regKey, regKeyValue);
          }
          else
          {
          }
        }
      }
      catch (Exception)
      {
      }
    }

    ~AnalyticsEngine()
    {
    }

    /// <summary>
    /// Computed on first call from the hash of user name plus machine name, cached for the
    /// instance's lifetime, and written to the registry only when computed.
    /// </summary>
    public string GetUserId()
    {
      if (_userId == "")
      {
        _userId = (System.Environment.UserName + System.Environment.MachineName).GetHashCode().ToString();
        SetSessionRegistryKey(RK_UserId, RK_UserId_Key, _userId);
      }
      return _userId;
    }

    /// <summary>
    /// A new GUID per engine instance, created on first request and then reused.
    /// </summary>
    public string GetSessionId()
    {
      if (_sessionId == "")
      {
        _sessionId = System.Guid.NewGuid().ToString();
        SetSessionRegistryKey(RK_SessionId, RK_SessionId_Key, _sessionId);
      }
      return _sessionId;
    }
    /// <summary>
    /// Builds one "Environment:SystemInfo" event from systeminfo output, ComputerInfo, environment
    /// values and installed tool versions. Every property key is a distinct literal, so the Add
    /// calls cannot collide. ProcessResult always holds all five keys because ProcessResponse sets
    /// them even when the output is empty.
    /// </summary>
    void WriteInitialStartUpEvent()
    {
      Dictionary<string, string> ProcessResult = GetSystemInfoResponse();
      ComputerInfo myComp = new ComputerInfo();

      CultureInfo ci = CultureInfo.InstalledUICulture;
      OSLanguage = ci.ThreeLetterISOLanguageName;
      OSFullName = myComp.OSFullName;
      OSplatform = myComp.OSPlatform;
      OSVersion = myComp.OSVersion;

      OSType = Environment.OSVersion.ToString();
      OS64Bit = Environment.Is64BitOperatingSystem.ToString();
      // This is the architecture of the running process, so a 32-bit process on a 64-bit system
      // reports X86 while OS64Bit is "True".
      OSArchitecture = RuntimeInformation.ProcessArchitecture.ToString();

      CPULogicalProcessor = System.Environment.ProcessorCount;
      // Byte counts as ulong, converted to double when added to the analytics map below.
      RAMSize = myComp.TotalPhysicalMemory;
      VRAMSize = myComp.TotalVirtualMemory;

      NumberOfMonitors = SystemInformation.MonitorCount;
      ScreenResolution = SystemInformation.PrimaryMonitorSize.ToString();
      NETVersions = System.Environment.Version.ToString();

      try
      {
        // No system battery means "Desktop", and any battery state means "Laptop"; if
        // NotImplementedException is thrown, ComputerType stays "".
        if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
          ComputerType = "Desktop";
        else
          ComputerType = "Laptop";
      }
      catch (NotImplementedException)
      {
      }

      Dns.GetHostEntry(Dns.GetHostName());

      Dictionary<string, string> properties = new Dictionary<string, string>();
      Dictionary<string, double> analytics  = new Dictionary<string, double>();

      ToolboxVersion          = GetVersionRegistryKey(TOOLBOX_REG_LOCATION, TOOLBOX_REG_VERSION);
      VTPro                   = GetVersionRegistryKey(VTPRO_REG_LOCATION, VTPRO_REG_VERSION);
      SIMPL                   = GetVersionRegistryKey(SIMPL_REG_LOCATION, SIMPL_REG_VERSION);
      SIMPLCross              = GetVersionRegistryKey(SIMPLCROSS_REG_LOCATION, SIMPLCROSS_REG_VERSION);
      CrestronDatabase        = GetVersionRegistryKey(CD_REG_LOCATION, CD_REG_VERSION);
      DeviceDatabase          = GetVersionRegistryKey(DD_REG_LOCATION, DD_REG_VERSION);
      Core3UI                 = GetVersionRegistryKey(CORE3UI_REG_LOCATION, CORE3UI_REG_VERSION);
      XPanelConvert           = GetVersionRegistryKey(XPCONVERT_REG_LOCATION, XPCONVERT_REG_VERSION);
      D3Pro                   = GetVersionRegistryKey(D3PRO_REG_LOCATION, D3PRO_REG_VERSION);
      Engraver                = GetVersionRegistryKey(ENGRAVER_REG_LOCATION, ENGRAVER_REG_VERSION);
      Studio                  = GetVersionRegistryKey(STUDIO_REG_LOCATION, STUDIO_REG_VERSION);

      properties.Add("OS.Language", OSLanguage);
      properties.Add("OS.Type", OSType);
      properties.Add("OS.64Bit", OS64Bit);
      properties.Add("OS.Architecture", OSArchitecture);
      properties.Add("OS.Platform", OSplatform);
      properties.Add("OS.Version", OSVersion);
      properties.Add("OS.FullName", OSFullName);
      analytics.Add("CPU.Logical", CPULogicalProcessor);
      analytics.Add("RAM.Size", RAMSize);
      analytics.Add("VRAM.Size", VRAMSize);
      analytics.Add("System.MonitorCount", NumberOfMonitors);
      properties.Add("System.ScreenResolution", ScreenResolution);
      properties.Add("DotNET.Versions", NETVersions);
      properties.Add("GPU.Info", GPUInfo);
      properties.Add("System.Type", ComputerType);
      properties.Add("SI.OS.Version", ProcessResult["OSVersion"]);
      properties.Add("SI.Manufacturer", ProcessResult["Manufacturer"]);
      properties.Add("SI.Model", ProcessResult["SystemModel"]);
      properties.Add("SI.BIOS.Version", ProcessResult["BIOSVersion"]);
      properties.Add("SI.Hotfixes", ProcessResult["Hotfixes"]);

      properties.Add("Crestron.Toolbox", ToolboxVersion);
      properties.Add("Crestron.VTPro", VTPro);
      properties.Add("Crestron.SIMPL", SIMPL);
      properties.Add("Crestron.SIMPLCross", SIMPLCross);
      properties.Add("Crestron.CrestronDatabase", CrestronDatabase);
      properties.Add("Crestron.DeviceDatabase", DeviceDatabase);
      properties.Add("Crestron.Core3UI", Core3UI);
      properties.Add("Crestron.XPanelConvert", XPanelConvert);
      properties.Add("Crestron.D3Pro", D3Pro);
      properties.Add("Crestron.Engraver", Engraver);
      properties.Add("Crestron.CrestronStudio", Studio);

      // Goes through WriteEvent, so it is sent or queued like any other event. On the first call
      // it carries empty application name and version, because ApplicationStartupEvent sets those
      // after Initialize.
      WriteEvent(eventType: "Environment", eventName: "SystemInfo", properties: properties, analytics: analytics);
    }

    /// <summary>
    /// PlatformID stays "" off Windows. The key read by GetErrorProtocal is used both to build the
    /// configuration and as the instrumentation key.
    /// </summary>
    TelemetryClient GetAppInsightsClient()
    {
      string PlatformID = "";
      if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        PlatformID = RuntimeInformation.OSDescription;
      }

      TelemetryClient localClient = new TelemetryClient(
            new TelemetryConfiguration(_errorProtocal));

        localClient.Context.Component.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        // On first use these create and store the session and user identifiers in the registry.
        localClient.Context.Session.Id        = GetSessionId();
        localClient.Context.User   .Id        = GetUserId();
        localClient.Context.Device .OperatingSystem = PlatformID;
        localClient.InstrumentationKey        = _errorProtocal;
      
      return (localClient);
    }
    
    // Valid only for Windows Platform
    Dictionary<string, string> GetSystemInfoResponse()
    {
      // Runs the systeminfo command with hidden window and redirected output, collecting stdout
      // line by line through the async event. The parameterless WaitForExit also waits for
      // redirected async output to finish. If the process cannot start, the empty buffer yields
      // empty strings for all five fields.
      StringBuilder sb = new StringBuilder();
      try
      {
        ProcessStartInfo process_info         = new ProcessStartInfo("systeminfo");
        process_info.CreateNoWindow           = true;
        process_info.UseShellExecute          = false;
        process_info.RedirectStandardError    = true;
        process_info.RedirectStandardOutput   = true;
        process_info.WorkingDirectory         = "C:\\";
    
        using (Process processResults         = Process.Start(process_info))
        {
          processResults.OutputDataReceived  += (sender, args) => sb.AppendLine(args.Data);
          processResults.BeginOutputReadLine();
          processResults.WaitForExit();
        }

        // Echoes the raw output to the console as well.
        Console.WriteLine(sb.ToString());
      }
      catch (Exception)
      {
      }

      return ProcessResponse(sb.ToString());
    }

    Dictionary<string, string> ProcessResponse(string Output)
    {
        // Always sets all five keys, so callers can index them without checking.
        Dictionary<string, string> results = new Dictionary<string, string>();

        results["OSVersion"]      = ParseSystemInfoResponse(_osVersionRegex, Output);
        results["Manufacturer"]   = ParseSystemInfoResponse(_manufacturerRegex, Output);
        results["SystemModel"]    = ParseSystemInfoResponse(_systemModelRegex, Output);
        results["BIOSVersion"]    = ParseSystemInfoResponse(_biosVersionRegex, Output);
        results["Hotfixes"]       = ParseSystemInfoResponse(_hotfixesRegex, Output);

        return results;
    }

    /// <summary>
    /// Joins capture group 1 of every match with commas. Example: hotfix lines "[01]: KB5001" and
    /// "[02]: KB5002" build ",KB5001,KB5002", and Substring(1) drops the leading comma to give
    /// "KB5001,KB5002". No match returns "".
    /// </summary>
    string ParseSystemInfoResponse(string RegexStatement, string Output)
    {
      Regex regex  = new Regex(RegexStatement);
      string Value = "";
      if (regex.IsMatch(Output))
      {
        foreach (Match match in regex.Matches(Output))
        {
          Value = Value + "," + match.Groups[1].Value;
        }
      } 
      else
        return Value;
      return Value.Substring(1);
    }

    /// <summary>
    /// Public entry point: the first call initializes the engine. The name and version set here are
    /// stamped on every later event.
    /// </summary>
    public void ApplicationStartupEvent(string applicationName, string applicationVersion)
    {
      Initialize();

      ApplicationName    = applicationName   ;
      ApplicationVersion = applicationVersion;

      // The client exists only if a replay has already created it; otherwise the version is taken
      // from the assembly when it is created.
      if(_telemetry != null)
        _telemetry.Context.Component.Version = applicationVersion;

      WriteLogEvent  ("Application", "Start", CreateDictionaryFromFields(
            "Software", applicationName,
            "Version" , applicationVersion), 
            new Dictionary<string, double>());
    }

    /// <summary>
    /// Pairs consecutive arguments as key and value; a trailing odd argument is dropped. Example:
    /// ("Software","X","Version","1.0","extra") gives two entries. A repeated or null key makes Add
    /// throw.
    /// </summary>
    Dictionary<string, string> CreateDictionaryFromFields(params string[] dictionaryArray)
    {
      Dictionary<string, string> result = new Dictionary<string,string>();
      
      for (var x = 0; x + 1 < dictionaryArray.Length; x = x + 2)
      {
        result.Add(dictionaryArray[x], dictionaryArray[x + 1]);
      }

      return result;
    }

    /// <summary>
    /// For arguments given as name, value, name, value. A single string argument binds to the other
    /// overload, because C# prefers the non-expanded form.
    /// </summary>
    public void StoreCustomEvent(string eventName, params string[] customData)
    {
      WriteEvent("Custom", eventName, CreateDictionaryFromFields(customData),new Dictionary<string, double>());
    }

    /// <summary>
    /// Expects a JSON object of string values. Text that fails to parse goes to SecondChanceParser,
    /// and a JSON null becomes an empty map inside WriteEvent.
    /// </summary>
    public  void StoreCustomEvent(string eventName, string customData)
    {
      Dictionary<string, string> outputData = null;
      try
      {
        outputData = JsonConvert.DeserializeObject<Dictionary<string, string>>(customData);
      }
      catch (Exception)
      {
        outputData = SecondChanceParser(customData);
      }

      WriteEvent("Custom", eventName, outputData, new Dictionary<string, double>());
    }

    /// <summary>
    /// Splits "name=value|..." text, naming unnamed segments by their position. Example:
    /// "a=1|b=2|3" gives a=1, b=2 and Field2=3, since the index counts every match. A repeated name
    /// throws in Add, and the catch then adds the whole text as "UnformattedData" while keeping the
    /// entries already added.
    /// </summary>
    private Dictionary<string, string> SecondChanceParser(string customData)
    {
      var returnDictionary          = new Dictionary<string, string>();
      try 
      { 
        Regex RE                      = new Regex(_secondChanceRegex);
        int FieldIndex                = 0;
        foreach (Match ThisMatch in RE.Matches(customData))
        {
          var FieldName               = ThisMatch.Groups[1].Value;
          var FieldValue              = ThisMatch.Groups[2].Value;
          if (FieldName == "" || FieldName == null)
          {
              FieldName = "Field" + FieldIndex.ToString();
          }
          FieldIndex++;
          returnDictionary.Add(FieldName, FieldValue);
        }
      }
      catch (Exception)
      {
        returnDictionary.Add("UnformattedData", customData);
      }

      return returnDictionary;
    }

    /// <summary>
    /// Thin pass-through to WriteEvent.
    /// </summary>
    void WriteLogEvent(string eventType, string eventName, Dictionary<string, string> properties, Dictionary<string, double> analytics)
    {
      WriteEvent(eventType, eventName, properties, analytics);
    }

/// <summary>
/// Under the session lock, adds reserved "__" properties, which overwrite caller entries with the
/// same keys in the caller's dictionary. The event is then sent or queued, and Flush runs. Monitor
/// locks are reentrant, so Flush can take the same lock again here.
/// </summary>
void WriteEvent(string eventType, string eventName, Dictionary<string, string> properties = null, Dictionary<string, double> analytics = null)
{
    lock (AnalyticsEngineSessionLock)
    {
        if (properties == null)
            properties = new Dictionary<string, string>();

        if (IsInternal)
            properties["__Internal"] = IsInternal.ToString();

        properties["__AppName"] = ApplicationName;
        properties["__AppVersion"] = ApplicationVersion;
        properties["__IsOnline"] = IsOnline.ToString();

        try
        {
            // Day/month/year, 24-hour time and UTC offset; on a formatting exception the fallback
            // below uses UTC with the current culture's default format.
            properties["__EventTime"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss zzz");
        }
        catch (FormatException)
        {
            properties["__EventTime"] = DateTime.UtcNow.ToString();
        }
        catch (ArgumentOutOfRangeException)
        {
            properties["__EventTime"] = DateTime.UtcNow.ToString();
        }

        if (IsConnected && IsTracking)
        {
            // The telemetry event name joins type and name, for example "Custom:Save".
            _telemetry.TrackEvent(eventType + ":" + eventName, properties, analytics);
        }
        else
            OfflineEventList.Add(new EventArchive(eventType, eventName, ApplicationName, ApplicationVersion, GetSessionId(), properties, analytics));

            // Runs after every event, sent or queued, still inside the session lock.
            Flush();
        }
    }

    /// <summary>
    /// When connected, flushes the client's buffer. Otherwise the whole queue is serialized to the
    /// current archive, and FileMode.Create overwrites it each time, so the file holds every event
    /// queued since the last rotation or replay.
    /// </summary>
    internal void Flush()
    {
      if (IsConnected) 
      {
        _telemetry.Flush();        
      }
      else
      {
            lock (AnalyticsEngineSessionLock)
            {
                try
                {
                    IFormatter formatter = new BinaryFormatter();

                    using (FileStream stream = new FileStream(PathToOfflineEvents, FileMode.Create, FileAccess.Write))
                    {
                        formatter.Serialize(stream, OfflineEventList);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
    /// <summary>
    /// Created once by type initialization, which the runtime performs a single time even when
    /// threads race.
    /// </summary>
    private static readonly AnalyticsEngine _instance = new AnalyticsEngine ();


    // ***************************************************************
    // Data Elements
    // ***************************************************************
    private String ErrorDLL        = "CmDeviceError.dll";
    /// <summary>
    /// Empty until GetErrorProtocal succeeds; afterwards it holds the hyphenated GUID used as the
    /// telemetry key.
    /// </summary>
    private String _errorProtocal  = "";

    private TelemetryClient _telemetry                  = null;
      
    /// <summary>
    /// Optional "name=" made of letters, underscore or hyphen, then a value up to the next "|",
    /// which is consumed if present.
    /// </summary>
    String _secondChanceRegex                       = @"(?:([A-Za-z_\-]+)=)?([^\|]+)\|?";

    /// <summary>
    /// Used only as byte offsets in GetErrorProtocal.
    /// </summary>
    Int32  BufferSize                               = 46603;
    Int32  Timeout                                  = 326;

    /// <summary>
    /// Becomes true only after a telemetry key is read successfully; it gates replay and client
    /// creation.
    /// </summary>
    Boolean AttemptConnect                          = false;
    Boolean IsInitialized                           = false;

    Boolean IsInternal                              = false;
    /// <summary>
    /// Defaults to true; only the matching-domain path in Initialize can clear it.
    /// </summary>
    Boolean IsTracking                              = true;

    /// <summary>
    /// Reported on every event as "__IsOnline".
    /// </summary>
    Boolean IsOnline                                = false;

    /// <summary>
    /// Raw text of the last downloaded settings file.
    /// </summary>
    String  AnalyticsTrackingFile                   = "{}";

    string WriteToken                               = "<write-token>";

    /// <summary>
    /// On the Initialize and timer paths these are taken in the order ServerLock,
    /// TestConnectionLock, ErrorProtocalLock, AnalyticsEngineSessionLock; new code should keep that
    /// order.
    /// </summary>
    readonly Object ServerLock                      = new Object();
    readonly Object TestConnectionLock              = new Object();
    readonly Object ErrorProtocalLock               = new Object();
    readonly Object AnalyticsEngineSessionLock      = new Object();

    /// <summary>
    /// Downloaded by TestConnection and passed to each archived event on replay.
    /// </summary>
    Dictionary<string, Boolean> TrackingSettings    = new Dictionary<string, Boolean>();

    string AzureKey                                 = "<azure-key>";
    string APIAccessToken                           = "<api-access-token>";

    /// <summary>
    /// True only while TestConnection runs its replay; WriteEvent and Flush use it to choose
    /// between sending and queuing.
    /// </summary>
    Boolean IsConnected                             = false;

    /// <summary>
    /// Shared queue of unsent events, guarded by AnalyticsEngineSessionLock and mirrored into the
    /// current archive by Flush.
    /// </summary>
    List< EventArchive > OfflineEventList           = new List<EventArchive>();

    // ***************************************************************
    // Application Data Elements
    // ***************************************************************
    string analyticsEngineSessionIdentifier         = "";
    
    /// <summary>
    /// Filled once by WriteInitialStartUpEvent.
    /// </summary>
    string OSLanguage                               = "";
    string OSType                                   = "";
    string OSplatform                               = "";
    string OSVersion                                = "";
    string OSArchitecture                           = "";
    string OSFullName                               = "";
    string OS64Bit                                  = "";

    int    CPULogicalProcessor                      = 0;
    ulong  RAMSize                                  = 0;
    ulong  VRAMSize                                 = 0;

    int    NumberOfMonitors                         = 0;
    string ScreenResolution                         = "";
    string NETVersions                              = "";

    string GPUInfo                                  = "";

    string ComputerType                             = "";

    /// <summary>
    /// Set by ApplicationStartupEvent and stamped into each event and archive entry.
    /// </summary>
    string ApplicationName                          = "";
    string ApplicationVersion                       = "";

    /// <summary>
    /// "" marks "not yet created" for GetSessionId, as it does for _userId in GetUserId.
    /// </summary>
    string _sessionId                               = "";

    string _userId                                  = "";

    // System Info Regex Lookup Statements
    string _osVersionRegex                          = @"\sOS Version:\s*([^\r\n]+)";
    /// <summary>
    /// Like the OS pattern above, each pattern captures the rest of the line after its label. The
    /// leading \s needs whitespace before the label, which also keeps "BIOS Version:" from matching
    /// the OS pattern.
    /// </summary>
    string _manufacturerRegex                       = @"\sSystem Manufacturer:\s*([^\r\n]+)";
    string _systemModelRegex                        = @"\sSystem Model:\s*([^\r\n]+)";
    string _biosVersionRegex                        = @"\sBIOS Version:\s*([^\r\n]+)";
    /// <summary>
    /// Matches numbered list entries such as " [01]: KB5001 " and captures only the KB identifier.
    /// </summary>
    string _hotfixesRegex                           = @"\s\[[0-9]+\]:\s+(KB[0-9]+)\s";
}
}
