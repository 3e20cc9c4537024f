using System;

namespace QuabeNix.GalmeVia
{
    /// <summary>Names the scanner type that rows of the Scanners table ask for, and its title.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TargetScannerAttribute : Attribute
    {
        public TargetScannerAttribute(string type, string title)
        {
            Type = type;
            Title = title;
        }

        public string Type { get; }

        public string Title { get; }
    }
}
