/*
 * Runs the monitor against a machine file built from BaseMachine with each test's JSON parts
 * merged over it, then checks what the stubs wrote back to that file and what the monitor wrote to
 * its report. Most tests call the private Start through reflection on a fresh monitor instance.
 * One test launches the monitor assembly as a child process instead. The constructor gives each
 * test its own folder, pointing PSDR_MACHINE and TMPDIR at it, and resets two static fields that
 * would otherwise carry over between tests. Serve supplies a one-shot loopback HTTP server for the
 * config download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IXVEVO.PrinterHealthMonitor;
using IXVEVO.PrinterHealthMonitor.AppService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterHealthMonitor.Tests
{
    // The tests share PSDR_MACHINE, TMPDIR and the monitor's static fields, so they stay in this
    // one class, which xunit runs one test at a time, and each resets what it relies on.
    public class HPPrinterHealthMonitorTests : IDisposable
    {
        /// <summary>
        /// Serve answers 200 only for a request to this exact path; any other path gets 404 with
        /// the same body.
        /// </summary>
        private const string ConfigPath = "/pub/softlib/software13/printers/ModernPSDr/PsdrMonitorConfig.xml";
        /// <summary>
        /// The report is read from the test folder under this fixed name.
        /// </summary>
        private const string ReportName = "mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt";

        // The companion app is installed and answers; nothing listens at the download origin.
        private const string BaseMachine = @"{
            'psdrServiceRunning': true,
            'downloadOrigin': 'http://127.0.0.1:1',
            'installedApps': [ 'AD2F1837.HPPrinterControl_v10z8vjag6ke6' ],
            'appServices': { 'AD2F1837.HPPrinterControl_v10z8vjag6ke6/InProcessAppService': {
                'userOptInValue': 'True', 'hpSmartAppDeployedUUID': 'app-uuid', 'hpSmartVersion': '1.2.3', 'hpSmartAppStackType': 'Pre Production' } } }";

        /// <summary>
        /// This is static, so it is read once, before any constructor sets TMPDIR; on Unix
        /// Path.GetTempPath follows TMPDIR, and Dispose restores TMPDIR from this value.
        /// </summary>
        private static readonly string OriginalTempPath = Path.GetTempPath();
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets a new GUID-named folder
        /// under the real temp path.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(OriginalTempPath, Guid.NewGuid().ToString())).FullName;

        private string MachineFile => Path.Combine(folder, "machine.json");

        public HPPrinterHealthMonitorTests()
        {
            Environment.SetEnvironmentVariable("PSDR_MACHINE", MachineFile);
            Environment.SetEnvironmentVariable("TMPDIR", folder);
            // These statics keep their values from one Start to the next inside the test process.
            // If a field is renamed in the monitor, GetField returns null and SetValue throws.
            typeof(HPPrinterHealthMonitor).GetField("isRQueueInstalled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(HPPrinterHealthMonitor).GetField("DiagnosticsOutputBuffer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
        }

        /// <summary>
        /// PSDR_MACHINE is left pointing at the deleted folder; the next test's constructor
        /// overwrites it.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", OriginalTempPath);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Walks up from the test output directory until an ancestor holds stubs/machine.json. If
        /// none does, the walk reaches the root, GetDirectoryName gives null and Path.Combine
        /// throws.
        /// </summary>
        private static string ExampleMachine()
        {
            string directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "machine.json")))
            {
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return File.ReadAllText(Path.Combine(directory, "stubs", "machine.json"));
        }

        /// <summary>
        /// Later parts win on the same key, and nested objects merge key by key. Arrays are
        /// replaced whole, so the part { 'installedApps': [] } empties the base list and
        /// IsAppInstalled then gives NO_RESULT.
        /// </summary>
        private void WriteMachine(params string[] parts)
        {
            JObject machine = JObject.Parse(BaseMachine);
            foreach (string part in parts)
            {
                machine.Merge(JObject.Parse(part), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
            File.WriteAllText(MachineFile, machine.ToString());
        }

        /// <summary>
        /// The file is re-read after Start so the assertions see every key the stubs set. An
        /// exception inside Start reaches the test wrapped in TargetInvocationException.
        /// </summary>
        private JObject RunStart(params string[] parts)
        {
            WriteMachine(parts);
            typeof(HPPrinterHealthMonitor).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new HPPrinterHealthMonitor(), null);
            return JObject.Parse(File.ReadAllText(MachineFile));
        }

        private string Report() => File.ReadAllText(Path.Combine(folder, ReportName));

        /// <summary>Serves body once at the config's path on a free loopback port; returns the origin.</summary>
        private static string Serve(string body)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Fire-and-forget: only the first request is answered, then the listener stops, so a
            // second fetch finds no server.
            _ = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.StatusCode = context.Request.Url.AbsolutePath == ConfigPath ? 200 : 404;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Stop();
            });
            return $"http://127.0.0.1:{port}";
        }

        [Fact]
        public void ServiceNotRunning_DoesNothingElse()
        {
            // With the service reported as not running, Start must set none of these keys.
            JObject machine = RunStart("{ 'psdrServiceRunning': false, 'installedApps': [] }");

            Assert.Null(machine["settings"]);
            Assert.Null(machine["spoolerRunning"]);
            Assert.Null(machine["djRipInstalled"]);
        }

        [Fact]
        public void DownloadedConfig_ReachesInitializeAndScheduledTask()
        {
            // The expected opt-in is false even though the base app service answers 'True'.
            string origin = Serve("{ 'telemetrySendingSetting': 1, 'telemetrySendingFrequency': 24, 'telemetryEnabledPrintersList': [ 'Jet 4100' ], 'taskList': [ { 'taskName': 'Monitor' } ] }");

            // This origin replaces the unreachable one, so the stub's DownloadFile sends the
            // config URL's path to the Serve listener.
            JObject machine = RunStart($"{{ 'downloadOrigin': '{origin}' }}");

            Assert.False((bool)machine["settings"]["userOptInValue"]);
            Assert.Equal(24, (int)machine["settings"]["telemetrySendingFrequency"]);
            Assert.Equal(new[] { "Jet 4100" }, machine["settings"]["telemetryEnabledPrinterList"].ToObject<string[]>());
            Assert.Equal("Monitor", (string)machine["scheduledTasks"][0]["taskName"]);
        }

        [Fact]
        public void WithoutDownload_CompanionAppSettingsReachInitializeWithDefaultFrequency()
        {
            // The base origin refuses connections, so the download gives null and only the
            // companion app's answers feed Initialize.
            JObject settings = (JObject)RunStart()["settings"];

            Assert.True((bool)settings["userOptInValue"]);
            Assert.Equal("app-uuid", (string)settings["hpSmartAppDeployedUUID"]);
            // The app answers under hpSmartVersion, but the setting is named
            // hpSmartInstalledVersion.
            Assert.Equal("1.2.3", (string)settings["hpSmartInstalledVersion"]);
            // The app's 'Pre Production' becomes the enum name PreProduction, which
            // StringEnumConverter writes as text.
            Assert.Equal("PreProduction", (string)settings["hpSmartAppStackType"]);
            Assert.Equal(10, (int)settings["telemetrySendingFrequency"]);
        }

        [Fact]
        public async Task CompanionAppAbsent_GivesAppNotInstalledAndDefaultSettings()
        {
            // No machine file is written: the machine has no app service.
            HpSmartAppConfigInfoResponse response = await AppServiceClient.FetchAppConfigInfoFromHPSmart();

            Assert.Equal("AppNotInstalled", response.Status);
            Assert.False(response.psdrConfigSettings.userOptInValue);
            Assert.Null(response.psdrConfigSettings.hpSmartAppDeployedUUID);
        }

        [Fact]
        public void QueueSelection_TakesMatchedHPAndMicrosoftQueuesOnly()
        {
            // An HP queue without port data or container ID matches no device and ends no selection.
            JObject example = JObject.Parse(ExampleMachine());
            ((JArray)example["printQueues"]).Insert(1, JObject.Parse("{ 'Name': 'Jet 9900', 'Manufacturer': 'HP' }"));
            // The second part restores the unreachable origin, so any downloadOrigin set in the
            // example file has no effect.
            RunStart(example.ToString(), "{ 'downloadOrigin': 'http://127.0.0.1:1' }");

            // Every queue of the example has a test without a result, so each selected queue is named.
            string[] diagnosed = Regex.Matches(Report(), @"Null response received for \[(.*)\]").Select(match => match.Groups[1].Value).Distinct().ToArray();
            // Distinct collapses the several null-result tests of one queue into a single name,
            // and the order follows the report.
            Assert.Equal(new[] { "IXVEVO Smart Printing", "Jet 4100 (network)", "IXVEVO Jet 5200 series", "Jet 6300 (NPI6300)", "Jet 7400" }, diagnosed);
        }

        [Fact]
        public void Diagnostics_ReportHoldsEveryTestOfEachQueue()
        {
            // Only one result is stored: PRINT_QUEUE for Queue A. Every other test of the three
            // TestId values gets a null response from RunSingleTest.
            RunStart(@"{
                'printQueues': [ { 'Name': 'Queue A', 'Manufacturer': 'HP', 'IsRoamQueue': true }, { 'Name': 'Queue B', 'Manufacturer': 'HP', 'IsRoamQueue': true } ],
                'testResults': { 'Queue A': { 'PRINT_QUEUE': {
                    'DiagnoseInfo': { 'Result': 'PROBLEMS_DETECTED', 'DetectedProblemsList': [ { 'Description': 'Queue is paused' } ] },
                    'FixInfo': { 'Result': 'FIXED', 'AttemptedFixActionList': [ { 'ProblemId': 'QUEUE_PAUSED', 'Description': 'Resumed the queue', 'Status': 'FIXED' } ] } } } } }");

            string report = Report();
            Assert.Contains("TEST ID: PRINT_QUEUE", report);
            Assert.Contains("Print Queue Name: Queue A", report);
            Assert.Contains("DIAGNOSE RESULT CODE: PROBLEMS_DETECTED", report);
            Assert.Contains("=====> Queue is paused", report);
            Assert.Contains("[Resumed the queue] [FIXED]", report);
            // Queue A lacks PRINT_SPOOLER and PRINTER_CONNECTIVITY results, which gives 2 null
            // responses. Queue B lacks all three, which gives 3.
            Assert.Equal(2, Regex.Matches(report, @"Null response received for \[Queue A\]").Count);
            Assert.Equal(3, Regex.Matches(report, @"Null response received for \[Queue B\]").Count);
        }

        [Theory]
        [InlineData("127.0.0.99", "127.0.0.11")]   // IPv4 target, printer found over IPv6: its IPv4 address is asked over LEDM and written
        [InlineData(" 127.0.0.11 ", " 127.0.0.11 ")] // unchanged address: no SetUPB, so the stored text stays untrimmed
        public void RQueueTarget_IsWrittenOnlyWhenTheAddressChanged(string storedAddress, string expectedAddress)
        {
            // The upb part merges into whatever upb the example file holds, so only this queue's
            // address key is replaced.
            JObject machine = RunStart(ExampleMachine(), $"{{ 'downloadOrigin': 'http://127.0.0.1:1', 'upb': {{ 'IXVEVO Smart Printing': {{ 'JobLocalNW_Device_IPAddress': '{storedAddress}' }} }} }}");

            Assert.Equal(expectedAddress, (string)machine["upb"]["IXVEVO Smart Printing"]["JobLocalNW_Device_IPAddress"]);
        }

        [Theory]
        [InlineData("{ 'userType': 'STANDARD', 'printQueues': [ { 'Name': 'IXVEVO Smart Printing', 'Manufacturer': 'Microsoft', 'IsRoamQueue': true } ] }", "upgraded")]
        [InlineData("{ 'userType': 'HPPLUS' }", "installed")]
        [InlineData("{ 'userType': 'STANDARD' }", null)]
        public void SmartDriver_UpgradedWithRoamQueueElseInstalledForPlusUserOnly(string machinePart, string expectedDriver)
        {
            // Case 1: a STANDARD user with a roam queue gets "upgraded". Case 2: an HPPLUS user
            // with no queues gets "installed". Case 3: a STANDARD user with neither leaves the key
            // null.
            Assert.Equal(expectedDriver, (string)RunStart(machinePart)["smartDriver"]);
        }

        [Fact]
        public void CompanionAppNotInstalled_RemovesTheMonitorAndExitsWithZero()
        {
            WriteMachine("{ 'installedApps': [] }");
            // This path ends with a process exit code, so the monitor runs as its own process.
            // ProcessStartInfo.Environment starts as a copy of this process's environment, so
            // TMPDIR carries over and only PSDR_MACHINE is set explicitly.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(HPPrinterHealthMonitor).Assembly.Location) { RedirectStandardOutput = true };
            start.Environment["PSDR_MACHINE"] = MachineFile;

            using (Process monitor = Process.Start(start))
            {
                // Draining stdout before waiting keeps the child from blocking on a full pipe,
                // since the logger writes every line to the console.
                monitor.StandardOutput.ReadToEnd();
                // WaitForExit returns false if the monitor has not exited within 20 seconds.
                Assert.True(monitor.WaitForExit(20000));
                Assert.Equal(0, monitor.ExitCode);
            }

            JObject machine = JObject.Parse(File.ReadAllText(MachineFile));
            Assert.False((bool)machine["djRipInstalled"]);
            Assert.False((bool)machine["monitorServiceRegistered"]);
            Assert.False((bool)machine["ntServiceAndMonitorInstalled"]);
            // Removal must not install or upgrade the smart driver.
            Assert.Null(machine["smartDriver"]);
        }

        [Theory]
        [InlineData("127.0.0.1", true, true)]
        [InlineData("::1", true, false)]
        [InlineData("10.1", false, false)]      // short forms that IPAddress would accept are refused
        [InlineData("127.0.0.999", false, false)]
        [InlineData(" ", false, false)]
        public void ValidateIPAddress_AcceptsDottedFourPartOrColonAddressesOnly(string address, bool expectedValid, bool expectedIpV4)
        {
            // Starting from true shows whether the method clears the flag: "::1" and every refused
            // input leave it false.
            bool isIpV4 = true;

            Assert.Equal(expectedValid, HPPrinterHealthMonitor.ValidateIPAddress(address, ref isIpV4));
            Assert.Equal(expectedIpV4, isIpV4);
        }

        [Theory]
        [InlineData("{ 'telemetrySendingFrequency': 1 }", 1)]
        [InlineData("{ 'telemetrySendingFrequency': 100 }", 100)]
        [InlineData("{ 'telemetrySendingFrequency': 0 }", 10)]
        [InlineData("{ 'telemetrySendingFrequency': 101 }", 10)]
        [InlineData("{ }", 10)]
        public void TelemetrySendingFrequency_OutsideOneToHundredFallsBackToTen(string configJson, int expectedFrequency)
        {
            // GetTelemetrySendingFrequency is private, so it is reached by reflection. Invoke
            // returns the int boxed, and Assert.Equal compares the boxed values.
            MethodInfo method = typeof(HPPrinterHealthMonitor).GetMethod("GetTelemetrySendingFrequency", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(expectedFrequency, method.Invoke(new HPPrinterHealthMonitor(), new object[] { configJson }));
        }
    }
}
