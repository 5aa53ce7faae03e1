// Stand-in for System.ServiceModel.NetNamedPipeBinding (WCF named pipes), which no served package
// holds. The Bluetooth helper service it reaches is another program, so this binding builds no
// channel: opening one fails with PlatformNotSupportedException.
using System;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            throw new PlatformNotSupportedException("Named-pipe channels are not available.");
        }
    }
}
