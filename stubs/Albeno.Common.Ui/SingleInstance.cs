// Replacement for the maker's UI library (Albeno.Common.Ui): one running instance of the program per user session.
using System;
using System.Reflection;
using System.Threading;

namespace Albeno.Common.Ui
{
    public static class SingleInstance
    {
        private static Mutex _mutex;

        /// <summary>
        /// Ends this process at once when another instance of the same program already runs.
        /// </summary>
        public static void Enforce()
        {
            _mutex = new Mutex(true, @"Local\" + Assembly.GetEntryAssembly()?.GetName().Name + ".SingleInstance", out var createdNew);
            if (!createdNew) Environment.Exit(0);
        }
    }
}
