/*
 * Runs a game launcher panel. At startup it reads an API key from a resource file and compares the
 * version stored in a per-channel launcher data file with the latest build number the remote API
 * reports, then sets the notice text and buttons to match. Updating finds the channel's upload
 * through two API calls, streams the archive into a temporary zip while driving a progress bar,
 * extracts it over the game folder, and records the online version so later checks see it as
 * installed. Launching starts the game, or its console variant, for the current OS and then quits
 * the launcher. Channel, executable and data-file names all depend on OS.GetName, so only Windows
 * and Linux get real values.
 */
using System;
using System.IO;
using Godot;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading.Tasks;
using FileAccess = Godot.FileAccess;
using HttpClient = System.Net.Http.HttpClient;

public partial class Main : VBoxContainer
{

    [Export] string gameFolder = "stable";
    /// <summary>
    /// Executable names begin with a slash because they are appended directly to the globalized
    /// game folder path.
    /// </summary>
    const string WINDOWS_GAME_EXECUTABLE = "/DayBeforeHeaven.exe";
    const string LINUX_GAME_EXECUTABLE = "/DayBeforeHeaven.x86_64";
    const string WINDOWS_CONSOLE_EXECUTABLE = "/DayBeforeHeaven.console.exe";
    const string LINUX_CONSOLE_EXECUTABLE = "/DayBeforeHeaven.sh";
    /// <summary>
    /// getLauncherDataFilePath appends a dash and the channel name to this path, so each channel
    /// keeps its own stored version.
    /// </summary>
    const string LAUNCHER_DATA_FILE = "user://launcher_data";

    const string GAME_ID = "YOUR_ITCH_GAME_ID";
    Button launchButton;
    CheckButton launchWithConsoleButton;
    Button updateButton;
    Button checkUpdateButton;
    ProgressBar downloadBar;
    Label noticeLabel;

    /// <summary>
    /// Channel names sent to the API, chosen by getChannel from the running OS.
    /// </summary>
    [Export] string windowsBranch;
    [Export] string linuxBranch;
    [Export] string apiUrl = "https://itch.io/api/1";

    int downloadProgress = 0;

    /// <summary>
    /// -1 means no installed version, or no readable online version. onlineVersion is also the
    /// value written to the data file after a successful update, so a check must set it before
    /// updatePressed runs.
    /// </summary>
    long ownVersion = -1;
    long onlineVersion = -1;

    string apiKey="";



    /// <summary>
    /// Nodes are looked up by scene-unique name (%), so the scene must mark those nodes as unique.
    /// The API key read here is needed before any update request.
    /// </summary>
    public override void _Ready()
    {
        launchButton = GetNode<Button>("%LaunchButton");
        launchWithConsoleButton = GetNode<CheckButton>("%LaunchWithConsole");
        updateButton = GetNode<Button>("%UpdateButton");
        checkUpdateButton = GetNode<Button>("%CheckUpdateButton");
        downloadBar = GetNode<ProgressBar>("%DownloadBar");
        noticeLabel = GetNode<Label>("%NoticeText");
        downloadBar.Visible = false;



        launchButton.Pressed += () => launchPressed();

        updateButton.Pressed += async () => await updatePressed();

        checkUpdateButton.Pressed += () => checkForUpdates();

        // The key text is later used directly as a path segment in the uploads and download API
        // URLs.
        using var file = FileAccess.Open("res://api_key.txt", FileAccess.ModeFlags.Read);



        apiKey = file.GetAsText();

        checkLocalExists();

        // The startup check waits synchronously on the network, so the panel is unresponsive until
        // the request returns or fails.
        isNewVersionAvailable();



    }

    void checkLocalExists()
    {
        // The launch button shows only when both the executable and the data file exist, since
        // either missing makes checkOwnVersion return -1.
        launchButton.Visible = checkOwnVersion() != -1;
    }

    void checkForUpdates()
    {
        isNewVersionAvailable();
    }


    /// <summary>
    /// Refreshes both version fields and the notice text. Example: own 5 and online 7 enable the
    /// update button. Own -1 (nothing installed) and online 7 also count as available, because -1
    /// is lower. An online value below the own one falls through to false and leaves the label and
    /// button untouched.
    /// </summary>
    bool isNewVersionAvailable()
    {   

        ownVersion = checkOwnVersion();
        onlineVersion = checkLatestVersion();

        if(onlineVersion == -1)
        {
            noticeLabel.Text = "Could not find new version online.";
            return false;
        }

        if(onlineVersion == ownVersion)
        {
            noticeLabel.Text = "Up to date.";
            updateButton.Disabled = true;

            return false;
        }
        else if(onlineVersion > ownVersion)
        {
            noticeLabel.Text = "Update available.";
            updateButton.Disabled = false;

            return true;
        }
        return false;
    }

    long checkOwnVersion()
    {
        // The executable is checked first, so a removed game folder reads as not installed even
        // when the data file remains.
        if (!FileAccess.FileExists(getGamePath() + getExecutable()))
        {
            return -1;
        }
        

        if(FileAccess.FileExists(getLauncherDataFilePath()))
        {
            using var file = FileAccess.Open(getLauncherDataFilePath(), FileAccess.ModeFlags.Read);
            // The installed version is the first 64 bits of the data file, matching the single
            // Store64 done after an update.
            return (long)file.Get64();
        }
        else
        {
            return -1;
        }

    }



    string getChannel()
    {
        switch (OS.GetName())
        {
            case "Windows":
                return windowsBranch;
            case "Linux":
                return linuxBranch;
            default:
                // Any OS other than Windows or Linux sends the literal channel "unknown".
                return "unknown";
        }
    }

    long checkLatestVersion()
    {// Returns -1 if device could not connect to server or could not read its reply.

        string url = $"{apiUrl}/x/wharf/latest?game_id={GAME_ID}&channel_name=" + getChannel();

        using var client = new HttpClient();
        
        try
        {
            // Blocks the calling thread until the reply arrives. A non-success status makes
            // EnsureSuccessStatusCode throw, which ends in the catch below.
            HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();

            string json = response.Content.ReadAsStringAsync().Result;

            using JsonDocument latestDoc = JsonDocument.Parse(json);

            
            JsonElement latestVersion = latestDoc.RootElement.GetProperty("latest");



            // The service reports "latest" as a JSON string, so it is parsed rather than read as a
            // number; a missing property or non-numeric text throws and is caught below.
            return long.Parse(latestVersion.GetString());

        }
        catch (Exception e)
        {
            GD.Print("Request error: " + e.Message);
            return -1;
        }
    }

    string getExecutable()
    {
        switch (OS.GetName())
        {
            case "Windows":
                return WINDOWS_GAME_EXECUTABLE;
            case "Linux":
                return LINUX_GAME_EXECUTABLE;
            default:
                // Unsupported OSes get an empty name, so paths built from it point at the game
                // folder itself.
                return "";
        }
    }


    string getConsoleExecutable()
    {
        switch (OS.GetName())
        {
            case "Windows":
                return WINDOWS_CONSOLE_EXECUTABLE;
            case "Linux":
                return LINUX_CONSOLE_EXECUTABLE;
            default:
                return "";
        }
    }


    void launchPressed()
    {
        // Both branches end by quitting the launcher, so the started process must run on its own.
        if (!launchWithConsoleButton.ButtonPressed)
        {
            Process.Start(getGamePath() + getExecutable());
        }
        else
        {
            // With the console toggle on, an OS other than Windows or Linux starts nothing, yet
            // the launcher still quits.
            if (OS.GetName() == "Windows")
            {
                Process.Start(getGamePath() + getConsoleExecutable());
            }
            else if (OS.GetName() == "Linux")
            {
                string exePath = getGamePath() + getConsoleExecutable();

                // Make sure it's executable
                var chmod = new ProcessStartInfo { FileName = "chmod", UseShellExecute = false };
                chmod.ArgumentList.Add("+x");
                chmod.ArgumentList.Add(exePath);
                // Waits for chmod to finish so the terminal is not asked to run the script before
                // it has the execute bit.
                Process.Start(chmod).WaitForExit();

                // Launch it
                var psi = new ProcessStartInfo
                {
                    FileName = "x-terminal-emulator", // Debian-based default
                    UseShellExecute = false
                };
                // -e hands the script path to the terminal emulator as the command to run.
                psi.ArgumentList.Add("-e");
                psi.ArgumentList.Add(exePath);
                Process.Start(psi);
                
            }
        }

        GetTree().Quit();
    }

    string getGamePath()
    {
        return ProjectSettings.GlobalizePath("user://game/" + gameFolder);
    }

    string getTempZipPath()
    {
        return ProjectSettings.GlobalizePath("user://temp.zip");
    }

    async Task updatePressed()
    {
        launchButton.Disabled = true;


        // Disables every control that could start another launch, check or update while the
        // download runs. Buttons in the update_buttons group first save their prior Disabled
        // state, and each exit path restores it.
        foreach (var node in GetTree().GetNodesInGroup("update_buttons"))
        {
            if (node is UpdateButton b)
            {
                b.previousState = b.Disabled;
                b.Disabled = true;
            }
        }

        updateButton.Disabled = true;
        checkUpdateButton.Disabled = true;

        revealProgress();

        if (!await Update())
        {
            noticeLabel.Text = "Download failed.";

            launchButton.Disabled = false;

            foreach (var node in GetTree().GetNodesInGroup("update_buttons"))
            {
                if (node is UpdateButton b)
                {
                    b.Disabled = b.previousState;
                }
            }
            // On failure the update button is re-enabled so the user can retry straight away.
            updateButton.Disabled = false;
            checkUpdateButton.Disabled = false;

            return;
        }

        noticeLabel.Text = "Unpacking download...";

        try
        {
            // The true argument overwrites existing files, so the new build replaces the old one
            // in place. The finally block deletes the temp zip whether extraction succeeded or
            // failed.
            ZipFile.ExtractToDirectory(getTempZipPath(), getGamePath(), true);
        }
        catch (Exception e)
        {
            GD.PushError("Error in unpacking the download.");
            GD.Print(e);
            noticeLabel.Text = "Unpacking failed.";

            launchButton.Disabled = false;

            foreach (var node in GetTree().GetNodesInGroup("update_buttons"))
            {
                if (node is UpdateButton b)
                {
                    b.Disabled = b.previousState;
                }
            }
            updateButton.Disabled = false;
            checkUpdateButton.Disabled = false;

            return;
        }
        finally
        {
            File.Delete(getTempZipPath());
        }


        // The version is written only after a successful extraction. An interrupted update keeps
        // the old number, so the next check still offers the update.
        var writer = FileAccess.Open(getLauncherDataFilePath(), FileAccess.ModeFlags.Write);

        writer.Store64((ulong)onlineVersion);

        writer.Close();

        // Re-evaluates launch button visibility, since the executable and data file may now exist
        // for the first time.
        checkLocalExists();

        launchButton.Disabled = false;

        foreach (var node in GetTree().GetNodesInGroup("update_buttons"))
        {
            if (node is UpdateButton b)
            {
                b.Disabled = b.previousState;
            }
        }
        // updateButton stays disabled here; the check below re-enables it only if yet another
        // version is online.
        checkUpdateButton.Disabled = false;

        isNewVersionAvailable();

        
    }

    void revealProgress()
    {
        downloadBar.Value = 0;
        downloadBar.Visible = true;
    }

    void hideProgress()
    {
        downloadBar.Visible = false;
    }




    /// <summary>
    /// Returns false on any lookup or download failure so updatePressed can restore the UI. On
    /// true, the zip is left at the temp path for extraction.
    /// </summary>
    async Task<bool> Update()
    {
        noticeLabel.Text = "Searching for update URL...";

        string channel = getChannel();

        string uploadId = null;
        string downloadUrl = null;

        using (HttpClient httpClient = new HttpClient())
        {

            // The API calls are pinned to exactly HTTP/1.1, while the file download below asks for
            // HTTP/2 and accepts lower versions.
            httpClient.DefaultRequestVersion = System.Net.HttpVersion.Version11;
            httpClient.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
            try
            {
                // Step 1 - Call uploads to find the upload_id matching this channel
                string uploadsUrl = $"{apiUrl}/{apiKey}/game/{GAME_ID}/uploads";
                string uploadsJson = await httpClient.GetStringAsync(uploadsUrl);

                using (JsonDocument uploadsDoc = JsonDocument.Parse(uploadsJson))
                {
                    JsonElement uploads = uploadsDoc.RootElement.GetProperty("uploads");

                    foreach (JsonElement upload in uploads.EnumerateArray())
                    {
                        // build.upload_id gives us the correct upload for this channel
                        if (upload.TryGetProperty("channel_name", out JsonElement chanName) &&
                            chanName.GetString() == channel)
                        {
                            // GetRawText copies the id's JSON text verbatim, so a numeric id goes
                            // into the next URL without quotes.
                            uploadId = upload.GetProperty("build").GetProperty("upload_id").GetRawText();
                            break;
                        }
                    }
                }

                // Step 2 - Call upload/{upload_id}/download to get the real download URL
                string uploadDownloadUrl = $"{apiUrl}/{apiKey}/upload/{uploadId}/download";
                string downloadJson = await httpClient.GetStringAsync(uploadDownloadUrl);

                using (JsonDocument downloadDoc = JsonDocument.Parse(downloadJson))
                {
                    downloadUrl = downloadDoc.RootElement.GetProperty("url").GetString();
                }


                if (string.IsNullOrEmpty(downloadUrl))
                    throw new Exception("Download URL not found in APi response.");
            }
            catch (Exception e)
            {
                GD.PushError("Error in obtaining download link.");
                GD.Print(e);
                return false;
            }
        }




        using HttpClient client = new HttpClient();
        client.DefaultRequestVersion = System.Net.HttpVersion.Version20;
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;


        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using (HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                long? totalBytes = response.Content.Headers.ContentLength;
                // Without a Content-Length header the download still proceeds, but the bar stays
                // at 0.
                bool canReportProgress = totalBytes != null;

                using (Stream inputStream = await response.Content.ReadAsStreamAsync())
                using (Stream outputStream = new FileStream(getTempZipPath(), FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 8192, useAsync: true))
                {

                    long totalRead = 0;

                    byte[] buffer = new byte[1024 * 1024]; // 1 MB
                    int bytesRead;

                    noticeLabel.Text = "Downloading update...";

                    DateTime lastProgress = DateTime.UtcNow;

                    while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await outputStream.WriteAsync(buffer, 0, bytesRead);

                        totalRead += bytesRead;

                        if (canReportProgress)
                        {
                            // Limits bar updates to at most one every 500 ms, however many chunks
                            // arrive in between.
                            if ((DateTime.UtcNow - lastProgress).TotalMilliseconds > 500)
                            {
                                reportProgress(totalRead, totalBytes.Value); 
                                lastProgress = DateTime.UtcNow;
                            }
                        }
                    }
                }
                // The bar is hidden only on success; on a failed lookup or download it stays visible.
                hideProgress();
                return true;
            }
        }
        catch (Exception e)
        {
            GD.PushError("Error in downloading the update.");
            GD.Print(e);
            // Removes the partial zip, so a failed download leaves no stale archive behind.
            File.Delete(getTempZipPath());
            return false;
        }

    }

    void reportProgress(long totalRead, long totalBytes)
    {
        // Example: 30 MB read of 120 MB gives 0.25, which is set on the bar as 25.
        float progress = (float)totalRead / totalBytes;

        downloadProgress = (int)(progress * 100);

        downloadBar.Value = downloadProgress;
    }

    string getLauncherDataFilePath()
    {
        return LAUNCHER_DATA_FILE + "-" + getChannel();
    }
}
