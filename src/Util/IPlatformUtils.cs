using System;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    /// <summary>
    /// Lets version and operating system lookups differ by platform.
    /// </summary>
    public interface IPlatformUtils
    {
        /// <summary>
        /// Returns the application product version.
        /// </summary>
        /// <returns>Version number.</returns>
        string GetApplicationVersion();

        /// <summary>
        /// Returns a C# program executable platform OS name.
        /// </summary>
        /// <returns></returns>
        string GetOS();
    }
}
