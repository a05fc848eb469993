/*
 * Assembly attribute, usable many times, recording a factory type, a name and an instance type for
 * one codable entry; the values are fixed when constructed.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    [AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CodableAttribute : System.Attribute
    {
        public CodableAttribute(Type codableMapFactoryType, string codableName, Type codableInstanceType)
        {
            CodableMapFactoryType = codableMapFactoryType;
            CodableName = codableName;
            CodableInstanceType = codableInstanceType;
        }

        public Type CodableMapFactoryType { get; private set; }

        public string CodableName { get; private set; }

        public Type CodableInstanceType { get; private set; }
    }
}
