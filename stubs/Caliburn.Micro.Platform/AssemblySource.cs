// Stand-in for Caliburn.Micro's WPF platform: the assemblies searched for views.
using System.Collections.Generic;
using System.Reflection;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        /// <summary>
        /// Filled from BootstrapperBase.SelectAssemblies; ViewLocator searches the model's own
        /// assembly first, then these.
        /// </summary>
        public static readonly List<Assembly> Instance = new List<Assembly>();
    }
}
