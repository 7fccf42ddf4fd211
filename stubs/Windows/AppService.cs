// Stand-in for the Windows app-service API (Windows.ApplicationModel.AppService and
// Windows.Foundation.Collections) that connects to the companion app: the services that the
// machine file lists under appServices, "PackageFamilyName/AppServiceName", answer with their values.
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs;
using Windows.Foundation.Collections;

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel.AppService
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public enum AppServiceConnectionStatus { Success, AppNotInstalled }

    public class AppServiceRequestReceivedEventArgs
    {
    }

    public class AppServiceClosedEventArgs
    {
    }

    public class AppServiceResponse
    {
        public ValueSet Message { get; set; }
    }

    public class AppServiceConnection
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        // The companion app sends no requests and never closes the service here.
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived { add { } remove { } }
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed { add { } remove { } }

        private JObject Service => Machine.Get<JObject>("appServices")?[PackageFamilyName + "/" + AppServiceName] as JObject;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            return Task.FromResult(Service != null ? AppServiceConnectionStatus.Success : AppServiceConnectionStatus.AppNotInstalled);
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            ValueSet answer = new ValueSet();
            foreach (JProperty value in Service.Properties())
            {
                answer.Add(value.Name, value.Value.ToObject<object>());
            }
            return Task.FromResult(new AppServiceResponse { Message = answer });
        }
    }
}
