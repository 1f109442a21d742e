using System;
using System.IO;

namespace CALVABEX.Tests
{
    /// <summary>
    /// The test host has no entry executable, and UsbInfoHandler reads UsbDevices.xml beside it:
    /// code that needs one runs in an application domain where this test executable was started.
    /// </summary>
    public static class EntryDomain
    {
        private static AppDomain domain;

        public static void Main()
        {
        }

        public static void Run(CrossAppDomainDelegate body)
        {
            if (domain == null)
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                domain = AppDomain.CreateDomain("entry", null, new AppDomainSetup { ApplicationBase = folder });
                domain.ExecuteAssembly(Path.Combine(folder, "CALVABEX.Tests.exe"));
            }
            domain.DoCallBack(body);
        }
    }
}
