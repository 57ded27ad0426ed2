using System;
using System.Reflection;
using Ellalix.Cyrorel.Tools.AWI.Util;

namespace Ellalix.Cyrorel.Tools.AWI
{
    /// <summary>
    /// Starts the application on the Windows Forms platform.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Startup(new Eto.WinForms.Platform(), new PlatformUtils()).Run();
        }
    }

    /// <summary>
    /// Version from the assembly, OS name from the runtime.
    /// </summary>
    public class PlatformUtils : IPlatformUtils
    {
        public string GetApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetOS()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}
