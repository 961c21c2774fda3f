/*
 * Looks up which firms the onboarding server already links to a verified Google identity, then
 * opens the matching dialog. No firm opens the new-firm registration window, one opens this
 * recovery dialog, and more than one throws. The recovery dialog shows the found firm, collects a
 * new offline owner password and a confirmation that the old host is retired, then asks the server
 * to authorize this device as the replacement host. The server's reply supplies the profile, owner
 * receipt, status and licenses that the store uses to set up the recovered firm.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class ExistingFirmRecoveryWindow : Window
{
    /// <summary>
    /// `firm` must hold an "id" string and a "profile" object, because `GetProperty` throws when
    /// either is missing, so the dialog fails to build rather than opening half-filled.
    /// </summary>
    public ExistingFirmRecoveryWindow(DeskStore store, GoogleVerificationWindow verification, JsonElement firm)
    {
        SetResourceReference(StyleProperty, typeof(Window)); Title="Recover existing firm • LegalDesk"; Width=740;Height=760;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        DialogLayout.FitContent(this);
        var stack=new StackPanel{Margin=new Thickness(24)};Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        stack.Children.Add(Branding.Banner(360));
        var registrationId=firm.GetProperty("id").GetString()!;
        // Web defaults match camelCase JSON names without regard to case. A JSON null profile
        // throws here instead of leaving `profile` null.
        var profile=JsonSerializer.Deserialize<FirmProfile>(firm.GetProperty("profile"),new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidOperationException("The existing firm's profile is unavailable.");
        stack.Children.Add(new TextBlock{Text="Your existing firm was found",FontSize=28,FontWeight=FontWeights.SemiBold});
        stack.Children.Add(new TextBlock{Text=profile.Name+"\nFirm reference: "+registrationId,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)});
        stack.Children.Add(new TextBlock{Text="Do not register another firm. If the original host is working, cancel and connect to that host through LAN/private VPN. If it is lost or retired, authorize this replacement, then reconnect Drive and restore a verified encrypted backup using your portable recovery key. The registration server does not hold your case records or documents.",TextWrapping=TextWrapping.Wrap});
        // Recovery stays blocked until this box is ticked, because the click handler checks
        // `IsChecked` for exactly true.
        var retired=new CheckBox{Content=new TextBlock{Text="The old host is retired/lost and will not remain an independent live firm database. I understand that its cached offline license cannot be remotely erased.",TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,18,0,12)};
        stack.Children.Add(retired);
        stack.Children.Add(new TextBlock{Text="New offline Owner password"});
        var password=new PasswordBox();stack.Children.Add(password);
        stack.Children.Add(new TextBlock{Text="Use 12–256 characters. Spaces, numbers and symbols are allowed; uppercase letters and special characters are not required. Use a separate LegalDesk password, not your Gmail password.",TextWrapping=TextWrapping.Wrap});
        stack.Children.Add(new TextBlock{Text="Confirm new password"});
        var confirm=new PasswordBox();stack.Children.Add(confirm);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)};stack.Children.Add(status);
        var recover=new Button{Content="Authorize replacement host and open recovery"};stack.Children.Add(recover);
        // Checks run in order: password rules, then the match, then retirement. Each failure
        // throws, and its message lands in `status`. The button is off while the request runs,
        // which stops duplicate replace-host calls. A missing status falls back to "PENDING".
        // Licenses are imported only after `InitializeRecoveredFirm`, each from the raw JSON text
        // of its "license" property. Password boxes are cleared before `DialogResult` closes the
        // window.
        recover.Click+=async (_,_)=>{recover.IsEnabled=false;try{PasswordRules.Validate(password.Password);if(password.Password!=confirm.Password)throw new ArgumentException("New passwords do not match.");if(retired.IsChecked!=true)throw new ArgumentException("Confirm retirement of the old host before replacement.");using var client=new GoogleOnboardingClient();var response=await client.RequestAsync("onboarding/firms/replace-host",new{deviceCode=store.DeviceCode,challengeSecret=verification.Secret,proof=verification.Proof,registrationId,ownerLastLoginConfirmed=true});var authorizedProfile=JsonSerializer.Deserialize<FirmProfile>(response.GetProperty("profile"),new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new InvalidOperationException("The authorized firm's profile is unavailable.");store.InitializeRecoveredFirm(authorizedProfile,password.Password,verification.Secret,registrationId,response.GetProperty("ownerReceipt"),response.GetProperty("status").GetString()??"PENDING");foreach(var license in response.GetProperty("licenses").EnumerateArray())store.ImportLicenseText(license.GetProperty("license").GetRawText());password.Clear();confirm.Clear();DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}finally{recover.IsEnabled=true;}};
    }

    /// <summary>
    /// Returns the result of whichever dialog was shown. Lookup errors and the multiple-firm
    /// exception go to the caller without showing a window.
    /// </summary>
    public static async Task<bool?> FirstRunAsync(DeskStore store,GoogleVerificationWindow verification)
    {
        using var client=new GoogleOnboardingClient();
        var response=await client.RequestAsync("onboarding/firms/lookup",new{deviceCode=store.DeviceCode,challengeSecret=verification.Secret,proof=verification.Proof});
        var firms=response.GetProperty("firms").EnumerateArray().ToArray();
        // For example, two returned firms throw here, so neither recovery nor registration starts.
        if(firms.Length>1)throw new InvalidOperationException("Multiple existing firms require supplier review in this single-firm desktop release. No new firm was created.");
        return firms.Length==1?new ExistingFirmRecoveryWindow(store,verification,firms[0]).ShowDialog():new GoogleRegistrationWindow(store,verification).ShowDialog();
    }
}
