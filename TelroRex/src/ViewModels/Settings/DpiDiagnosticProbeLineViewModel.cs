/*
 * Holds one fixed result line per probed service: its name, initial, status and detail texts, a
 * success flag and an optional icon URI, all set by the constructor.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace TelroRex.ViewModels.Settings;

public sealed class DpiDiagnosticProbeLineViewModel
{
    public DpiDiagnosticProbeLineViewModel(string serviceName, string serviceInitial, string statusText, string detailText, bool isSuccess, string iconUri)
    {
        ServiceName = serviceName;
        ServiceInitial = serviceInitial;
        StatusText = statusText;
        DetailText = detailText;
        IsSuccess = isSuccess;
        IconUri = iconUri;
    }

    public string ServiceName { get; }

    public string ServiceInitial { get; }

    public string StatusText { get; }

    public string DetailText { get; }

    public bool IsSuccess { get; }

    /// <summary>
    /// False when IconUri is null or empty.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(IconUri);

    public string IconUri { get; }
}
