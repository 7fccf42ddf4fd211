/*
 * Runs one monitoring pass for installed print queues: when the diagnostics service is running, it
 * applies telemetry and scheduling settings from app config info and a downloaded configuration,
 * then either removes itself when the companion app is reported absent or diagnoses queues. Queue
 * selection keeps queues whose manufacturer passes a name filter and maps them onto discovered
 * online printers by container UUID, then full model name, host name or USB model name, each gated
 * by a connection-type check. Every test ID runs against each selected queue, and the formatted
 * results go to the console and into a static buffer that is written to a temp report file. Seeing
 * a roaming queue sets a static flag that later triggers re-reading the queue's stored target IP
 * and UUID, matching them to a discovered printer, writing back a changed address and upgrading
 * the driver. That update reads the online printer list kept on the instance, so RunAllTests must
 * run before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Hp.PrintHealthMonitor.Constants;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Enums;
using Hp.PrintScanDoctor.FunctionProvider;
using Hp.PrintScanDoctor.Shared.Utils;

using IXVEVO.PrinterHealthMonitor.AppService;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace IXVEVO.PrinterHealthMonitor
{
    /// <summary>
    /// Main creates a single instance and calls Start, so the instance fields last for one pass,
    /// while the static buffer, file name and roaming-queue flag are shared across the class.
    /// </summary>
    class HPPrinterHealthMonitor
    {
        //
        // This is a sample C# executable application to show how to use PSDrCLib managed class library DLL to 
        // perform printer diagnostics with it.
        //
        // This utility will find all installed IXVEVO printer queues and discover + diagnose them.
        //

        #region Private variables
        private static string absolutefilename = null;
        /// <summary>
        /// Collects the formatted text of every test result in the order queues and tests run, then
        /// is written whole to the report file at the end of RunAllTests. If RunAllTests throws, it
        /// is overwritten with the exception message, so the text collected so far is dropped.
        /// </summary>
        private static string DiagnosticsOutputBuffer = "";
        /// <summary>
        /// This name and the IP-address property name below are compared with the name attribute of
        /// each PROPERTY element in the GetUPB reply. The command XML built in the Get and Set
        /// methods spells the same names literally, so a rename must change both places.
        /// </summary>
        private static string rQueueTargetPrinterUuidPropertyName = "JobCloudPrinterUUID";
        private static string rQueueTargetPrinterIpAddressPropertyName = "JobLocalNW_Device_IPAddress";
        /// <summary>
        /// Every element nested under any element with this name is searched for the two
        /// properties.
        /// </summary>
        private static string RootPropertyName = "PROPERTIES";
        private static string PropertyAttributeName = "name";
        /// <summary>
        /// Filled by GetSelectedQueuesToDiagonase and later read by
        /// PerformRqueueTargetPrinterUuidAndIpMatch. It stays null if discovery never ran or threw,
        /// and the readers then iterate an empty sequence.
        /// </summary>
        private List<Hp.PrintScanDoctor.Enums.HPDevice> onlinePrinters;
        private Hp.PrintScanDoctor.PrintScanDoctor psdr;
        /// <summary>
        /// Set to true once any roaming queue is seen during selection, and never reset in this
        /// class. ExecuteMonitorTask reads it only after RunAllTests, which is what gives it a
        /// value.
        /// </summary>
        private static bool isRQueueInstalled = false;
        #endregion
        #region private methods
        /// <summary>
        /// Codes compared with the downloaded telemetrySendingSetting. Any other value, including 0
        /// from a failed read, leaves the opt-in value as the app config supplied it.
        /// </summary>
        private const int DontSendTelemetry = 1;
        private const int SendTelemetryForSelectedModels = 2;
        /// <summary>
        /// Bounds for telemetrySendingFrequency. For example, a downloaded 0 or 150 falls outside
        /// 1..100 and is replaced by 10, while 24 is kept.
        /// </summary>
        private const int DefaultTelemetrySendingFrequency = 10;
        private const int MinTelemetrySendingFrequency = 1;
        private const int MaxTelemetrySendingFrequency = 100;

        public HPPrinterHealthMonitor()
        {
            // The field is always null inside the constructor, so each instance creates its own
            // diagnostics object here.
            psdr = psdr ?? new Hp.PrintScanDoctor.PrintScanDoctor();
        }

        #region IPC to communicate with IXVEVO Smart App
        /// <summary>
        /// Blocks on the asynchronous app-service fetch and returns its response. Any failure,
        /// including one the task rethrows wrapped in an AggregateException, is logged and yields
        /// null, which the caller replaces with a default response.
        /// </summary>
        private HpSmartAppConfigInfoResponse GetAppConfigInfoFromHPSmart()
        {
            Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse response = null;

            try
            {
                // Task.Run starts the async call on the thread pool so this synchronous method can
                // wait on it with Wait and then read Result.
                Task<HpSmartAppConfigInfoResponse> task = Task<HpSmartAppConfigInfoResponse>.Run(async () =>
                {
                    return await AppService.AppServiceClient.FetchAppConfigInfoFromHPSmart();
                });

                task.Wait();
                response = task.Result;
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogExit();
            return response;
        }
        #endregion

        /// <summary>
        /// Get formatted printer diagnostics data for a given print queue to be printed or pushed to the report file.
        /// </summary>
        /// <returns>a formatted string</returns>
        private string GetFormattedStringForRunSingleTest(string printQueueName, PsdrTestResponse response)
        {
            // Builds one text block per test response. The block is assigned only after every part
            // has been built, so an exception part way through, such as a null DiagnoseInfo or
            // FixInfo, is logged and the method returns an empty string.
            string formattedString = "";
            string detectedProblemsListAll = "";
            string fixAttemptedActionList = "";

            // A null response still produces a visible one-line note naming the queue, so the
            // report shows that the test returned nothing.
            if (response == null)
            {
                return "\r\nNull response received for [" + printQueueName + "]";
            }

            try
            {
                // Problems are listed only when the diagnose result is PROBLEMS_DETECTED. If the
                // list itself is null, the header is still written with no entries under it.
                if (response.DiagnoseInfo.Result == PsdrResult.PROBLEMS_DETECTED)
                {
                    detectedProblemsListAll += "\tLIST OF PROBLEMS DETECTED:" + System.Environment.NewLine;
                    foreach (var problem in response.DiagnoseInfo.DetectedProblemsList ?? Enumerable.Empty<Problem>())
                    {
                        detectedProblemsListAll += "\t\t=====> " + problem.Description + System.Environment.NewLine;
                    }
                    detectedProblemsListAll += System.Environment.NewLine;
                }


                // The fix section is written whenever the list is non-null, so an empty list gives
                // the header alone.
                if (response.FixInfo.AttemptedFixActionList != null)
                {
                    fixAttemptedActionList += "\r\n\r\n\tLIST OF AUTO FIX ACTIONS PERFORMED:";
                    foreach (var fixActionStatus in response.FixInfo.AttemptedFixActionList ?? Enumerable.Empty<FixAction>())
                    {
                        // ProblemId is padded to 30 characters so that the descriptions and
                        // statuses of consecutive lines start in the same columns.
                        fixAttemptedActionList += string.Format("\r\n\t\t====> [{0}] [{1}] [{2}]", fixActionStatus.ProblemId.ToString().PadRight(30), fixActionStatus.Description, fixActionStatus.Status);
                    }
                }

                string diagnoseResultMessage = "";
                if (!string.IsNullOrEmpty(response.DiagnoseInfo.Message))
                {
                    diagnoseResultMessage = "\tDIAGNOSE RESULT MESSAGE: " + response.DiagnoseInfo.Message + "\r\n\r\n";
                }

                string fixResultMessage = "";
                if (!string.IsNullOrEmpty(response.FixInfo.Message))
                {
                    fixResultMessage = "\n\tFIX RESULT MESSAGE:" + response.FixInfo.Message + "\r\n\r\n";
                }

                // Section order: test ID, queue name, elapsed time, diagnose code and message,
                // problems, fix code and message, fix actions. The optional parts add nothing when
                // their source is empty.
                formattedString = string.Format("\tTEST ID: {0}\r\n\r\n", response.Id) +
                    "\tPrint Queue Name: " + printQueueName + "\r\n\r\n" +
                    string.Format("\tTIME ELAPSED: {0}\r\n\r\n", response.TimeElapsed) +
                    string.Format("\tDIAGNOSE RESULT CODE: {0}\r\n\r\n", response.DiagnoseInfo.Result) +
                    diagnoseResultMessage +
                    detectedProblemsListAll +
                    string.Format("\tFIX RESULT CODE: {0}", response.FixInfo.Result) +
                    fixResultMessage +
                    fixAttemptedActionList + "\r\n\r\n\r\n";
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return formattedString;
        }

        /// <summary>
        /// Temp path to dump the diagnostics output log
        /// </summary>
        private string PrintReportFileName
        {
            get
            {
                // Fills the TempLogFileName format with the temp directory as the first argument
                // and the directory separator as the second, so the report lands under the user's
                // temp path.
                return string.Format(PrintHealthMonitorConstants.TempLogFileName, Path.GetTempPath(), Path.DirectorySeparatorChar);
            }
        }


        /// <summary>
        /// Returns true unconditionally, so the report file is written on every run.
        /// </summary>
        private bool IsLogDumpingEnabled()
        {
            return true;
        }

        /// <summary>
        /// File.WriteAllText replaces any earlier report with the current buffer. RunAllTests calls
        /// this outside its try block, so a write failure propagates through Start to the catch in
        /// Main.
        /// </summary>
        private void WriteDiagonasticData()
        {
            LoggerUtil.LogEntry();
            if (IsLogDumpingEnabled())
            {
                absolutefilename = PrintReportFileName;
                File.WriteAllText(absolutefilename, DiagnosticsOutputBuffer);
                LoggerUtil.LogInfo("Diagnostics report written to " + absolutefilename);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Formats each response for one queue, prints it, and appends it to the shared buffer in
        /// the same order the tests ran.
        /// </summary>
        private void WriteDiagonasticData(string printQueueName, List<PsdrTestResponse> responses)
        {
            LoggerUtil.LogEntry();
            foreach (var response in responses)
            {
                string formattedString = GetFormattedStringForRunSingleTest(printQueueName, response);
                Console.WriteLine(formattedString);
                DiagnosticsOutputBuffer += formattedString;
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// The ref parameter lets the caller's list be created lazily. It stays null when no queue
        /// is ever added, and a queue matched by several rules is stored once because duplicates
        /// are skipped.
        /// </summary>
        private void AddPrintQueue(string printQueueName, ref List<string> printQueueList)
        {
            printQueueList = printQueueList ?? new List<string>();

            if (!printQueueList.Contains(printQueueName))
            {
                LoggerUtil.LogInfoWithContext3("Added Print queue to the list of queues to be diagnosed", printQueueName);
                printQueueList.Add(printQueueName);
            }
        }

        /// <summary>
        /// The connection check applies only when the port PnP data is non-empty, which otherwise
        /// lets the queue be added without a check. For example, a NETWORK device with port data
        /// "USB001" is rejected, and a USB device whose port data lacks "usb" is rejected too.
        /// </summary>
        private bool CheckConnectionTypeAndAddPrintQueue(SystemPrintQueue printQueue, HPDevice device, ref List<string> printQueueList)
        {
            bool isAdded = false;

            // Check for connection type matching
            if (!string.IsNullOrEmpty(printQueue.PortNamePnPData))
            {
                if (device.Connection == DeviceConnection.NETWORK && printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfoWithContext("Connection type mismatch. [Device:NETWORK] [PrintQueue:USB]. Skipping this queue");
                    return isAdded;
                }
                else if (device.Connection == DeviceConnection.USB && !printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfoWithContext("Connection type mismatch. [Device:USB] [PrintQueue:NETWORK]. Skipping this queue");
                    return isAdded;
                }
            }

            isAdded = true;
            AddPrintQueue(printQueue.Name, ref printQueueList);

            return isAdded;
        }

        /// <summary>
        /// A case-insensitive substring test, so any manufacturer string that contains "hp",
        /// "hewlett" or "microsoft" anywhere passes. A null manufacturer fails.
        /// </summary>
        private bool IsHPOrMicrosoftQueue(SystemPrintQueue printQueue)
        {
            if (null == printQueue.Manufacturer)
            {
                return false;
            }

            return printQueue.Manufacturer.ToLower().Contains("hp")
            || printQueue.Manufacturer.ToLower().Contains("hewlett")
            || printQueue.Manufacturer.ToLower().Contains("microsoft");
        }

        /// <summary>
        /// Tries the devices in discovery order and stops at the first one whose UUID occurs in the
        /// queue's container ID and whose connection check passes. A UUID hit that fails the
        /// connection check moves on to the next device.
        /// </summary>
        private bool PerformUuidMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<string> printQueueList)
        {
            bool isAdded = false;

            foreach (var device in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {
                // When ContainerIDPnPData is null, the null-conditional chain yields null, which
                // is not equal to true, so the device is skipped without an exception.
                if (!string.IsNullOrWhiteSpace(device.UUId) && printQueue.ContainerIDPnPData?.ToLower().Contains(device.UUId.ToLower()) == true)
                {
                    //
                    // Print queue uses UUId based IP. Found UUId match. Add this print queue to the list.
                    //
                    LoggerUtil.LogInfoWithContext3("Found UUId match for model=" + device.ModelName + ", IP=", device.IpAddress);
                    isAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if( isAdded )
                    {
                        break;
                    }
                }
            }

            return isAdded;
        }

        /// <summary>
        /// Fallback used only after the UUID match adds nothing. For each device the three rules
        /// are tried in order: exact full model name ignoring case, then host name, then USB model
        /// name. The first rule that adds the queue ends the search.
        /// </summary>
        private bool PerformFullModelNameMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<string> printQueueList)
        {
            bool isAdded = false;

            if (string.IsNullOrEmpty(printQueue.Name))
            {
                return isAdded;
            }

            foreach (var device in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {
                if (!string.IsNullOrEmpty(device.FullModelName) && printQueue.Name.Equals(device.FullModelName, StringComparison.CurrentCultureIgnoreCase))
                {
                    //
                    // network attached printer with full model name match
                    //
                    LoggerUtil.LogInfoWithContext3("Found FullMdl match for " + device.FullModelName + ", IP=", device.IpAddress);
                    isAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if (isAdded)
                    {
                        break;
                    }
                }

                // Unlike the full model name rule, this is a case-sensitive substring test: the
                // host name only has to appear somewhere in the queue name.
                if (!string.IsNullOrEmpty(device.HostName) && printQueue.Name.Contains(device.HostName))
                {
                    //
                    // network printer uses hostnames and HOSTNAME match is found
                    //
                    LoggerUtil.LogInfoWithContext3("Found HN match for " + device.HostName + ", IP=", device.IpAddress);
                    isAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if (isAdded)
                    {
                        break;
                    }
                }

                // Applies only to queues whose port data mentions usb, and requires the queue name
                // to equal the device model name ignoring case.
                if (!string.IsNullOrEmpty(printQueue.Name) && printQueue.PortNamePnPData?.ToLower().Contains("usb") == true &&
                    printQueue.Name.ToLower().Equals(device.ModelName.ToLower()))
                {
                    //
                    // USB attached printer model name match
                    // 
                    LoggerUtil.LogInfoWithContext("Found USB model name match for [" + device.ModelName + "]");
                    isAdded = CheckConnectionTypeAndAddPrintQueue(printQueue, device, ref printQueueList);
                    if (isAdded)
                    {
                        break;
                    }
                }
            }
            return isAdded;
        }

        /// <summary>
        /// Discovers online printers and the installed queues, then filters and maps them in order:
        /// manufacturer filter, roaming queue, excluded WSD names, UUID match, then model or host
        /// name match. Returns null when nothing is selected.
        /// </summary>
        private List<string> GetSelectedQueuesToDiagonase()
        {
            LoggerUtil.LogEntry();
            List<string> printQueueList = null;
            try
            {
                // Stored on the instance because the roaming-queue update later matches the stored
                // UUID against this same list.
                onlinePrinters = psdr.DiscoverOnlinePrinters();
                IEnumerable<SystemPrintQueue> systemPrintQueueList = psdr.GetInstalledSystemPrintQueues(false);
                foreach (var systemPrintQueue in systemPrintQueueList ?? Enumerable.Empty<SystemPrintQueue>())
                {
                    LoggerUtil.LogInfoWithContext3("Map Queue with discovered devices. QName:", systemPrintQueue.Name);
                    LoggerUtil.LogInfoWithContext3("QUuidPnP:", systemPrintQueue.ContainerIDPnPData);

                    if (!IsHPOrMicrosoftQueue(systemPrintQueue))
                    {
                        continue;
                    }

                    // A roaming queue is added without any device matching, and it raises the
                    // static flag that enables the target update after the tests.
                    if (systemPrintQueue.IsRoamQueue)
                    {
                        //
                        // For RQueue, we just check if the queue exists.
                        //
                        AddPrintQueue(systemPrintQueue.Name, ref printQueueList);                       
                        isRQueueInstalled = true;
                        continue;
                    }

                    // Queues whose names contain either WSD marker constant are not diagnosed.
                    if( systemPrintQueue.Name.Contains(PrintHealthMonitorConstants.WSD_SCAN_ONLY) || systemPrintQueue.Name.Contains(PrintHealthMonitorConstants.WSD_DO_NOT_DEL_NEEDED))
                    {
                        LoggerUtil.LogInfoWithContext("Skipping ScanOnly/DoNotDelete queue");
                        continue;
                    }

                    // The name-based rules are tried only when the UUID rule did not add the
                    // queue, so the UUID match takes priority.
                    if (!PerformUuidMatchAndAddPrintQueue(systemPrintQueue, onlinePrinters, ref printQueueList))
                    {
                        PerformFullModelNameMatchAndAddPrintQueue(systemPrintQueue, onlinePrinters, ref printQueueList);
                    }
                }
            }
            catch (Exception ex)
            {

                // Because the list is passed by ref, queues added before the exception are still
                // logged and returned.
                LoggerUtil.LogException(ex);
            }

            LogSelectedPrinterQueuesList(printQueueList);

            return printQueueList;
        }

        private void LogSelectedPrinterQueuesList(List<string> selectedPrintQueueList)
        {
            if (null != selectedPrintQueueList)
            {
                LoggerUtil.LogInfoWithContext2(string.Format("Print queues selected for DnF [Total={0}]", selectedPrintQueueList.Count));

                foreach (var curQueueName in selectedPrintQueueList)
                {
                    LoggerUtil.LogInfoWithContext3("queueName:", curQueueName);
                }
            }
        }

        /// <summary>
        /// Runs every test on every selected queue, then writes the report. The file write sits
        /// outside the try, so it also runs after a failure, with the buffer then holding only the
        /// exception message.
        /// </summary>
        private void RunAllTests()
        {
            LoggerUtil.LogEntryWithContext();

            try
            {
                // 
                // 8/17/2021 Making sure the Print Spooler is in running state before we start the print queue diagnostics
                //
                psdr.EnsureSpoolerRunning();

                var selectedQueuesList = GetSelectedQueuesToDiagonase();
                foreach (var selectedPrintQueueName in selectedQueuesList ?? Enumerable.Empty<string>())
                {
                    LoggerUtil.LogInfoWithContext3("selectedPrintQueueName:", selectedPrintQueueName);
                    List<PsdrTestResponse> responses = new List<PsdrTestResponse>();

                    #region call all tests
                    // Enum.GetValues returns the TestId values in ascending numeric order, so each
                    // queue gets the same sequence of tests, each run once.
                    foreach (TestId test in Enum.GetValues(typeof(TestId)))
                    {
                        LoggerUtil.LogInfoWithContext(string.Format("Calling {0} Test", test));
                        PsdrTestResponse response = psdr.RunSingleTest(new PsdrTestRequest
                        {
                            PrintQueueName = selectedPrintQueueName,
                            Id = test
                        });

                        // Null responses are kept in the list and appear in the report as a "Null
                        // response" line.
                        responses.Add(response);
                    }
                    #endregion

                    WriteDiagonasticData(selectedPrintQueueName, responses);
                }
            }
            catch (Exception ex)
            {
                // Replaces, rather than appends to, the text gathered so far. Ex.Message is joined
                // with no separator.
                DiagnosticsOutputBuffer = "Exception occured in RunAllTests" + ex.Message;
                LoggerUtil.LogException(ex);
            }
            WriteDiagonasticData();

            LoggerUtil.LogExitWithContext();
        }


        /// <summary>
        /// Takes the user property from the first WMI object returned by the configured query that
        /// yields a non-empty value. Returns an empty string when the query fails or no object has
        /// one.
        /// </summary>
        private string GetLoggedInUserName()
        {
            string loggedInUserName = "";

            try
            {
                //instantiate a ManagementScope object 
                System.Management.ManagementScope scope = new System.Management.ManagementScope(PrintHealthMonitorConstants.ManagementScopePath);
                // create object query 
                System.Management.ObjectQuery query = new System.Management.ObjectQuery(PrintHealthMonitorConstants.LoggedInUserNameQuery);
                // create object searcher 
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(scope, query);

                // get a collection of WMI objects 
                foreach (System.Management.ManagementObject mo in searcher.Get())
                {
                    loggedInUserName = mo[PrintHealthMonitorConstants.UserPropertyName].ToString();
                    if (loggedInUserName != "")
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogInfo("current logged in user name is = [" + loggedInUserName + "]");
            return loggedInUserName;
        }

        /// <summary>
        /// Get Telemetry-Enabled Printers List
        /// </summary>
        private List<string> GetTelemetryEnabledPrintersList(string psdrMonitorConfigJson)
        {
            // Stays null when the array is empty, when the key is missing, or when parsing fails.
            // For example, {"telemetryEnabledPrintersList":["A","B"]} gives the list A, B.
            List<string> printersList = null;

            try
            {
                // A missing key makes the indexer return null, and calling ToObject on it throws.
                // The catch below then logs the exception and leaves the list null.
                JArray jsonArray = JObject.Parse(psdrMonitorConfigJson)["telemetryEnabledPrintersList"].ToObject<JArray>();
                if (null != jsonArray)
                {
                    LoggerUtil.LogInfoWithContext("\t\tPrinter models list:");

                    foreach (JToken obj in jsonArray)
                    {
                        printersList = printersList ?? new List<string>();
                        printersList.Add(obj.ToString());
                        LoggerUtil.LogInfoWithContext(string.Format("\t\t{0}", obj));
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return printersList;
        }

        /// <summary>
        /// Get Telemetry Sending Frequency
        /// </summary>
        private int GetTelemetrySendingFrequency(string psdrMonitorConfigJson)
        {
            // Starts at the default so that a parse failure, a missing key or a non-integer value
            // returns 10. An in-range value such as 24 is returned unchanged.
            int frequency = DefaultTelemetrySendingFrequency;

            try
            {
                frequency = JObject.Parse(psdrMonitorConfigJson)["telemetrySendingFrequency"].ToObject<int>();
                if( frequency < MinTelemetrySendingFrequency || frequency > MaxTelemetrySendingFrequency)
                {
                    LoggerUtil.LogInfoWithContext(string.Format(" TelemetrySendingFrequency is out of range: {0}", frequency));
                    frequency = DefaultTelemetrySendingFrequency;
                }

                LoggerUtil.LogInfo(string.Format("TelemetrySendingFrequency: {0}", frequency));
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return frequency;
        }

        /// <summary>
        /// Get Telemetry Sending Setting
        /// </summary>
        private int GetTelemetrySendingSetting(string psdrMonitorConfigJson)
        {
            // Zero is returned when the value cannot be read, and it matches neither telemetry
            // code.
            int telemetrySendingSetting = 0;

            try
            {
                telemetrySendingSetting = JObject.Parse(psdrMonitorConfigJson)["telemetrySendingSetting"].ToObject<int>();

                LoggerUtil.LogInfo(string.Format(" TelemetrySendingSetting : {0}", telemetrySendingSetting));
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return telemetrySendingSetting;
        }

        internal  static bool ValidateIPAddress(string ipAddress, ref bool IsIpV4Address)
        {
            LoggerUtil.LogEntry();
            bool isValidIPAddress = false;
            IsIpV4Address = false;

            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                ipAddress = ipAddress.Trim();
                string[] IPArray = ipAddress.Split('.');
                if (IPArray.Length == 4 || ipAddress.Contains(":"))
                {
                    isValidIPAddress = IPAddress.TryParse(ipAddress, out _);

                    if (isValidIPAddress == true && IPArray.Length == 4)
                    {
                        IsIpV4Address = true;
                        LoggerUtil.LogInfo("IsIpV4Address=" + IsIpV4Address);
                    }
                }
            }

            LoggerUtil.LogExit("result=" + isValidIPAddress);
            return isValidIPAddress;
        }

        /// <summary>
        /// Sends GetUPB with a fixed XML naming the queue and two empty properties, then reads the
        /// first matching PROPERTY text for each name from the reply. Both outputs start as empty
        /// strings. A parse or command failure leaves them empty, while a missing property sets
        /// that output to null. The caller treats both cases alike.
        /// </summary>
        private void GetRqueueTargetPrinterIpAndUuid(ref string targetPrinterUuid, ref string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();

            // Get Current settings
            string getUpbCommandData = "<PARAM>\r\n" +
        "  <QUEUE>IXVEVO Smart Printing</QUEUE>\r\n" +
        "  <PROPERTIES>\r\n" +
        "     <PROPERTY name=\"JobLocalNW_Device_IPAddress\"></PROPERTY>\r\n" +
        "     <PROPERTY name=\"JobCloudPrinterUUID\"></PROPERTY>\r\n" +
        "  </PROPERTIES>\r\n" +
        "</PARAM>";

            targetPrinterUuid = "";
            targetPrinterIpAddress = "";

            try
            {
                string result = new HallasanProvider().RunCommand("GetUPB", getUpbCommandData);
                LoggerUtil.LogInfo("GetUPB returns [" + result + "]");

                XElement xmlSettings = XElement.Parse(result);
                // Descendants of PROPERTIES includes every nested element at any depth, and only
                // the name-attribute filter below picks the two values.
                var properties = xmlSettings?.Descendants(RootPropertyName)?.Descendants();

                if (null != properties)
                {
                    // Take the first match if there are multiple
                    targetPrinterIpAddress = properties.Where(property => (property?.Attribute(PropertyAttributeName)?.Value) == rQueueTargetPrinterIpAddressPropertyName)
                                          ?.FirstOrDefault()?.Value.Trim();
                    targetPrinterUuid = properties.Where(property => (property?.Attribute(PropertyAttributeName)?.Value) == rQueueTargetPrinterUuidPropertyName)
                                          ?.FirstOrDefault()?.Value.Trim();
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "Failed to run GetUPB command");
            }

            LoggerUtil.LogInfo("targetPrinterUuid=" + targetPrinterUuid + ", targetPrinterIpAddress=" + targetPrinterIpAddress);
        }

        /// <summary>
        /// Finds the first online printer whose UUID equals the stored UUID ignoring case, and
        /// stops at that printer whether or not the address families differ. It returns true only
        /// when the resolved address differs from the stored one, and then updates the ref address.
        /// </summary>
        private bool PerformRqueueTargetPrinterUuidAndIpMatch(ref string targetPrinterUuid, ref string targetPrinterIpAddress, bool IsTargetPrinterAddressIpV4)
        {
            LoggerUtil.LogEntry();
            string onlinePrinterIpAddress = "";
            bool isIpAddressUpdated = false;

            try
            {
                // Go through the online printer list to find a match for the uuid
                foreach (var onlinePrinter in onlinePrinters ?? Enumerable.Empty<HPDevice>())
                {
                    // The caller has already rejected a null or blank targetPrinterUuid, so
                    // calling ToLower on it here is reached only with text.
                    if (!string.IsNullOrEmpty(onlinePrinter.UUId) && targetPrinterUuid.ToLower().Equals(onlinePrinter.UUId.ToLower()))
                    {
                        //Match found for target printer uuid
                        //
                        LoggerUtil.LogInfo("Found UUId match for targetPrinterUuid. Online printer: [" + onlinePrinter.ModelName + "][" + onlinePrinter.IpAddress + "][" + onlinePrinter.UUId + "]");
                        onlinePrinterIpAddress = onlinePrinter.IpAddress;

                        bool IsOnlinePrinterIpV4 = false;
                        ValidateIPAddress(onlinePrinterIpAddress, ref IsOnlinePrinterIpV4);
                        LoggerUtil.LogInfo("IsOnlinePrinterIpAddressV4 [" + IsOnlinePrinterIpV4 + "]");

                        if (IsTargetPrinterAddressIpV4 == false && IsOnlinePrinterIpV4 == true)
                        {
                            //Current Online printer is an IPV4 address but the target printer is an IPV6 address
                            //We are trying to find and replace the targetPrinterIpAddress with an ipv6 address of the online printer with the same uuid
                            //
                            onlinePrinterIpAddress = psdr.GetIPV6AddressFromLEDM(onlinePrinter.IpAddress);
                            break;
                        }
                        else if (IsTargetPrinterAddressIpV4 == true && IsOnlinePrinterIpV4 == false)
                        {
                            //Current Online printer is an IPV6 address but the target printer is an IPV4 address
                            //We are trying to find and replace the targetPrinterIpAddress with an ipv4 address of the online printer with the same uuid
                            //
                            onlinePrinterIpAddress = psdr.GetIPV4AddressFromLEDM(onlinePrinterIpAddress);
                            break;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            // With no UUID match, or an empty address from the lookup, nothing changes and the
            // method returns false.
            if (!string.IsNullOrWhiteSpace(onlinePrinterIpAddress))
            {
                //
                // Check and update targetPrinterIpAddress if needed
                //
                LoggerUtil.LogInfo("targetPrinterIpAddress=" + targetPrinterIpAddress + ", onlinePrinterIpAddress=" + onlinePrinterIpAddress);
                // The comparison ignores case and surrounding spaces, so an IPv6 address that
                // differs only in letter case does not trigger a write.
                if (!targetPrinterIpAddress.ToLower().Equals(onlinePrinterIpAddress.Trim().ToLower()))
                {
                    targetPrinterIpAddress = onlinePrinterIpAddress.Trim();
                    LoggerUtil.LogInfoWithContext3("targetPrinterIpAddress is changed to", targetPrinterIpAddress);
                    isIpAddressUpdated = true;
                }
            }

            LoggerUtil.LogExit("result=" + isIpAddressUpdated);
            return isIpAddressUpdated;
        }
        /// <summary>
        /// Sends SetUPB with both values escaped by SecurityElement.Escape, so characters such as
        /// &lt; or &amp; cannot break the XML. Each value follows a space inside its element, and
        /// the command result is only logged.
        /// </summary>
        private void SetRqueueTargetPrinterIpAndUuid(string targetPrinterUuid, string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();

            string setUpbCommandData = "<PARAM>\r\n" +
                "<QUEUE>IXVEVO Smart Printing</QUEUE>\r\n" +
                "  <PROPERTIES>\r\n" +
                "     <PROPERTY name=\"JobLocalNW_Device_IPAddress\"> " + System.Security.SecurityElement.Escape(targetPrinterIpAddress) + "</PROPERTY>\r\n" +
                "     <PROPERTY name=\"JobCloudPrinterUUID\"> " + System.Security.SecurityElement.Escape(targetPrinterUuid) + "</PROPERTY>\r\n" +
                "  </PROPERTIES>\r\n" +
                "</PARAM>";

            try
            {
                string result = new HallasanProvider().RunCommand("SetUPB", setUpbCommandData);
                LoggerUtil.LogInfo("SetUPB returns [" + result + "]");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "Failed to run SetUPB command");
            }
        }

        /// <summary>
        /// Runs read, validate, match and then write. The write happens only when the match step
        /// reports a changed address, and a missing UUID or address, or an invalid address, ends
        /// the method early.
        /// </summary>
        private void UpdateRQueueUUIDAndIPAddress()
        {
            LoggerUtil.LogEntry();
            string targetPrinterUuid = null;
            string targetPrinterIpAddress = null;
            bool IsTargetPrinterAddressIpV4 = false;

            GetRqueueTargetPrinterIpAndUuid(ref targetPrinterUuid, ref targetPrinterIpAddress);

            if (string.IsNullOrWhiteSpace(targetPrinterUuid) || string.IsNullOrWhiteSpace(targetPrinterIpAddress))
            {
                return;
            }

            // The ref flag is set true only for a dotted four-part address, that is when the stored
            // target address is IPv4. It is passed on as the IPv4 flag of the match step.
            if (ValidateIPAddress(targetPrinterIpAddress, ref IsTargetPrinterAddressIpV4) == false)
            {
                LoggerUtil.LogInfo("Invalid ip addresss");
                return;
            }
            LoggerUtil.LogInfo("IstargetPrinterAddressIpV4 [" + IsTargetPrinterAddressIpV4 + "]");

            if (PerformRqueueTargetPrinterUuidAndIpMatch(ref targetPrinterUuid, ref targetPrinterIpAddress, IsTargetPrinterAddressIpV4))
            {
                SetRqueueTargetPrinterIpAndUuid(targetPrinterUuid, targetPrinterIpAddress);
            }

            LoggerUtil.LogExit();
        }

        /// <summary>
        /// RunAllTests must come first because it sets both the roaming-queue flag and the online
        /// printer list that the update step reads.
        /// </summary>
        private void ExecuteMonitorTask()
        {
            LoggerUtil.LogEntryWithContext();

            RunAllTests();     //Run diagnostic tests

            LoggerUtil.LogInfoWithContext("isRQueueInstalled=" + isRQueueInstalled);
            if (isRQueueInstalled == true)
            {
                LoggerUtil.LogInfoWithContext("Updating R-Queue target IP & UUID");
                UpdateRQueueUUIDAndIPAddress();

                LoggerUtil.LogInfoWithContext("Upgrading Smart driver");
                psdr.UpgradeSmartDriver();
            }
            else
            {
                // Without a roaming queue, the driver is installed only when the user-type query
                // succeeds and reports the user type checked below. A null or failed response
                // skips the install.
                PsdrUserTypeResponse response = psdr.GetUserType();
                if (null != response &&
                    response.Result == PsdrResult.SUCCESS &&
                    response.UserType == UserType.HPPLUS)
                {
                    LoggerUtil.LogInfoWithContext("IXVEVO+ User. Installing Smart Driver");
                    psdr.InstallSmartDriver(null);
                }
                else
                {
                    LoggerUtil.LogInfoWithContext("Standard User. Skipping Smart Driver install");
                }
            }

           LoggerUtil.LogExitWithContext();
        }

        /// <summary>
        /// Unregisters the monitor, uninstalls the service and monitor, then ends the process with
        /// exit code 0, so neither the rest of Start nor the sleep in Main runs. If a step throws
        /// first, the exception is logged and control returns to Start.
        /// </summary>
        private void ClenupMonitorTask()
        {
            try
            {
                LoggerUtil.LogInfo("IXVEVO Smart is un-installed. Self deleting the Printer Health Monitor Task.");
                PsdrResponse response = psdr.UnregisterMonitorService(false);
                LoggerUtil.LogInfo(string.Format("Unregistering Monitor Service status ={0}, Message = {1}", response?.Result, response?.Message));
                psdr.UnInstallNTServiceAndMonitor();

                //Exit the agent for removing the monitor itself
                LoggerUtil.LogInfo("Exiting PSDr Monitor.");

                System.Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "Failed to do self-deletion. Exiting.");
            }
        }

        private void ConfigurePsdrMonitorWithWebJsonSettings()
        {
            LoggerUtil.LogEntry();

            // A failed app-config fetch falls back to a newly constructed response, whose settings
            // then receive the values below.
            HpSmartAppConfigInfoResponse hpSmartConfigInfo = GetAppConfigInfoFromHPSmart() ?? new HpSmartAppConfigInfoResponse();
            // Each helper below parses the downloaded text as JSON on its own, so a parse failure
            // in one does not stop the others from returning their defaults.
            string psdrMonitorConfigJson = psdr.DownloadFile("https://downloads.example/pub/softlib/software13/printers/ModernPSDr/PsdrMonitorConfig.xml");
            if (!string.IsNullOrWhiteSpace(psdrMonitorConfigJson))
            {
                LoggerUtil.LogInfo("psdrMonitorConfigJson=" + psdrMonitorConfigJson);

                //Get Psdr monitor config properties
                int telemetrySendingSetting = GetTelemetrySendingSetting(psdrMonitorConfigJson);
                hpSmartConfigInfo.psdrConfigSettings.telemetrySendingFrequency = GetTelemetrySendingFrequency(psdrMonitorConfigJson);
                hpSmartConfigInfo.psdrConfigSettings.telemetryEnabledPrinterList = GetTelemetryEnabledPrintersList(psdrMonitorConfigJson);

                LoggerUtil.LogInfoWithContext2($"telemetrySendingSetting={telemetrySendingSetting}");

                // Telemetry Sending Setting.
                // DontSendTelemetry = 1, 
                // SendTelemetryForSelectedModels = 2,
                // SendTelemetryForAllModels = 3,
                if (telemetrySendingSetting == DontSendTelemetry)
                {
                    hpSmartConfigInfo.psdrConfigSettings.userOptInValue = false; 
                    LoggerUtil.LogInfoWithContext2("Turning off telemetry sending.");
                }
                else if (telemetrySendingSetting == SendTelemetryForSelectedModels)
                {
                    LoggerUtil.LogInfoWithContext2("Turning on telemetry sending for specific models only.");
                    // Sending telemetry only for the printers whose model numbers are listed in telemetryEnabledPrintersList.
                }

                // Initialize always runs on this path, after the telemetry values have been placed
                // in the settings.
                psdr.Initialize(hpSmartConfigInfo.psdrConfigSettings);

                // Override the task list with the web json setting only if there are some tasks to override with.
                if (psdrMonitorConfigJson.Contains("taskList"))
                {
                    // A plain substring test: the scheduled task is created or updated whenever
                    // "taskList" appears anywhere in the downloaded text.
                    psdr.CreateOrUpdateScheduledTask(psdrMonitorConfigJson);
                }
            }
            else
            {
                //
                // Update the required settings for Psdr from IXVEVO Smart here
                // 
                LoggerUtil.LogInfoWithContext2("Applying default telemetry settings");
                // Without downloaded settings, only the frequency is forced to 10, and the other
                // settings keep the values from the app config.
                hpSmartConfigInfo.psdrConfigSettings.telemetrySendingFrequency = DefaultTelemetrySendingFrequency;

                psdr.Initialize(hpSmartConfigInfo.psdrConfigSettings);
            }
            LoggerUtil.LogExit();
        }

        /// <summary>
        /// Does nothing unless the service is running. Settings are applied before the app check,
        /// so they are applied even when cleanup follows.
        /// </summary>
        private void Start()
        {
            LoggerUtil.LogEntryWithContext();

            // If Psdr service is not running, the spooler won't be running either.
            // Hence no need to run the monitor process.
            if (psdr.IsPsdrServiceRunning())
            {
                LoggerUtil.LogInfoWithContext2("IsPsdrServiceRunning:TRUE");

                // update the timing for the scheduled task to run the PSDr Monitor in every N hours
                ConfigurePsdrMonitorWithWebJsonSettings();

                PsdrResult result = psdr.IsAppInstalled(PrintHealthMonitorConstants.HPSmartPackageFamilyName);
                // Only NO_RESULT is treated as the app being gone, and any other result, including
                // an error code, continues to the monitor task.
                if (result == PsdrResult.NO_RESULT)
                {
                    //IXVEVO Smart App is uninstalled. Self-deleting Monitor.
                    psdr.UninstallDjRip();
                    ClenupMonitorTask();
                }
                else
                {
                    ExecuteMonitorTask();
                }
            }
            else
            {
                LoggerUtil.LogInfoWithContext2("IsPsdrServiceRunning:FALSE");
            }

            LoggerUtil.LogExitWithContext();
        }

        #endregion

        /// <summary>
        /// Runs one pass and logs any exception that escapes Start. The process then stays alive
        /// for 30 seconds before returning, unless cleanup has already ended it.
        /// </summary>
        static void Main(string[] args)
        {
            LoggerUtil.LogEntryWithContext('+');
            try
            {
                HPPrinterHealthMonitor monitor = new HPPrinterHealthMonitor();
                monitor.Start();

                Thread.Sleep(30000);
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExitWithContext('-');
        }
    }
}
