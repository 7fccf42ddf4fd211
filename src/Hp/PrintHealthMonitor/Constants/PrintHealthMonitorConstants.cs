/*
 * Holds the shared string constants: package family names, a batch script template, logging and
 * WMI query names, and the app service request keys and status values.
 */
namespace Hp.PrintHealthMonitor.Constants
{
    internal static class PrintHealthMonitorConstants
    {
        public const string HPSmartPackageFamilyName = "AD2F1837.HPPrinterControl_v10z8vjag6ke6";
        public const string MockAppPackageFamilyName = "SampleHPSmartHybridApp_v10z8vjag6ke6";
        public const string BatchFileName = "cleanup.bat";
        /// <summary>
        /// Format template whose {0} is the directory to remove; F starts at -1, so rd runs for F
        /// values 0 through 200 (201 attempts) with a one-second wait between them, then the script
        /// runs rd on %0, its own path.
        /// </summary>
        public const string BatchFileCommand = "@echo off\nset /a F=-1\n:loop\nrd /s /q \"{0}\"\nset /a F += 1\nif %F% LSS  200 TIMEOUT /T 1\nif %F% LSS  200  GOTO loop\nrd /s /q %0";

        public const string File_Logging_Envirounment_VarirableName = "ENABLE_PSDR_LOGGING";
        /// <summary>
        /// Format template with two placeholders ({0}, {1}) that are joined directly before the
        /// fixed file name.
        /// </summary>
        public const string TempLogFileName = @"{0}{1}mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt";
        public const string LoggedInUserNameQuery = "SELECT * FROM Win32_ComputerSystem";
        public const string UserPropertyName = "UserName";
        /// <summary>
        /// Local machine's root\cimv2 WMI namespace, queried with LoggedInUserNameQuery and read
        /// through UserPropertyName.
        /// </summary>
        public const string ManagementScopePath = "\\\\.\\root\\cimv2";
        public const string ImpersonateProcess = "explorer";
        public const string UCDEAppServiceName = "InProcessAppService";
        public const string Command = "Command";
        public const string CommandParameter = "GET_SMART_APP_CONFIG_INFO";
        public const string Result = "Result";
        public const string Failure = "Failure";
        public const string Success = "Success";
        public const string WSD_SCAN_ONLY = "Scan Only -";
        public const string WSD_DO_NOT_DEL_NEEDED = "DO NOT DELETE - Needed for ";
    }
}
