/*
 * Contract for driver state: read the published state, follow its changes, recheck, or install.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FlashTool.Services
{
    public enum DriverStatus
    {
        Unknown,
        Missing,
        Installed,
        Installing,
        Failed
    }

    public interface IDriverService
    {
        DriverState Current { get; }
        event EventHandler<DriverState> StateChanged;

        Task RefreshAsync(CancellationToken ct = default);
        /// <summary>
        /// DriverService returns early when force is false and drivers are already detected.
        /// </summary>
        Task InstallAsync(IProgress<int>? progress = null, CancellationToken ct = default, bool force = false);
    }
}
