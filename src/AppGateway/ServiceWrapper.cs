using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        // servidor: servidor de aplicaciones como host:puerto; servicio: nombre del servicio
        public ServiceWrapper(string servidor, string servicio)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(
                new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
            // Must run before CreateChannel, which opens the factory and applies the operation
            // behaviors at that point.
            AplicaTiposConocidos(factory.Endpoint);
            Channel = factory.CreateChannel();
        }

        // Mono solo pasa los KnownTypes de la operacion en su camino asincrono: el serializador los recibe aqui
        public static void AplicaTiposConocidos(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operacion in endpoint.Contract.Operations)
            {
                // The stock behavior is removed so that only the subclass builds this operation's
                // serializers.
                operacion.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operacion.Behaviors.Add(new SerializadorTiposConocidos(operacion));
            }
        }

        private class SerializadorTiposConocidos : DataContractSerializerOperationBehavior
        {
            private OperationDescription operacion;

            public SerializadorTiposConocidos(OperationDescription operacion) : base(operacion)
            {
                this.operacion = operacion;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                // Union drops duplicates: if {A} is passed and the operation declares {A, B}, the
                // serializer gets {A, B}.
                return base.CreateSerializer(type, name, ns, knownTypes.Union(operacion.KnownTypes).ToList());
            }
        }
    }
}
