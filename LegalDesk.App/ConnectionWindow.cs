/*
 * Builds a setup dialog where the user picks local, LAN or VPN access and whether this computer is
 * the firm host or a staff client. When the dialog closes with a true result, those choices are
 * packed into a DesktopConnection exposed through Selection. One local refresh function recomputes
 * which sections are visible whenever the mode or role changes. DatabaseConfiguration keeps host
 * database options encrypted for the current Windows user and, on reading, checks that the
 * provider still matches.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using LegalDesk.Core;
using Microsoft.Win32;

namespace LegalDesk.App;

public sealed class ConnectionWindow : Window
{
    /// <summary>
    /// Stays null unless a save succeeds, because it is assigned only just before DialogResult is
    /// set to true.
    /// </summary>
    public DesktopConnection? Selection { get; private set; }
    public ConnectionWindow(DesktopConnection? previous=null)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Set up your firm workspace • LegalDesk"; Width=690; Height=800; WindowStartupLocation=WindowStartupLocation.CenterScreen; DialogLayout.FitContent(this); var panel=new StackPanel{Margin=new Thickness(24)};
        var scroller = new ScrollViewer{ Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Content = scroller;
        panel.Children.Add(Branding.Banner(360));
        panel.Children.Add(new TextBlock{Text="How will your firm use LegalDesk?",FontSize=25,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock{Text="Access mode",Margin=new Thickness(0,20,0,4)});
        // The saved policy's mode is cast straight to an index, so the item order must match
        // WorkspaceAccessMode values. Without a saved policy, a previous remote connection selects
        // index 1 (LAN) and anything else selects 0.
        var mode=new ComboBox{ItemsSource=new[]{"Individual computer only","Multiple users on office LAN / Wi-Fi","Office LAN + outside access through private VPN"},SelectedIndex=previous?.InitialPolicy is {} p?(int)p.Mode:(previous?.Remote==true?1:0)}; panel.Children.Add(mode);
        panel.Children.Add(new TextBlock{Text="This computer's role"});
        var role=new ComboBox{ItemsSource=new[]{"Firm host — manages database and documents","Staff computer — connects to the firm host"},SelectedIndex=previous?.Remote==true?1:0}; panel.Children.Add(role);
        var hostPanel=new StackPanel(); panel.Children.Add(hostPanel); hostPanel.Children.Add(new TextBlock{Text="Host network address (reserve this address in your router)"});
        // Lists only 4-byte (IPv4) private unicast addresses from interfaces that are up. Distinct
        // removes duplicates by record value. If no address qualifies, the list is empty and
        // SelectedItem stays null, which saving rejects for any mode other than local.
        var hostAddress = new ComboBox{ItemsSource=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Where(a=>WorkspaceAccessPolicy.IsPrivate(a.Address)&&a.Address.GetAddressBytes().Length==4).Select(a=>new HostAddress(a.Address.ToString(),a.PrefixLength)).Distinct().ToList(),DisplayMemberPath=nameof(HostAddress.Address),SelectedIndex=0};
        hostPanel.Children.Add(hostAddress);
        hostPanel.Children.Add(new TextBlock{Text="Allowed VPN client subnets (comma-separated private CIDRs)"});
        var subnets=new TextBox{Text=string.Join(", ",previous?.InitialPolicy?.VpnSubnets??Array.Empty<string>()),ToolTip="Example: 10.20.0.0/24. Your network administrator configures the VPN and routes."};
        hostPanel.Children.Add(subnets);
        hostPanel.Children.Add(new TextBlock{Text="The owner must sign in to apply host settings. Local records and documents stay on this host. VPN installation and routing are managed separately by your network administrator.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
        var clientPanel=new StackPanel(); panel.Children.Add(clientPanel);
        var databaseSetup=new DatabaseSetupPanel(previous?.Database); panel.Children.Add(databaseSetup);
        clientPanel.Children.Add(new TextBlock{Text="Office host HTTPS private address"});
        var address=new TextBox{Text=previous?.Address??"",ToolTip="Example: https://192.168.1.10:5443"}; clientPanel.Children.Add(address);
        clientPanel.Children.Add(new TextBlock{Text="Host certificate code (64 characters)"});
        var certificate=new TextBox{Text=previous?.CertificateSha256??"",MaxLength=64}; clientPanel.Children.Add(certificate);
        var importPairing=new Button{Content="Import office pairing file"};clientPanel.Children.Add(importPairing);
        // The file must be JSON with Address and CertificateSha256 properties. A missing property
        // or unreadable file raises an exception that is shown in a message box. The values are
        // only copied into the fields here.
        importPairing.Click+=(_,_)=>{try{var dialog=new OpenFileDialog{Filter="Office pairing|*.json"};if(dialog.ShowDialog()!=true)return;using var document=JsonDocument.Parse(File.ReadAllText(dialog.FileName));address.Text=document.RootElement.GetProperty("Address").GetString()??"";certificate.Text=document.RootElement.GetProperty("CertificateSha256").GetString()??"";}catch(Exception ex){MessageBox.Show(this,ex.Message,"Pairing file");}};
        // Local mode forces the host role and locks the role choice. The host panel appears only
        // for a remote host and the client panel only for a remote staff computer. Database setup
        // shows for any host, including local mode. Subnets are editable only in VPN mode (index
        // 2).
        void refresh(){bool remote=mode.SelectedIndex!=0;role.IsEnabled=remote;if(!remote)role.SelectedIndex=0;hostPanel.Visibility=role.SelectedIndex==0&&remote?Visibility.Visible:Visibility.Collapsed;clientPanel.Visibility=role.SelectedIndex==1&&remote?Visibility.Visible:Visibility.Collapsed;databaseSetup.Visibility=role.SelectedIndex==0?Visibility.Visible:Visibility.Collapsed;subnets.IsEnabled=mode.SelectedIndex==2;};
        mode.SelectionChanged+=(_,_)=>refresh();role.SelectionChanged+=(_,_)=>refresh();refresh();
        var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)}; panel.Children.Add(error);
        var save=new Button{Content="Apply setup and open workspace",IsDefault=true}; panel.Children.Add(save);
        save.Click+=(_,_)=>{try{if(role.SelectedIndex==1&&mode.SelectedIndex!=0){using(new OfficeClient(address.Text.Trim(),certificate.Text.Trim())){Selection=new(true,address.Text.Trim(),certificate.Text.Trim(),null,"",24,null);}}else{var policy=new WorkspaceAccessPolicy((WorkspaceAccessMode)mode.SelectedIndex,mode.SelectedIndex==2?subnets.Text.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries):Array.Empty<string>()).Validate();var hostChoice=hostAddress.SelectedItem as HostAddress;if(policy.Mode!=WorkspaceAccessMode.Local&&hostChoice is null)throw new ArgumentException("Connect the host to a private office network first.");Selection=new(false,"","",policy,hostChoice?.Address??"",hostChoice?.PrefixLength??24,databaseSetup.Value);}DialogResult=true;}catch(Exception ex){error.Text=ex.Message;}};
        panel.Children.Add(new TextBlock{Text="Remote access uses your firm's private VPN. Public internet endpoints are blocked. Staff obtain pairing information from the firm owner.",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,14,0,0)});
    }
    /// <summary>
    /// A record, so Distinct above compares entries by address and prefix.
    /// </summary>
    private sealed record HostAddress(string Address,int PrefixLength);
}

/// <summary>
/// The provider is kept readable alongside the encrypted options so Open can cross-check the two.
/// </summary>
public sealed record DatabaseConfiguration(DatabaseProvider Provider, string ProtectedOptions)
{
    /// <summary>
    /// Serializes the options to UTF-8 JSON, encrypts them with DPAPI for the current user with no
    /// extra entropy, then Base64-encodes the result, so only the same Windows user account can
    /// read them back.
    /// </summary>
    public static DatabaseConfiguration Protect(DatabaseOptions options)
        => new(options.Provider,Convert.ToBase64String(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(options),null,DataProtectionScope.CurrentUser)));
    public DatabaseOptions Open()
    {
        // Unprotect fails if the data was altered or belongs to another user. A JSON null becomes
        // an InvalidDataException.
        var options=JsonSerializer.Deserialize<DatabaseOptions>(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedOptions),null,DataProtectionScope.CurrentUser))
            ?? throw new InvalidDataException("Database settings are unavailable.");
        // Rejects a record whose readable provider was changed without re-protecting its options.
        if(options.Provider!=Provider)throw new InvalidDataException("Database engine selection does not match its protected configuration.");
        return options.Validate();
    }
}
