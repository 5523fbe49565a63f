using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a session channel of contract T to the application server at
    /// net.tcp://host:port/ followed by T's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + host + ":" + port + "/" + typeof(T).Name);
            KnownTypesBehavior.Apply(factory.Endpoint);
            Channel = (T)new DroppedConnectionProxy(factory.CreateChannel(), factory.Endpoint.Binding.SendTimeout).GetTransparentProxy();
        }

        /// <summary>
        /// Mono's transport does not report a connection that the server dropped as WCF on .NET
        /// Framework does: the first call raises a TimeoutException at once, later ones an
        /// IOException. This proxy raises both as the CommunicationException that KBeInedu's
        /// reconnection expects, and passes everything else on as it is.
        /// </summary>
        private class DroppedConnectionProxy : RealProxy, IRemotingTypeInfo
        {
            private readonly object channel;
            private readonly TimeSpan sendTimeout;

            public DroppedConnectionProxy(object channel, TimeSpan sendTimeout) : base(typeof(T))
            {
                this.channel = channel;
                this.sendTimeout = sendTimeout;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsInstanceOfType(channel);
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                object[] args = call.Args;
                DateTime start = DateTime.UtcNow;
                try
                {
                    object result = call.MethodBase.Invoke(channel, args);
                    return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    Exception error = e.InnerException;
                    if (error is IOException || error is TimeoutException && DateTime.UtcNow - start < sendTimeout)
                    {
                        error = new CommunicationException(error.Message, error);
                    }
                    return new ReturnMessage(error, call);
                }
            }
        }
    }

    /// <summary>
    /// Mono ignores the [ServiceKnownType] of each operation, so object[] in an object slot does not
    /// serialize; this serializer behaviour passes the operation's own KnownTypes. On .NET Framework
    /// it changes nothing.
    /// </summary>
    public class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription operation;

        private KnownTypesBehavior(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Union(operation.KnownTypes).ToList());
        }

        public static void Apply(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }
    }
}
