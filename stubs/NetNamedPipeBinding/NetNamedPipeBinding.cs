// Stand-in for System.ServiceModel.NetNamedPipeBinding (WCF named pipes), which no served package
// holds. The Bluetooth helper service it reaches is another program, not running here: as with
// real WCF, a channel is created, and opening it for a call fails with EndpointNotFoundException.
using System;
using System.Threading.Tasks;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class NetNamedPipeBinding : Binding
    {
        public override string Scheme => "net.pipe";

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection { new BinaryMessageEncodingBindingElement(), new PipeTransport() };
        }

        private class PipeTransport : TransportBindingElement
        {
            public override string Scheme => "net.pipe";

            public override BindingElement Clone() => new PipeTransport();

            public override bool CanBuildChannelFactory<TChannel>(BindingContext context) => typeof(TChannel) == typeof(IRequestChannel);

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                return (IChannelFactory<TChannel>)(object)new PipeChannelFactory(context.Binding);
            }
        }

        private class PipeChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            public PipeChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts) { }

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via) => new PipeChannel(this, address, via);
            protected override void OnOpen(TimeSpan timeout) { }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => Done(callback);
            protected override void OnEndOpen(IAsyncResult result) { }
        }

        private static IAsyncResult Done(AsyncCallback callback)
        {
            callback?.Invoke(Task.CompletedTask);
            return Task.CompletedTask;
        }

        private class PipeChannel : ChannelBase, IRequestChannel
        {
            public PipeChannel(ChannelManagerBase manager, EndpointAddress address, Uri via) : base(manager)
            {
                RemoteAddress = address;
                Via = via;
            }

            public EndpointAddress RemoteAddress { get; }
            public Uri Via { get; }

            private Exception NoEndpoint() => new EndpointNotFoundException($"There was no endpoint listening at {RemoteAddress.Uri} that could accept the message.");

            /// <summary>
            /// Opening throws EndpointNotFoundException for every address, whereas real WCF
            /// connects when a service listens on that pipe.
            /// </summary>
            protected override void OnOpen(TimeSpan timeout) => throw NoEndpoint();
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw NoEndpoint();
            protected override void OnEndOpen(IAsyncResult result) { }
            protected override void OnAbort() { }
            protected override void OnClose(TimeSpan timeout) { }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => Done(callback);
            protected override void OnEndClose(IAsyncResult result) { }

            public Message Request(Message message) => throw NoEndpoint();
            public Message Request(Message message, TimeSpan timeout) => throw NoEndpoint();
            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) => throw NoEndpoint();
            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state) => throw NoEndpoint();
            public Message EndRequest(IAsyncResult result) => throw NoEndpoint();
        }
    }
}
