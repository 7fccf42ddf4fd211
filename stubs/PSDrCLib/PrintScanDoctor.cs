// Stand-in for PSDrCLib, the vendor's printer diagnostics library (Hp.PrintScanDoctor and
// Hp.PrintScanDoctor.FunctionProvider): it works on the machine file instead of the print spooler,
// Windows services, network printers and a download server. Only the members the monitor calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Xml.Linq;
using Hp.PrintScanDoctor.Enums;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.PrintScanDoctor
{
    public class PrintScanDoctor
    {
        public bool IsPsdrServiceRunning() => Machine.Get<bool>("psdrServiceRunning");

        public void EnsureSpoolerRunning() => Machine.Set("spoolerRunning", true);

        public PsdrResult IsAppInstalled(string packageFamilyName)
        {
            return Machine.Get<List<string>>("installedApps")?.Contains(packageFamilyName) == true ? PsdrResult.SUCCESS : PsdrResult.NO_RESULT;
        }

        public PsdrUserTypeResponse GetUserType()
        {
            return new PsdrUserTypeResponse { Result = PsdrResult.SUCCESS, UserType = Machine.Get<UserType>("userType") };
        }

        public List<HPDevice> DiscoverOnlinePrinters() => Machine.Get<List<HPDevice>>("onlinePrinters");

        public List<SystemPrintQueue> GetInstalledSystemPrintQueues(bool refresh) => Machine.Get<List<SystemPrintQueue>>("printQueues");

        /// <summary>The machine's result of that test on that queue, or null when it holds none.</summary>
        public PsdrTestResponse RunSingleTest(PsdrTestRequest request)
        {
            Stopwatch watch = Stopwatch.StartNew();
            PsdrTestResponse response = Machine.Read()["testResults"]?[request.PrintQueueName]?[request.Id.ToString()]?.ToObject<PsdrTestResponse>();
            if (response != null)
            {
                response.Id = request.Id;
                response.TimeElapsed = watch.Elapsed;
            }
            return response;
        }

        public string GetIPV4AddressFromLEDM(string address) => (string)Machine.Read()["ledm"]?[address]?["ipv4"];

        public string GetIPV6AddressFromLEDM(string address) => (string)Machine.Read()["ledm"]?[address]?["ipv6"];

        /// <summary>Fetches the URL, sent to the machine's downloadOrigin when it has one; null when the fetch fails.</summary>
        public string DownloadFile(string url)
        {
            UriBuilder target = new UriBuilder(url);
            string origin = Machine.Get<string>("downloadOrigin");
            if (!string.IsNullOrEmpty(origin))
            {
                Uri originUri = new Uri(origin);
                target.Scheme = originUri.Scheme;
                target.Host = originUri.Host;
                target.Port = originUri.Port;
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    return client.GetStringAsync(target.Uri).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Initialize(PsdrConfigSettings settings) => Machine.Set("settings", settings);

        public void CreateOrUpdateScheduledTask(string configJson) => Machine.Set("scheduledTasks", JObject.Parse(configJson)["taskList"]);

        public void InstallSmartDriver(string installerPath) => Machine.Set("smartDriver", "installed");

        public void UpgradeSmartDriver() => Machine.Set("smartDriver", "upgraded");

        public void UninstallDjRip() => Machine.Set("djRipInstalled", false);

        public PsdrResponse UnregisterMonitorService(bool keepFiles)
        {
            Machine.Set("monitorServiceRegistered", false);
            return new PsdrResponse { Result = PsdrResult.SUCCESS, Message = "Monitor service unregistered" };
        }

        public void UnInstallNTServiceAndMonitor() => Machine.Set("ntServiceAndMonitorInstalled", false);
    }
}

namespace Hp.PrintScanDoctor.FunctionProvider
{
    /// <summary>Reads (GetUPB) and writes (SetUPB) the properties of a print queue, kept under upb in the machine file.</summary>
    public class HallasanProvider
    {
        public string RunCommand(string command, string commandData)
        {
            XElement param = XElement.Parse(commandData);
            string queueName = (string)param.Element("QUEUE");
            JObject upb = Machine.Get<JObject>("upb") ?? new JObject();
            JObject queueProperties = upb[queueName] as JObject ?? new JObject();
            bool isSet = command == "SetUPB";

            foreach (XElement property in param.Descendants("PROPERTY"))
            {
                string name = (string)property.Attribute("name");
                if (isSet)
                {
                    queueProperties[name] = property.Value.Trim();
                }
                else
                {
                    property.Value = (string)queueProperties[name] ?? "";
                }
            }

            if (!isSet)
            {
                return param.ToString();
            }

            upb[queueName] = queueProperties;
            Machine.Set("upb", upb);
            return "SUCCESS: " + queueProperties.Count + " properties of [" + queueName + "]";
        }
    }
}
