using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.ViewModels;

/// <summary>
/// The Home screen: the connection card (<see cref="Connection"/>) beside the server list
/// (<see cref="Servers"/>), with the Proxy/VPN switch.
/// </summary>
public sealed class HomeViewModel : ViewModelBase
{
    /// <summary>What the servers panel shows: the list, or the proxy routing options.</summary>
    public enum HomeServerSection
    {
        Servers,
        Routing
    }

    private HomeServerSection _serverSection = HomeServerSection.Servers;

    public HomeViewModel(ServerListViewModel servers, ConnectionViewModel connection)
    {
        Servers = servers ?? throw new ArgumentNullException(nameof(servers));
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));

        // The switch and HomeView's thumb read the mode here, so the list's mode changes are
        // passed on under the same names.
        Servers.PropertyChanged += OnServersPropertyChanged;
        ToggleModeCommand = new RelayCommand(() => IsProxyMode = !IsProxyMode);
    }

    public ServerListViewModel Servers { get; }

    public ConnectionViewModel Connection { get; }

    /// <summary>The plan gates of ServerListViewModel decide whether the switch may move.</summary>
    public bool IsProxyMode
    {
        get => Servers.IsProxyMode;
        set => Servers.IsProxyMode = value;
    }

    public bool IsVpnMode => Servers.IsVpnMode;

    public RelayCommand ToggleModeCommand { get; }

    public HomeServerSection ServerSection
    {
        get => _serverSection;
        private set
        {
            if (Set(ref _serverSection, value))
            {
                OnPropertyChanged(nameof(IsServersSection));
                OnPropertyChanged(nameof(IsRoutingSection));
            }
        }
    }

    public bool IsServersSection => _serverSection == HomeServerSection.Servers;

    public bool IsRoutingSection => _serverSection == HomeServerSection.Routing;

    public void SetServerSection(HomeServerSection section) => ServerSection = section;

    /// <summary>
    /// A row click in the list: the server becomes the one the card connects to.
    /// </summary>
    public void OnServerSelectedFromUi(VpnServerEntity server)
    {
        ArgumentNullException.ThrowIfNull(server);
        Servers.SelectedServer = server;
        Servers.SelectServerCommand.Execute(null);
    }

    private void OnServersPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ServerListViewModel.IsProxyMode) or nameof(ServerListViewModel.IsVpnMode))
            OnPropertyChanged(e.PropertyName);
    }
}
