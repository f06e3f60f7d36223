using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Builds in code a channel to the app server at net.tcp://host:port/ContractName. A DLL loaded
    /// through COM reads no app.config of its own, so the binding is not taken from configuration.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string host, string port)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
