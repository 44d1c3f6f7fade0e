using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>What the licence reads about the machine and project it runs on.</summary>
    public interface ILicenseHost
    {
        string Mac { get; }
        string InstanceId { get; }
        string SystemVersion { get; }
        string SystemType { get; }
        string ProjectName { get; }
    }

    /// <summary>Key/value persistence; Get returns null for a key never set.</summary>
    public interface ILicenseStore
    {
        string Get(string key);
        void Set(string key, string value);
    }

    /// <summary>One GET to the licence server.</summary>
    public interface ILicenseTransport
    {
        Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken);
    }

    /// <summary>Named timers and the clock the licence runs on.</summary>
    public interface ILicenseScheduler : IDisposable
    {
        DateTime UtcNow { get; }
        void Start(string name, TimeSpan interval, bool repeat, Action callback);
        void Stop(string name);
        bool IsRunning(string name);
    }

    /// <summary>Unknown is the default, so an answer that sets nothing stays Unknown.</summary>
    public enum LicenseVerdict
    {
        Unknown,
        Ok,
        Pending,
        Revoked,
    }

    /// <summary>LicenseStatusID values the server answers besides the revoking ones (2..5).</summary>
    public static class LicenseStatusIds
    {
        public const int Ok = 1;
        public const int Pending = 6;
    }
}
