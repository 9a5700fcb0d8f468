// Stand-in for the System.ServiceModel members that NssService.cs and AlexaStateHandler.cs use. Mono's
// NetNamedPipeBinding listener throws NotImplementedException as soon as a client connects, so
// ServiceHost hands the work to ServiceWire's NpHost. The pipe is named after the endpoint address
// with '/' made '.': net.pipe://localhost/A/service + B is the pipe "A.service.B". Clients use
// ServiceWire's NpClient<TContract> on that name.
using ServiceWire.NamedPipes;

namespace System.ServiceModel
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ServiceContractAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    public enum InstanceContextMode
    {
        Single
    }

    public class NetNamedPipeBinding { }

    public class ServiceHost
    {
        private readonly object _singletonInstance;
        private readonly Uri _baseAddress;
        private NpHost _host;

        public ServiceHost(object singletonInstance, Uri baseAddress)
        {
            _singletonInstance = singletonInstance;
            _baseAddress = baseAddress;
        }

        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            _host = new NpHost((_baseAddress.AbsolutePath.Trim('/') + "/" + address).Replace('/', '.'));
            typeof(NpHost).GetMethod(nameof(NpHost.AddService))
                .MakeGenericMethod(implementedContract)
                .Invoke(_host, new[] { _singletonInstance });
        }

        public void Open() => _host.Open();

        public void Close() => _host.Close();
    }
}
