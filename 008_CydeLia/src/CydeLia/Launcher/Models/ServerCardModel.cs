/*
 * Wraps a Server for display as a card and derives its status text, text brush, dot brush and dot
 * glow from a single Status value. ProbeAsync pings the server's address within a three-second cap
 * and hands the result to the UI thread. There, the Status setter raises change notifications for
 * Status and for each derived property. Until a probe finishes, Status holds the enum's default
 * value.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Models;

public class ServerCardModel : INotifyPropertyChanged
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private static readonly IBrush Online = Brush.Parse("#66BB6A");
    private static readonly IBrush Muted = Brush.Parse("#80FFFFFF");
    private static readonly IBrush OfflineDot = Brush.Parse("#EF5350");
    private static readonly IBrush CheckingDot = Brush.Parse("#BDBDBD");
    private static readonly BoxShadows OnlineGlow = BoxShadows.Parse("0 0 6 0 #CC66BB6A");

    private readonly LocaleHelper _locale;
    private ServerStatus _status;

    public ServerCardModel(Server server, LocaleHelper locale)
    {
        _locale = locale;
        Server = server;
        // Keys the color on name and address joined by "|", so servers that share a name but
        // differ in address get different keys.
        IconBrush = Brush.Parse(ModPageVisual.GetColor($"{server.Name}|{server.IpAddress}"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Server Server { get; }

    public string Name => Server.Name;

    public string Address => Server.IpAddress;

    public bool Locked => Server.Locked;

    public bool Editable => !Server.Locked;

    public IBrush IconBrush { get; }

    public ServerStatus Status
    {
        get => _status;
        private set
        {
            // Skips notifications when a repeated probe gives the same result.
            if (_status == value)
            {
                return;
            }

            _status = value;
            // The derived properties have no setters of their own, so they must be announced here
            // or bindings keep stale values.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotGlow)));
        }
    }

    /// <summary>
    /// Any status other than Online or Offline falls back to the checking key.
    /// </summary>
    public string StatusText => _locale.Get(Status switch
    {
        ServerStatus.Online => "server_card_status_online",
        ServerStatus.Offline => "server_card_status_offline",
        _ => "server_card_status_checking"
    }).ToUpperInvariant();

    public IBrush StatusBrush => Status == ServerStatus.Online ? Online : Muted;

    public IBrush DotBrush => Status switch
    {
        ServerStatus.Online => Online,
        ServerStatus.Offline => OfflineDot,
        _ => CheckingDot
    };

    public BoxShadows DotGlow => Status == ServerStatus.Online ? OnlineGlow : default;

    public async Task ProbeAsync(HttpHelper http, CancellationToken token)
    {
        // The linked source is cancelled when either the caller's token or the timeout fires.
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(token);

        probe.CancelAfter(ProbeTimeout);

        var online = await http.PingServerAsync(Server.IpAddress, probe.Token);

        // Status is set on the UI thread because its setter raises PropertyChanged for bound
        // controls.
        await Dispatcher.UIThread.InvokeAsync(() => Status = online ? ServerStatus.Online : ServerStatus.Offline);
    }
}
