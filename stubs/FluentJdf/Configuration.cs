// Stand-in for FluentJdf's settings and its Infrastructure container set-up: only the members AWI's control-file generators call.
using Infrastructure.Core;

namespace FluentJdf.Configuration
{
    public static class FluentJdfLibrary
    {
        public static LibrarySettings Settings { get; } = new LibrarySettings();
    }

    public class LibrarySettings
    {
        /// <summary>The stand-in has no tunable settings, so the defaults are always in force.</summary>
        public void ResetToDefaults() { }
    }
}

namespace Infrastructure.Core
{
    public static class Configuration
    {
        public static InfrastructureSettings Settings { get; } = new InfrastructureSettings();
    }

    public class InfrastructureSettings
    {
        public string Container { get; internal set; }
    }
}

namespace Infrastructure.Container.CastleWindsor
{
    public static class ConfigurationExtensions
    {
        public static InfrastructureSettings UseCastleWindsor(this InfrastructureSettings settings)
        {
            settings.Container = "CastleWindsor";
            return settings;
        }
    }
}
