/*
 * Asks another package's app service for its configuration and maps the reply into an
 * HpSmartAppConfigInfoResponse. FetchAppConfigInfoFromHPSmart opens a connection to the
 * InProcessAppService service in the package named by HPSmartPackageFamilyName. It sends a
 * ValueSet whose Command key is GET_SMART_APP_CONFIG_INFO, then copies four reply keys into the
 * settings. Status reports the outcome: Success by default, the connection status name if opening
 * fails, or Failure after any exception.
 */
using Hp.PrintHealthMonitor.Constants;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace IXVEVO.PrinterHealthMonitor.AppService
{
    class HpSmartAppConfigInfoResponse
    {
        public Hp.PrintScanDoctor.Enums.PsdrConfigSettings psdrConfigSettings { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Starts as Success with empty settings, so a null reply still reports Success with
        /// default values.
        /// </summary>
        public HpSmartAppConfigInfoResponse()
        {
            this.psdrConfigSettings = new Hp.PrintScanDoctor.Enums.PsdrConfigSettings();
            Status = PrintHealthMonitorConstants.Success;
        }

    }
    static class AppServiceClient
    {
        /// <summary>
        /// Shared by all calls; each call replaces it with a new connection.
        /// </summary>
        private static AppServiceConnection connection = null;
        public static async Task<HpSmartAppConfigInfoResponse> FetchAppConfigInfoFromHPSmart()
        {
            _ = Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogEntry();
            HpSmartAppConfigInfoResponse hPSmartAPPConfigInfoResponse = new HpSmartAppConfigInfoResponse();
            connection = new AppServiceConnection();
            connection.AppServiceName = PrintHealthMonitorConstants.UCDEAppServiceName;
            connection.PackageFamilyName = PrintHealthMonitorConstants.HPSmartPackageFamilyName;
            connection.RequestReceived += Connection_RequestReceived;
            connection.ServiceClosed += Connection_ServiceClosed;
            try
            {

                AppServiceConnectionStatus connectionStatus = await connection.OpenAsync();
                if (connectionStatus != AppServiceConnectionStatus.Success)
                {
                    // Status becomes the enum name of the failed connection status instead of
                    // Success or Failure.
                    hPSmartAPPConfigInfoResponse.Status = connectionStatus.ToString();
                    return hPSmartAPPConfigInfoResponse;
                }

                var request = new ValueSet();
                request.Add(PrintHealthMonitorConstants.Command, PrintHealthMonitorConstants.CommandParameter);
                AppServiceResponse response = await connection.SendMessageAsync(request);
                if (response != null)
                {
                    // The text is lowercased before the comparison, so "True" and "TRUE" both give
                    // true; any other text gives false.
                    hPSmartAPPConfigInfoResponse.psdrConfigSettings.userOptInValue = response.Message["userOptInValue"].ToString().ToLower().Equals("true");
                    hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartAppDeployedUUID = response.Message?["hpSmartAppDeployedUUID"].ToString();
                    hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartInstalledVersion = response.Message?["hpSmartVersion"].ToString();
                    // Spaces are removed before Enum.Parse, so "A B" is parsed as "AB"; a missing
                    // key or an unmatched name throws and is caught below.
                    hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartAppStackType = (Hp.PrintScanDoctor.Enums.StackType)Enum.Parse(typeof(Hp.PrintScanDoctor.Enums.StackType), response.Message?["hpSmartAppStackType"].ToString().Replace(" ", string.Empty));
                }
            }
            catch (Exception ex)
            {
                _ = Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogException(ex);
                // Fields set before the throw keep their values; only Status marks the failure.
                hPSmartAPPConfigInfoResponse.Status = PrintHealthMonitorConstants.Failure;
            }
            // Logs the final settings on every path except the early return after a failed
            // connection.
            _ = Hp.PrintScanDoctor.Shared.Utils.LoggerUtil.LogExit($"OptInChoice = {hPSmartAPPConfigInfoResponse.psdrConfigSettings.userOptInValue}, AppDeployedUuid = {hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartAppDeployedUUID}, HPSmartInstalledVersion = {hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartInstalledVersion}, HPSmartAppStackType = {hPSmartAPPConfigInfoResponse.psdrConfigSettings.hpSmartAppStackType}");
            return hPSmartAPPConfigInfoResponse;
        }

        /// <summary>
        /// Both handlers are attached to each connection but have empty bodies.
        /// </summary>
        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
        }

        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
        }
    }
}
