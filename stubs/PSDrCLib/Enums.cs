// Stand-in for the types of PSDrCLib, the vendor's printer diagnostics library (namespace
// Hp.PrintScanDoctor.Enums): only the members that the monitor uses, written from its callers.
using System;
using System.Collections.Generic;

namespace Hp.PrintScanDoctor.Enums
{
    public enum DeviceConnection { NETWORK, USB }

    public enum PsdrResult { SUCCESS, PROBLEMS_DETECTED, NO_RESULT, FIXED, NOT_FIXED }

    public enum TestId { PRINT_SPOOLER, PRINT_QUEUE, PRINTER_CONNECTIVITY }

    public enum UserType { STANDARD, HPPLUS }

    public enum StackType { Production, Staging, PreProduction }

    public class HPDevice
    {
        public string UUId { get; set; }
        public string ModelName { get; set; }
        public string FullModelName { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
        public DeviceConnection Connection { get; set; }
    }

    public class SystemPrintQueue
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string PortNamePnPData { get; set; }
        public string ContainerIDPnPData { get; set; }
        public bool IsRoamQueue { get; set; }
    }

    public class PsdrTestRequest
    {
        public string PrintQueueName { get; set; }
        public TestId Id { get; set; }
    }

    public class Problem
    {
        public string Description { get; set; }
    }

    public class FixAction
    {
        public string ProblemId { get; set; }
        public string Description { get; set; }
        public PsdrResult Status { get; set; }
    }

    public class DiagnoseInfo
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
        public List<Problem> DetectedProblemsList { get; set; }
    }

    public class FixInfo
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
        public List<FixAction> AttemptedFixActionList { get; set; }
    }

    public class PsdrTestResponse
    {
        public TestId Id { get; set; }
        public TimeSpan TimeElapsed { get; set; }
        public DiagnoseInfo DiagnoseInfo { get; set; }
        public FixInfo FixInfo { get; set; }
    }

    public class PsdrResponse
    {
        public PsdrResult Result { get; set; }
        public string Message { get; set; }
    }

    public class PsdrUserTypeResponse
    {
        public PsdrResult Result { get; set; }
        public UserType UserType { get; set; }
    }

    public class PsdrConfigSettings
    {
        public bool userOptInValue { get; set; }
        public string hpSmartAppDeployedUUID { get; set; }
        public string hpSmartInstalledVersion { get; set; }
        public StackType hpSmartAppStackType { get; set; }
        public int telemetrySendingFrequency { get; set; }
        public List<string> telemetryEnabledPrinterList { get; set; }
    }
}
