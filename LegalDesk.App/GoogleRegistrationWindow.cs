/*
 * Registers a new firm for an owner whose Google verification is already checked, and keeps the
 * entered firm details in a draft file across attempts and restarts. The draft is restored when
 * the window opens. It is saved before each submit and again on close, unless registration
 * completed, and it is deleted after success. Submitting validates the password, the confirmation
 * and consent, saves the registration through the store, then tries to activate the trial under a
 * six-second limit. A trial failure does not undo the saved registration. Re-verifying swaps in
 * fresh proof and secret, but only for the same Google subject.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class GoogleRegistrationWindow:Window
{
    /// <summary>
    /// Cancelled when the window closes, which stops in-flight registration and trial calls. The
    /// submit handler checks it so that it does not touch a closed window.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Shared by every submit attempt and disposed only in the `Closed` handler.
    /// </summary>
    private readonly GoogleOnboardingClient client=new();
    public GoogleRegistrationWindow(DeskStore store,GoogleVerificationWindow verification)
    {
        // Errors from verifying the owner escape the constructor, so no window is built for an
        // unverified owner.
        var owner=store.VerifyGoogleOwner(verification.Proof,verification.Secret,"legaldesk.google-owner");
        SetResourceReference(StyleProperty, typeof(Window)); Title="Register your firm • NextGen LegalDesk";Width=740;Height=850;MinWidth=600;MinHeight=650;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        DialogLayout.FitContent(this);
        var root=new DockPanel{Margin=new Thickness(24)};Content=root;
        // The action bar is docked and added before the scroll viewer. As the last child, the
        // viewer fills the remaining space, which keeps the buttons visible while the form
        // scrolls.
        var actionBar=new StackPanel{};DockPanel.SetDock(actionBar,Dock.Bottom);root.Children.Add(actionBar);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12),Foreground=Brushes.Firebrick};actionBar.Children.Add(status);
        var submit=new Button{Content="Register firm and open dashboard",Margin=new Thickness(0,8,0,0)};actionBar.Children.Add(submit);
        var stack=new StackPanel{Margin=new Thickness(0,0,14,0)};root.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        stack.Children.Add(Branding.Banner(360));
        stack.Children.Add(new TextBlock{Text="Verified Primary Owner / Administrator: "+owner.Email,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)});
        var verify=new StackPanel{};
        stack.Children.Add(verify);var profile=new FirmProfileForm();profile.SetVerifiedOwner(owner);
        // The ".licensing" suffix goes onto the data directory name itself, so a data directory
        // "data" puts the draft in "data.licensing". `completed` stops the close handler from
        // re-saving the draft after success.
        var draftFile=Path.Combine(store.DataDirectory+".licensing","firm-registration-draft.json") ;bool completed=false;
        // A draft over 32,000 bytes is skipped without notice. Read or JSON errors only set a
        // status message, so the form opens with blank details.
        if(File.Exists(draftFile))try{if(new FileInfo(draftFile).Length<=32_000)profile.RestoreDraft(JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(draftFile))??new());}catch(Exception ex) when(ex is IOException or JsonException){status.Text="The saved registration draft could not be loaded. Please check the firm details.";}
        // Writing to ".tmp" and then moving with overwrite means an interrupted write never
        // replaces the previous draft with partial content.
        void saveDraft(){File.WriteAllText(draftFile+".tmp",JsonSerializer.Serialize(profile.Draft()));File.Move(draftFile+".tmp",draftFile,true);}
        var reverify=new Button{Content="Verify Google again",Margin=new Thickness(0,8,0,0)};actionBar.Children.Add(reverify);
        // Assigning the captured `verification` parameter makes later submits send the renewed
        // secret and proof. Comparing `Subject` blocks switching to a different account
        // mid-registration. Cancelling the new dialog leaves everything unchanged.
        reverify.Click+=(_,_)=>{try{var nextVerification=new GoogleVerificationWindow(store.DeviceCode,store.DataDirectory+".licensing",false){Owner=this};if(nextVerification.ShowDialog()!=true)return;var nextOwner=store.VerifyGoogleOwner(nextVerification.Proof,nextVerification.Secret,"legaldesk.google-owner");if(nextOwner.Subject!=owner.Subject)throw new InvalidOperationException("Use the same Google account that started this firm registration.");verification=nextVerification;profile.SetVerifiedOwner(nextOwner);status.Text="Google verification renewed. Your firm details are preserved.";}catch(Exception ex){status.Text=ex.Message;}};
        verify.Children.Add(new TextBlock{Text="2. Register your firm",FontSize=27,FontWeight=FontWeights.Bold,Margin=new Thickness(0,20,0,12)});
        verify.Children.Add(profile);
        verify.Children.Add(new TextBlock{Text="Offline sign-in password (at least 12 characters)",FontWeight=FontWeights.SemiBold});
        var password=new PasswordBox();verify.Children.Add(password);
        verify.Children.Add(new TextBlock{Text="Use 12–256 characters. Spaces, numbers and symbols are allowed; uppercase letters and special characters are not required. Use a separate LegalDesk password, not your Gmail password.",TextWrapping=TextWrapping.Wrap});
        verify.Children.Add(new TextBlock{Text="Confirm offline password"});
        var confirm=new PasswordBox();verify.Children.Add(confirm);
        var consent=new CheckBox{Content=new TextBlock{Text="I confirm this Google account as Primary Owner/Admin and authorize sending identity, firm registration and license information to the registration server. Business records, documents and the offline password stay within the firm.",TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,16,0,12)};
        verify.Children.Add(consent);
        verify.Children.Add(new TextBlock{Text="₹1,00,000 first year • ₹50,000 annual renewal. A 30-day trial starts after verified registration. The Primary Owner can request one additional 30-day period. Online checkout is currently disabled.",TextWrapping=TextWrapping.Wrap});
        // The draft is saved first, so details survive a failed validation. `completed` is set
        // right after registration succeeds, before the trial step. The linked token cancels after
        // six seconds or when the window closes. The listed trial errors show a retry hint only
        // while the window is open, and any other trial error reaches the outer catch as status
        // text. Once closed, the handler returns without setting `DialogResult`.
        submit.Click+=async (_,_)=>{submit.IsEnabled=reverify.IsEnabled=false;try{saveDraft();try{PasswordRules.Validate(password.Password);}catch(ArgumentException){password.Focus();throw;}if(password.Password!=confirm.Password)throw new ArgumentException("Offline passwords do not match.");if(consent.IsChecked!=true)throw new ArgumentException("Confirm the Primary Owner and registration consent before continuing.");status.Text="Saving verified firm registration…";await store.CompleteGoogleRegistrationAsync(profile.Value,password.Password,verification.Secret,verification.Proof,consent.IsChecked==true,client,lifetime.Token);completed=true;status.Text="Activating the free trial…";using var trialAttempt=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);trialAttempt.CancelAfter(TimeSpan.FromSeconds(6));try{await store.RefreshTrialAsync(false,trialAttempt.Token);}catch(Exception ex) when(ex is IOException or InvalidOperationException or OperationCanceledException or JsonException or InvalidDataException){if(!lifetime.IsCancellationRequested)MessageBox.Show(this,"Firm registration is saved. Open Subscription & payment and select Check trial access to retry activation.","Free trial");}if(lifetime.IsCancellationRequested)return;try{if(File.Exists(draftFile))File.Delete(draftFile);}catch(IOException){}password.Clear();confirm.Clear();DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}finally{submit.IsEnabled=reverify.IsEnabled=true;}};
        // Closing cancels outstanding work and disposes the client. An incomplete registration's
        // draft is saved, and an IOException during that save is ignored.
        Closed+=(_,_)=>{lifetime.Cancel();client.Dispose();if(!completed)try{saveDraft();}catch(IOException){}};
    }
}
