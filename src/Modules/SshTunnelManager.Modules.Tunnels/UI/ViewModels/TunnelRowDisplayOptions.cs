/*
 * Holds the display toggles of the tunnel rows as reactive properties, so bound rows update as
 * soon as one changes; every toggle starts on. Apply copies saved preferences in and ToPreferences
 * builds a preferences object back, mapping names that differ: ShowHost to ShowSshHost, ShowBadges
 * to ShowFlags, ShowStatus to ShowStatusBadge.
 */
using ReactiveUI;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;

namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

/// <summary>
/// Which parts the tunnel rows show; shared by every row and saved as the list preferences.
/// </summary>
public sealed class TunnelRowDisplayOptions : ReactiveObject
{
    /// <summary>
    /// Each setter raises a change notification only when the value actually differs.
    /// </summary>
    public bool ShowHost { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public bool ShowForwarding { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public bool ShowTraffic { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public bool ShowBadges { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public bool ShowTypeBadge { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public bool ShowStatus { get; set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    public void Apply(TunnelListPreferences preferences)
    {
        ShowHost = preferences.ShowSshHost;
        ShowForwarding = preferences.ShowForwarding;
        ShowTraffic = preferences.ShowTraffic;
        ShowBadges = preferences.ShowFlags;
        ShowTypeBadge = preferences.ShowTypeBadge;
        ShowStatus = preferences.ShowStatusBadge;
    }

    /// <summary>
    /// Returns a new object on each call; toggles changed afterwards do not alter it.
    /// </summary>
    public TunnelListPreferences ToPreferences() => new()
    {
        ShowSshHost = ShowHost,
        ShowForwarding = ShowForwarding,
        ShowTraffic = ShowTraffic,
        ShowFlags = ShowBadges,
        ShowTypeBadge = ShowTypeBadge,
        ShowStatusBadge = ShowStatus,
    };
}
