// Stand-in for System.ServiceModel.NetNamedPipeBinding(string configurationName), which Mono leaves
// unimplemented: compiled into the agent, it takes precedence over Mono's class (warning CS0436).
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : CustomBinding
    {
        public NetNamedPipeBinding(string configurationName)
            : base(new BinaryMessageEncodingBindingElement(), new NamedPipeTransportBindingElement())
        {
            Name = configurationName;
        }
    }
}
