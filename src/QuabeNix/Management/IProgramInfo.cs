using System;

namespace QuabeNix.Management
{
    /// <summary>The running program: where it registers the services its parts resolve.</summary>
    public interface IProgramInfo
    {
        void Register<T>(Func<T> factory);

        T Resolve<T>();
    }
}
