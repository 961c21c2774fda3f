/*
 * Shows one modal window that either creates the first local firm or signs a user in. The mode
 * depends on store.NeedsSetup. In setup mode it adds firm-name and password-confirmation fields,
 * then the submit handler calls Setup followed by Login with the same credentials. In sign-in mode
 * it calls only Login. On success it sets DialogResult to true. Any exception message is written
 * into the red error text, and the window stays open. A forgot-password button exists only in
 * sign-in mode, and it works only when the store is a DeskStore.
 */
namespace LegalDesk.App;
using System;
using System.Windows;using System.Windows.Controls;using System.Windows.Media;
using LegalDesk.Core;
public sealed class LoginWindow:Window{public LoginWindow(IDeskService store){
 Title=(store.NeedsSetup?"Create your local firm":"Sign in • NextGen LegalDesk")+" • v"+App.DisplayVersion;Width=480;Height=590;ResizeMode=ResizeMode.NoResize;
 // The setup flag is read once here, and the handlers capture it. Which fields and buttons exist
 // never changes while the window is open.
 WindowStartupLocation=WindowStartupLocation.CenterScreen;bool setup=store.NeedsSetup;SetResourceReference(StyleProperty,typeof(Window));HelpService.Register();
 // Branded header; the form scrolls when the window is too short.
 DialogLayout.FitContent(this);var root=new StackPanel{Margin=new Thickness(24)};Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
 root.Children.Add(Branding.Banner(350));
 root.Children.Add(new TextBlock{Text=setup?"Set up this firm's offline workspace. No default password.":"Local records • Offline Windows application",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,22)});
 // The firm box is always created so the submit handler can reference it. It is only shown, and
 // only read, in setup mode.
 TextBox firm=new();if(setup){root.Children.Add(new TextBlock{Text="Firm name"});root.Children.Add(firm);}
 root.Children.Add(new TextBlock{Text="Username"});TextBox user=new();root.Children.Add(user);
 root.Children.Add(new TextBlock{Text=setup?"Owner password (at least 12 characters)":"Password"});PasswordBox password=new();root.Children.Add(password);
 PasswordBox confirm=new();if(setup){root.Children.Add(new TextBlock{Text="Confirm password"});root.Children.Add(confirm);}
 if(setup){root.Children.Add(new TextBlock{Text="Use 12–256 characters. Spaces, numbers and symbols are allowed; uppercase letters and special characters are not required. Use a separate LegalDesk password, not your Gmail password.",TextWrapping=TextWrapping.Wrap});}
 TextBlock error=new(){Foreground=Brushes.Firebrick,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};root.Children.Add(error);
 Button submit=new(){Content=setup?"Create local workspace":"Sign in",IsDefault=true};root.Children.Add(submit);
 // Disabling the button stops a double click from starting a second Setup or Login. The finally
 // block turns it back on after success or failure. A password mismatch throws so that it reaches
 // the same catch and shows its message like a store error.
 submit.Click+=(_,_)=>{submit.IsEnabled=false;try{if(setup){if(password.Password!=confirm.Password)throw new ArgumentException("Passwords do not match.");
   // Login runs right after Setup, so a newly created owner ends up signed in.
   store.Setup(firm.Text,user.Text,password.Password);}store.Login(user.Text,password.Password);DialogResult=true;}catch(Exception ex){error.Text=ex.Message;}finally{submit.IsEnabled=true;}};
 // Owner-only break-glass reset. Staff receive a friendly administrator instruction.
 if(!setup){Button forgot=new(){Content="Forgot password?",Margin=new Thickness(0,12,0,0)};root.Children.Add(forgot);
  // Recovery needs the concrete DeskStore. Any other IDeskService gets only the instruction text.
  forgot.Click+=(_,_)=>{if(store is not DeskStore recoveryStore){error.Text="Reset the Primary Owner password on the firm host computer. Staff should contact the firm administrator.";return;}
   // After a confirmed reset, the username is filled from the recovered email and the old password
   // is cleared. The user then signs in with the new password.
   var recovery=new PasswordRecoveryWindow(recoveryStore){Owner=this};if(recovery.ShowDialog()==true){user.Text=recovery.RecoveredEmail;password.Clear();error.Text="Password reset successfully. Sign in using your new offline password.";}};}
 root.Children.Add(new TextBlock{Text="Firm data stays on this computer. Keep a secure backup and retain your owner credentials.",FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,18,0,0)});
}}
