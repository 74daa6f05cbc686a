/*
 * Checks a signed update feed and, when a newer release exists, downloads and verifies its
 * installer, then hands off to a staged update and closes the window. It also shows the dialog
 * that asks whether a drive scan should run with administrator rights. The update path is bounded:
 * the feed fetch has a 30-second timeout and a 64 KiB cap. The installer is written to a fresh
 * per-run folder and checked while it is copied. Restart waits until CanRestartForUpdate allows
 * it. The updateBusy and updateFailedThisSession fields keep a second check from overlapping a
 * running one and stop automatic retries after a failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Delve.Core;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.CompilerServices;

namespace Delve.Desktop;
public partial class MainWindow : Window
{
    async Task CheckForUpdatesAsync(bool manual)
    {
        // Automatic checks stop for the session after one failure, but a manual check still runs.
        // A check is also skipped while another is in progress or the update lifetime is
        // cancelled.
        if (testMode || updateBusy || updateLifetime.IsCancellationRequested||(!manual&&updateFailedThisSession)) return;
        if (!IsInstalledCopy)
        {
            if (manual) Status.Text="Install Delve using the Windows installer to enable automatic updates.";
            return;
        }
        // temp stays null until a folder has been chosen, so the finally block only deletes a
        // folder this run made. Failures marked in the catch blocks set updateFailedThisSession.
        // Errors during cleanup are ignored, and the window is enabled again.
        updateBusy=true;string? temp=null;
        try
        {
            if (manual) Status.Text="Checking for updates…";
            using var client=new HttpClient{Timeout=TimeSpan.FromMinutes(10)};
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Delve-Windows-Updater/1.0");
            // The 30-second linked timeout covers only the feed request and read. The installer
            // download below uses just the lifetime token, so the client's 10-minute Timeout
            // bounds it.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response=await client.GetAsync(UpdateFeedUrl,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var responseStream=await response.Content.ReadAsStreamAsync(timeout.Token);
            using var feedDownload=new MemoryStream();
            byte[] chunk=new byte[4096];int read;
            while((read=await responseStream.ReadAsync(chunk,timeout.Token))>0)
            {
                // Each read is checked before it is written. A feed of exactly 65536 bytes passes,
                // but once 16 full 4096-byte chunks are stored, any further byte throws.
                if(feedDownload.Length+read>65536)throw new InvalidDataException("Update feed is too large.");
                feedDownload.Write(chunk,0,read);
            }
            using var keyStream=AssetLoader.Open(new Uri("avares://Delve/Assets/windows-update-public.pem"));using var reader=new StreamReader(keyStream);
            // Processes that are neither x64 nor Arm64 pass "unsupported" to the verifier rather
            // than failing here.
            string arch=RuntimeInformation.ProcessArchitecture==Architecture.X64?"x64":RuntimeInformation.ProcessArchitecture==Architecture.Arm64?"arm64":"unsupported";
            // A null result means no applicable newer release. The public key comes from an
            // embedded asset, not from the network.
            var release=WindowsUpdateFeed.Verify(feedDownload.ToArray(),await reader.ReadToEndAsync(),Assembly.GetExecutingAssembly().GetName().Version,arch,DateTimeOffset.UtcNow);
            if(release is null){if(manual)Status.Text="Delve is up to date.";return;}
            Status.Text=$"Downloading Delve {release.Version} in the background…";
            // The folder name is a fresh GUID, so CreateNew on the installer path cannot collide
            // with an earlier run.
            temp=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Sample Vendor","Delve","Updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
            string installer=Path.Combine(temp,"Delve-update.exe");using var download=await client.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,updateLifetime.Token);download.EnsureSuccessStatusCode();
            // The installer is checked against the release while it streams to disk, rather than
            // after a separate download.
            await using(var input=await download.Content.ReadAsStreamAsync(updateLifetime.Token))
            await using(var output=new FileStream(installer,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous))
                await WindowsUpdateFeed.CopyVerifiedAsync(input,output,release,updateLifetime.Token);
            // If restart is not yet allowed, the loop polls every 2 seconds. Cancelling the
            // lifetime ends the wait with OperationCanceledException, which the catch ignores
            // without marking a failure.
            Status.Text=CanRestartForUpdate?"Update verified. Updating and restarting Delve…":"Update ready. Restart will wait until your current work and Undo history are cleared.";
            while(!CanRestartForUpdate)await Task.Delay(TimeSpan.FromSeconds(2),updateLifetime.Token);
            // Disabling the window prevents new work between the restart check and the hand-off.
            IsEnabled=false;
            // A demo session saves no resume path. Otherwise the current root and exclusions are
            // saved so the updated copy can reopen them.
            preferences.UpdateResumePath=demo?null:root?.Path;
            preferences.UpdateResumeExclusions=appliedExclude;
            SavePreferences();
            preferences.Save(preferencesPath);
            // Clearing temp after a successful start keeps the installer folder for the started
            // update. A cancelled request counts as a failure only when it came from the timeout,
            // not from shutdown.
            await StartStagedUpdateAsync(temp,installer);updateFailedThisSession=false;temp=null;Close();
        }
        catch (OperationCanceledException) { if(!updateLifetime.IsCancellationRequested){updateFailedThisSession=true;if(manual)Status.Text="Update check timed out. Try again later.";} }
        catch(Exception ex) when(ex is HttpRequestException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or ArgumentException or System.ComponentModel.Win32Exception){updateFailedThisSession=true;Status.Text="Could not download or start the update. Delve is still available; try Check for Updates later.";}
        finally{if(temp!=null){try{Directory.Delete(temp,true);}catch(Exception cleanup) when(cleanup is IOException or UnauthorizedAccessException){}}updateBusy=false;IsEnabled=true;}
    }
    /// <summary>
    /// Returns 0 for Cancel, 1 for scanning without admin and 2 for running as administrator.
    /// </summary>
    async Task<int> ElevationChoice(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();var dialog=new Window{Title="Fast drive scan — Delve",Width=540,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var panel=new StackPanel{Margin=new Thickness(24),Spacing=16};panel.Children.Add(new TextBlock{Text="Administrator access needed to scan all files",FontSize=20,FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap});panel.Children.Add(new TextBlock{Text="Run as administrator to include protected files and scan this drive faster. Windows will ask for permission, then Delve will reopen for a Full Admin Scan and close this window. Without administrator access, some files and folders may be skipped.",TextWrapping=TextWrapping.Wrap});
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right};
        // IsCancel and IsDefault map Escape to 0 and Enter to 2.
        foreach(var(text,choice)in new[]{("Cancel",0),("Scan without admin",1),("Run as administrator",2)})
        {var button=new Button{Content=text,IsCancel=choice==0,IsDefault=choice==2};button.Click+=(_,__)=>dialog.Close(choice);actions.Children.Add(button);}
        // The cancellation callback may run off the UI thread, so it posts the close. After the
        // dialog returns, the method throws if cancelled, so a cancelled caller gets an exception
        // rather than the 0 that closing produced.
        panel.Children.Add(actions);dialog.Content=panel;using var registration=cancellation.Register(()=>Dispatcher.UIThread.Post(()=>dialog.Close(0)));var result=await dialog.ShowDialog<int>(this);cancellation.ThrowIfCancellationRequested();return result;
    }
}
