// Stand-in for Microsoft.Management.Infrastructure (CIM) on the Windows host: a class's static methods answered from
// the WMI repository of the machine folder (wmi.json, see WmiRepository), as its "methods" entry, where an embedded
// object of the out-parameters is a CimInstance.
using System;
using System.Linq;
using System.Management;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        public static CimSession Create(string computerName) => new CimSession();

        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters) =>
            new CimMethodResult(new ManagementClass(namespaceName, className, null).InvokeMethod(methodName, null, null));

        public void Dispose() { }
    }

    /// <summary>A method's parameters; the out-parameters are read as an instance's properties are.</summary>
    public sealed class CimMethodParametersCollection : CimPropertyCollection
    {
        internal CimMethodParametersCollection(ManagementBaseObject parameters) : base(parameters)
        {
        }
    }

    public sealed class CimMethodResult : IDisposable
    {
        internal CimMethodResult(ManagementBaseObject outParameters)
        {
            OutParameters = new CimMethodParametersCollection(outParameters);
        }

        public CimMethodParametersCollection OutParameters { get; }

        public void Dispose() { }
    }

    public sealed class CimInstance : IDisposable
    {
        internal CimInstance(ManagementBaseObject item)
        {
            CimInstanceProperties = new CimPropertyCollection(item);
        }

        public CimPropertyCollection CimInstanceProperties { get; }

        /// <summary>A value as CIM gives it: embedded objects as instances, the rest as they are.</summary>
        internal static object Wrap(object value)
        {
            switch (value)
            {
                case ManagementBaseObject item:
                    return new CimInstance(item);
                case ManagementBaseObject[] items:
                    return items.Select(item => new CimInstance(item)).ToArray();
                default:
                    return value;
            }
        }

        public void Dispose() { }
    }

    public class CimPropertyCollection
    {
        readonly ManagementBaseObject _item;

        internal CimPropertyCollection(ManagementBaseObject item)
        {
            _item = item;
        }

        /// <summary>The property, or null when the instance has none of that name.</summary>
        public CimProperty this[string name] =>
            _item.Properties.Find(name) is PropertyData found ? new CimProperty(CimInstance.Wrap(found.Value)) : null;
    }

    public sealed class CimProperty
    {
        internal CimProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
