// Stand-in for Microsoft.Management.Infrastructure (CIM) on the Windows host.
using System;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        public static CimSession Create(string computerName) => throw new NotImplementedException();
        public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public sealed class CimMethodParametersCollection { }

    public sealed class CimMethodResult : IDisposable
    {
        public CimMethodResultParameterCollection OutParameters => throw new NotImplementedException();
        public void Dispose() { }
    }

    public sealed class CimMethodResultParameterCollection
    {
        public CimMethodParameter this[string name] => throw new NotImplementedException();
    }

    public sealed class CimMethodParameter
    {
        public object Value => throw new NotImplementedException();
    }

    public sealed class CimInstance : IDisposable
    {
        public CimPropertyCollection CimInstanceProperties => throw new NotImplementedException();
        public void Dispose() { }
    }

    public sealed class CimPropertyCollection
    {
        public CimProperty this[string name] => throw new NotImplementedException();
    }

    public sealed class CimProperty
    {
        public object Value => throw new NotImplementedException();
    }
}
