using System.Windows;
using NAudio.CoreAudioApi;
using Evnenex.Core;

namespace Evnenex.App;

/// Records every side of a meeting — the people in the call and the people in the room —
/// into a evnenex session.
public sealed class Controller
{
    private readonly SynchronizationContext ui;
    private readonly Tray tray;
    // the capture note of a pre-roll start, shown once the session attaches
    private string captureNote;

    public Controller()
    {
        // The controller must be built on the UI thread. Capture, mixer and device callbacks reach
        // it only through ui.Post.
        ui = SynchronizationContext.Current ?? throw new InvalidOperationException("no UI thread");
        Log.Write("started, version " + Shell.Version);
        Shell.RegisterLinks();
        tray = new Tray();
        tray.Click += Clicked;
        tray.MenuOpening += BuildMenu;
        tray.NoticeClicked += NoticeClicked;
        mixer.OwnerSpeech += OwnerSpoke;
        mixer.MicSilent += (s) => ui.Post(_ => SetMicSilent(s), null);
        mixer.Levels += (call, mic) =>
            Log.Write($"levels in the last minute (peak, 0 to 1): the call {call:0.000}, the microphone {mic:0.000}");
        try
        {
            // Device watching is optional: devices stays null when it can't start, and Quit
            // disposes it with ?. for that reason.
            devices = new DeviceWatch(why => ui.Post(_ => RestartSoon(why), null));
        }
        catch (Exception e)
        {
            Log.Write("audio devices: not watched (" + e.GetType().Name + ")");
        }
        // once a second while recording, so the elapsed time stays current
        clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => Render();
        watchdog = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        watchdog.Tick += (_, _) =>
        {
            // the most common way capture dies without a word: the microphone privacy switch turned off.
            // only while the meeting is supposed to be recording — a controlled pause closes the
            // capture, and silence from a stopped stream means waiting, not recording
            if (link != null && !paused && restartPending == null && micSide != null
                && (DateTime.UtcNow - mixer.LastMic).TotalSeconds > 4)
                RestartSoon("the microphone went silent");
        };
        callWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        callWatch.Tick += (_, _) => WatchCalls();
        callWatch.Start();
        CheckAccount();
        Microsoft.Win32.SystemEvents.SessionEnding += (_, e) =>
            Log.Write("quitting: Windows is "
                + (e.Reason == Microsoft.Win32.SessionEndReasons.Logoff ? "logging off" : "shutting down"));
        Render();
    }

    private readonly List<string> origins = Settings.Origins;
    private readonly Mixer mixer = new();
    /// <summary>
    /// This matches the 300 s the pre-roll log message states.
    /// </summary>
    private readonly PreRoll preRoll = new(Wire.PreRollMaxSeconds);
    private readonly List<(bool, DateTime)> heldSpeech = new();
    private readonly object speechGate = new();
    private readonly CallFlow flow = new();
    private DateTime lastRestart = DateTime.MinValue;
    private HashSet<string> micUsers = new();
    private string noticeKind = "";

    public void Handle(string[] args)
    {
        // the site completed a start: a evnenex-audio link attaches to that session
        var attach = SessionAddress.FromAttachLink(args.FirstOrDefault(a =>
                a.StartsWith("evnenex-audio:", StringComparison.OrdinalIgnoreCase)));
        // The scheme alone decides that this launch is an attach. A malformed link is refused
        // rather than treated as a second launch.
        if (args.Any(a => a.StartsWith("evnenex-audio:", StringComparison.OrdinalIgnoreCase)))
        {
            // An attached session is not one this app started, so an earlier claim must not reach
            // OpenSession.
            claimKey = null;
            if (attach == null || !Attach(attach, open: false))
            {
                note = "That link is not an evnenex session.";
                Log.Write("refused an attach link");
                Render();
            }
            return;
        }
        // a second launch shows the window of the one already running
        Log.Write("opened again while running: showing the window");
        OpenWindow();
    }

    private void Clicked()
    {
        if (flow.Countdown.HasValue) { CancelCountdown(); return; }
        if (link != null) tray.ShowMenu(); else Start();
    }

    // call detection: poll which apps use the microphone and feed the flow: a detected call
    // starts a session after a countdown, and a call that ends finishes it unless kept
    private void WatchCalls()
    {
        var (found, who) = CallApps.Scan(ConsentStore.Read(), System.IO.Path.GetFileName(Shell.Exe));
        lastCall = found;
        screens?.SetCall(found);
        var users = who.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!users.SetEquals(micUsers))
        {
            var gone = micUsers.Except(users).ToList();
            if (gone.Count > 0) Log.Write("microphone released by: " + string.Join(", ", gone.Order()));
            Log.Write("microphone in use by: " + (users.Count > 0 ? string.Join(", ", users.Order()) : "nobody")
                      + (found == null && users.Count > 0 ? " (not a call app)" : ""));
            micUsers = users;
        }
        // One poll can yield several steps; they are handled in the order given.
        foreach (var step in flow.Step(DateTime.UtcNow, found, link != null, starting, Settings.AutoRecord))
        {
            switch (step)
            {
                case CallStep.CountdownBegan:
                    Log.Write($"call detected in {found!.App}: recording in 3 s unless cancelled");
                    Notice("start", $"Call detected in {found.App}",
                        "Recording all sides starts in 3 seconds. Click here (or the evnenex icon) to cancel.");
                    StartPreRoll();   // capture audio meanwhile; attached to the window only if it comes
                    break;
                case CallStep.CountdownEnded:
                    Log.Write("call ended before recording started");
                    AbandonPreRoll();
                    break;
                case CallStep.Start:
                    Log.Write("recording started by the call in " + found!.App);
                    Start($"{found.App} call");
                    break;
                case CallStep.FinishBegan:
                    Log.Write("the call ended: finishing in 10 s unless kept");
                    Notice("end", "Call ended", "The recording finishes in 10 seconds. Click here to keep recording.");
                    break;
                case CallStep.CallBack:
                    Log.Write("call came back: keep recording");
                    break;
                case CallStep.Finish:
                    Log.Write("finished: the call ended");
                    Stop();
                    break;
            }
        }
        // While recording, the one-second clock timer renders already. This call covers the
        // countdowns and the idle state.
        if (flow.Countdown.HasValue || flow.FinishCountdown.HasValue || link == null) Render();
    }

    private void CancelCountdown()
    {
        // The app name is read before Cancel runs, while the countdown's call is still in place.
        var app = flow.CountdownCall?.App;
        if (!flow.Cancel()) return;
        Log.Write("automatic start cancelled for " + (app ?? "the call"));
        AbandonPreRoll();
        Render();
    }

    // speech changes from the mixer's thread; held until a session exists, then replayed in order
    private void OwnerSpoke(bool speaking, DateTime at)
    {
        lock (speechGate)
        {
            if (ownerSpeech == null) heldSpeech.Add((speaking, at)); else ownerSpeech.Add(speaking, at);
        }
    }

    // begin capture while the confirmation countdown runs, so nothing from the call is missed
    private void StartPreRoll()
    {
        // There is no pre-roll while a session exists or while capture is already running.
        if (link != null || mixTimer != null) return;
        preRoll.Discard();
        lock (speechGate) heldSpeech.Clear();
        mixer.ResetOwner();   // fresh segmentation, clocked from whenever attach lands
        StartCapture(early: true);
        if (mixTimer == null)
            Log.Write("pre-roll: nothing could be captured yet; capture starts with the session");
        else
            Log.Write("pre-roll: buffering locally (up to 300 s, memory only, nothing is sent)");
    }

    // the countdown ended without a session: discard what was buffered
    private void AbandonPreRoll()
    {
        // With a session attached, the capture belongs to that session and is left running.
        if (link == null) { StopCapture(); ownerSummary = null; }   // capture and derivation never carried over between sessions
        var seconds = preRoll.Seconds;
        preRoll.Discard();
        lock (speechGate) heldSpeech.Clear();
        if (seconds > 0) Log.Write($"pre-roll: discarded {seconds:0.0} s");
    }

    private void KeepRecording()
    {
        if (!flow.Keep()) return;
        Log.Write("kept recording after the call ended");
        Render();
    }

    private void NoticeClicked()
    {
        if (noticeKind == "start") CancelCountdown();
        else if (noticeKind == "end") KeepRecording();
        else if (noticeKind == "mic") OpenWindow();   // the window has the Fix button
    }

    private void Notice(string kind, string title, string body)
    {
        noticeKind = kind;
        tray.Notice(title, body);
    }

    private void TogglePause()
    {
        if (paused) Resume(false); else Pause(false);
    }

    private void Pause(bool fromServer)
    {
        if (link == null || paused) return;
        paused = true;
        // A pending restart is dropped so it cannot reopen capture during the pause.
        restartPending?.Stop(); restartPending = null;
        StopCapture();
        screens?.SetPaused(true);   // nothing is being recorded, so nothing gets captured
        // A pause that came from the page is not sent back to it.
        if (!fromServer) link.SendControl("pause");
        Log.Write("paused" + (fromServer ? " from the page" : ""));
        Render();
    }

    private void Resume(bool fromServer)
    {
        if (link == null || !paused) return;
        paused = false;
        if (!fromServer) link.SendControl("resume");
        // restarting keeps the microphone warning flags and makes the no-device case wait rather
        // than fail.
        StartCapture(restarting: true);
        screens?.SetPaused(false);
        Log.Write("resumed" + (fromServer ? " from the page" : ""));
        Render();
    }

    private void Start(string label = "Meeting")
    {
        if (link != null || starting) return;
        starting = true; claimKey = null; note = null;
        Render();
        // Start runs on the UI thread, and these awaits do not leave its context. The field writes
        // after each await therefore happen on the UI thread too.
        _ = StartAt(0, label);
    }

    private async Task StartAt(int i, string label)
    {
        // Only the first two origins are ever used: index 0 is tried first and index 1 is the
        // fallback.
        var site = origins[Math.Min(i, 1)];
        using var req = new HttpRequestMessage(HttpMethod.Post, site + "/api/live/start");
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (Settings.DeviceKey != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Settings.DeviceKey);
        req.Headers.Add("X-Evnenex-Claim", "1");
        var body = StartAnswer.Body(Wire.Title(label, DateTime.Now));
        req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        int status; string raw;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var resp = await Api.Http.SendAsync(req, cts.Token);
            status = (int)resp.StatusCode;
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The fallback is tried once, and only after a transport failure or the 30 s timeout.
            // An HTTP error status is parsed below and not retried.
            if (i == 0 && origins.Count > 1)
            {
                Log.Write($"start: {new Uri(site).Host} could not be reached ({e.GetType().Name}); trying {new Uri(origins[1]).Host}");
                await StartAt(1, label);
                return;
            }
            // Status 0 with an empty body is how an unreachable site reaches StartAnswer.Parse.
            status = 0; raw = "";
        }
        // On the first attempt this line runs only when no fallback happened, because the fallback
        // branch returns. So starting is cleared exactly once.
        starting = false;
        var outcome = StartAnswer.Parse(status, raw, site);
        if (outcome.Page == null)
        {
            Log.Write($"start failed: {status} {outcome.Error}");
            Fail("Could not start recording: " + outcome.Error);
            return;
        }
        claimKey = outcome.Claim;
        if (outcome.KeepVideo) Log.Write("video: this account keeps video, but the Windows app does not record it yet (audio and key screens only)");
        if (!Attach(outcome.Page, open: true))
            Fail("Could not start recording: the site answered with an address this app does not know.");
    }

    // attach to a live session; open means this app started it
    private bool Attach(Uri page, bool open)
    {
        var address = SessionAddress.Parse(page, origins);
        if (address == null) return false;
        // Attaching always replaces the current session. The old one is finished first.
        if (link != null) Stop();
        var bufferedSince = preRoll.FirstStartUtcMs;   // owner audio captured before the session existed
        var next = new SessionLink(address, ui, preRoll);
        // Every handler checks that this link is still the current one, so late events from a
        // replaced or finished link change nothing.
        next.Ended += why => { if (link == next) Ended(why); };
        next.Warning += text => { if (link != next) return; warned = true; note = text; Render(); tray.Notice("Recording stops in 5 minutes", text); };
        next.Control += type => { if (link != next) return; if (type == "pause") Pause(true); else Resume(true); };
        link = next;
        // A timer that is still running means pre-roll capture is going. Its speech segmentation
        // carries on into the session instead of being reset.
        var captureKept = mixTimer != null;   // capture carried over from the call's start
        if (!captureKept) mixer.ResetOwner();
        // The speaker label is the trimmed account name only when the account is non-empty and the
        // name is not blank. Otherwise it is "You".
        var speech = new OwnerSpeechSender(address.Site, address.Token, open ? claimKey : null, account != null && account.Length > 0 && !string.IsNullOrWhiteSpace(accountName) ? accountName.Trim() : "You");
        // Held speech is replayed in arrival order under the same lock OwnerSpoke takes. A
        // mixer-thread event therefore cannot slip in between the replay and the switch to the new
        // sender.
        lock (speechGate) { ownerSpeech = speech; foreach (var (s, t) in heldSpeech) speech.Add(s, t); heldSpeech.Clear(); }
        next.Start();
        Log.Write("attached to " + new Uri(address.Site).Host);
        if (captureKept)
        {
            note = captureNote;
            Log.Write($"capture kept from the call's start: {preRoll.Seconds:0.0} s buffered");
        }
        else StartCapture();
        // StartCapture can also clear the link when nothing at all can be captured, so the rest of
        // the setup is skipped then too.
        if (link == null) return true;   // channel refused; Ended() already ran
        StartScreens();
        started = DateTime.Now;
        if (bufferedSince != null)
            started = started.Value.AddMilliseconds(-Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - bufferedSince.Value));
        clock.Start();
        watchdog.Start();
        session?.Close();
        // If either window was showing before, the new session window is shown even when
        // ShowWindow is off.
        var wasStandalone = (sessionWindow?.IsVisible ?? false) || (idleWindow?.IsVisible ?? false);
        sessionWindow?.Close();
        idleWindow?.Hide();
        var store = new SessionStore(
            new SessionInfo { Address = address, Claim = open ? claimKey : null, Owned = open && claimKey == null && Settings.DeviceKey != null, Started = started!.Value },
            account, origins);
        Hook(store);
        store.OnOwned = () => claimKey = null;   // the site now owns and owes this session's delete footer
        store.Start();
        session = store;
        sessionWindow = new SessionWindowController(store);
        Render();
        if (Settings.ShowWindow || wasStandalone) sessionWindow.Show(false);
        store.SaveToAccount();
        return true;
    }

    private SessionLink? link;
    private Capture? callSide;
    private Capture? micSide;
    private bool starting;
    private bool paused;
    private DateTime? started;
    private string? note;
    private SessionStore? session;
    private SessionWindowController? sessionWindow;
    private SessionStore? idleStore;
    private SessionWindowController? idleWindow;

    private void Stop()
    {
        link?.Finish();
        link = null;
        Reset();
        note = null;
        Render();
    }

    private void Ended(string why)
    {
        if (link == null) return;
        link = null;
        Reset();
        // A stop made from the page leaves no note. Any other reason is kept for the tray text.
        note = why.StartsWith("Stopped from the page", StringComparison.Ordinal) ? null : "Last session ended: " + why;
        Render();
        // Only endings that mention a limit raise a notification.
        if (why.Contains("limit")) tray.Notice("Recording stopped", why + " Click the evnenex icon to start a new session.");
    }

    private void Fail(string message)
    {
        AbandonPreRoll();
        note = message;
        // a failed automatic start is a notification, not a dialog: the next call may be detected in seconds
        if (flow.AutoStarted) { flow.Reset(lastCall); Render(); tray.Notice("evnenex could not start recording", message); return; }
        Render();
        System.Windows.MessageBox.Show(message, "evnenex", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Reset()
    {
        warned = false;
        paused = false;
        flow.Reset(lastCall);   // a manual stop clears any countdowns; a still-live call waits for the next one
        watchdog.Stop();
        StopCapture();
        preRoll.Discard();
        // what this session's capture derived is logged, and its state released — nothing carries over
        if (ownerSummary != null) Log.Write("session " + ownerSummary);
        // The sender is flushed and dropped under the speech lock, so a mixer-thread event cannot
        // land in a sender being discarded.
        lock (speechGate) { ownerSpeech?.Flush(); ownerSpeech = null; heldSpeech.Clear(); }
        ownerSummary = null;
        screens?.Stop(); screens = null;
        clock.Stop();
        started = null;
    }

    private void StartCapture(bool restarting = false, bool early = false)
    {
        // Only a fresh start resets the warning flags. A restart keeps them, so the same mute is
        // not announced again.
        if (!restarting) { micSilent = false; micDismissed = false; micNoticed = false; }
        var problems = new List<string>();
        try
        {
            callSide = Capture.Call(s => mixer.PushCall(s, DateTime.UtcNow),
                why => ui.Post(_ => CaptureStopped("the call audio", why), null));
            Log.Write("call audio: " + callSide.Format);
        }
        catch (Exception e)
        {
            Log.Write("capture: " + e.GetType().Name + ": " + e.Message);
            problems.Add("the call audio (no playback device?)");
        }
        try
        {
            micSide = Capture.Mic(s => mixer.PushMic(s, DateTime.UtcNow),
                why => ui.Post(_ => CaptureStopped("the microphone", why), null));
            Log.Write("microphone: " + micSide.Format);
        }
        catch (Exception e)
        {
            Log.Write("microphone: " + e.GetType().Name + ": " + e.Message);
            problems.Add("the microphone (allow it in Settings → Privacy & security → Microphone)");
        }
        // A restart keeps the session even with no device at all. Only a first start with nothing
        // to capture fails below.
        if (callSide == null && micSide == null && restarting)
        {
            // an audio device can be gone for a moment (the call app switching, a reboot): keep the
            // session alive and keep asking, instead of faulting it
            note = "Waiting for an audio device…";
            var retry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            retry.Tick += (_, _) =>
            {
                retry.Stop();
                // lastRestart is cleared because this retry fires 3 s after the last restart.
                // Without that, RestartSoon's 5 s guard would drop it and the session would wait
                // with no capture.
                if (link != null && callSide == null && micSide == null) { lastRestart = DateTime.MinValue; RestartSoon("retrying after no audio device"); }
            };
            retry.Start();
            return;
        }
        // Nothing can be captured during the countdown, so this returns without failing and
        // mixTimer stays null. StartPreRoll reads that as "not yet", and Attach then starts
        // capture itself.
        if (callSide == null && micSide == null && early) return;   // nobody has been heard yet: Start will ask again
        if (callSide == null && micSide == null)
        {
            // there is nothing to record, so stop the session
            link?.Finish();
            link = null;
            Fail("Nothing to record: evnenex could not capture " + string.Join(" or ", problems));
            return;
        }
        var partial = problems.Count == 0 ? null : "Recording without " + string.Join(" or ", problems);
        // A pre-roll start has no session to show its note in yet, so the note waits in
        // captureNote and Attach copies it over.
        if (early) captureNote = partial; else note = partial;
        // The mixer's clock is reset right before the timer starts, so the first tick lines up
        // with it.
        mixer.Reset(DateTime.UtcNow);
        // This runs on a thread-pool thread every 960 ms, not on the UI thread. OnBatch therefore
        // reads link and mixTimer from off the UI thread.
        mixTimer = new System.Threading.Timer(_ => OnBatch(mixer.Tick()), null, 960, 960);
    }

    private System.Threading.Timer? mixTimer;

    // one tick of mixed audio, stamped with the wall clock of its first sample:
    // sent to the session, or buffered as pre-roll while there is none
    private void OnBatch(byte[] data)
    {
        if (mixTimer == null) return;   // capture ended between the tick and the post
        // The batch is stamped with the start of the tick window, not its end: a tick landing at
        // 10,000 ms is sent as starting at 9,040 ms. This assumes each tick holds the last 960 ms
        // of audio, the timer period below.
        var firstMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 960;
        if (link is { } channel) channel.Send(data, firstMs); else preRoll.Append(data, firstMs);
    }

    private void CaptureStopped(string side, string why)
    {
        Log.Write(side + " stopped: " + why);
        if (link == null)   // capture spans sessions, so a dying device may belong to a buffering or idle session
        {
            if (mixTimer != null)
            {
                StopCapture();
                Log.Write("pre-roll: capture lost; the session will start capture itself");
            }
            return;
        }
        RestartSoon(side + " stopped");
    }

    private void StopCapture()
    {
        mixTimer?.Dispose(); mixTimer = null;
        callSide?.Dispose(); callSide = null;
        micSide?.Dispose(); micSide = null;
        ownerSummary = mixer.CloseOwner(DateTime.UtcNow);
    }

    // a device that asks for attention repeatedly costs one restart, not one per callback
    private void RestartSoon(string why)
    {
        if (link == null || paused) return;
        restartPending?.Stop();
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // Only the newest timer acts. Each new request makes older timers return here.
            if (restartPending != t) return;
            restartPending = null;
            // The 5 s guard limits capture restarts to one per 5 s, however many devices complain.
            if (link == null || paused || (DateTime.UtcNow - lastRestart).TotalSeconds <= 5) return;   // stopped, or bounced lately
            lastRestart = DateTime.UtcNow;
            Log.Write("capture restart: " + why);
            StopCapture();
            StartCapture(restarting: true);
            Render();
        };
        restartPending = t;
        t.Start();
    }

    private System.Windows.Threading.DispatcherTimer? restartPending;

    private void SetMicSilent(bool s)
    {
        // Repeated reports of the same state change nothing, and no report counts without a
        // session.
        if (s == micSilent || link == null) return;
        micSilent = s;
        if (s)
        {
            micDismissed = false;                 // the warning returns each time the mute comes on
            Log.Write("microphone: digital silence for 30 s (Windows gives zeros: the microphone privacy switch for desktop apps, or a mute switch)");
            // The notification appears once per fresh capture start. The tray and the window still
            // show each new silence.
            if (!micNoticed) { micNoticed = true; Notice("mic", "evnenex can't hear your microphone", "Windows is giving it silence. Open the evnenex window and press Fix."); }
        }
        else Log.Write("microphone: sound again");
        Render();
    }

    private bool micSilent, micDismissed, micNoticed;

    private void FixMic()
    {
        Log.Write("microphone: opening its privacy settings");
        Shell.Open("ms-settings:privacy-microphone");
        micDismissed = false;
        if (link != null && !paused)   // try again once the switch has been flipped on
        {
            // Stamping the restart makes the 5 s guard skip a watchdog or device restart right
            // after this one.
            lastRestart = DateTime.UtcNow;
            StopCapture();
            StartCapture(restarting: true);
        }
        Render();
    }

    // the key-screen capture, run beside the audio while a session records
    private KeyScreens? screens;

    private void StartScreens()
    {
        if (!Settings.KeyScreens || screens != null || link == null) return;
        screens = new KeyScreens(link.Address.ScreenSocket, ui);
        screens.Start(lastCall, paused);
    }

    private void ToggleKeyScreens()
    {
        Settings.KeyScreens = !Settings.KeyScreens;
        Log.Write("capture key screens: " + (Settings.KeyScreens ? "on" : "off"));
        if (Settings.KeyScreens) StartScreens();
        else { screens?.Stop(); screens = null; }
    }

    /// <summary>
    /// The cast applies to TotalSeconds before the multiplication, so the time is cut to whole
    /// seconds: 65.7 s becomes 65 and then 65,000 ms. With no start time the clock reads zero.
    /// </summary>
    private string Elapsed() => SessionModel.Clock((int)(DateTime.Now - (started ?? DateTime.Now)).TotalSeconds * 1000L);

    private void Render()
    {
        // the open windows follow the recording state
        session?.SetRecording(link == null ? Rec.Ended : paused ? Rec.Paused : Rec.Recording);
        PushPrefs();
        // The countdown takes over the tray only while nothing is recording.
        if (flow.Countdown is { } seconds && link == null)
        {
            var app = flow.CountdownCall?.App ?? "A";
            tray.Show(TrayState.Countdown,
                $"{app} call detected — recording starts in {seconds} s. Click to cancel.");
            return;
        }
        var sides = callSide != null && micSide != null ? "the call and your microphone" : callSide != null ? "the call only" : "your microphone only";
        // Order matters: starting outranks paused, paused outranks the warnings, and a note shows
        // only when idle.
        var state = starting ? TrayState.Starting
            : link != null && paused ? TrayState.Paused
            : link != null && (micSilent || warned) ? TrayState.Warning
            : link != null ? TrayState.Recording
            : note != null ? TrayState.Note : TrayState.Idle;
        var text = starting ? "Starting a session…"
            : link != null && paused ? "Paused — nothing is being recorded. Click to resume or stop."
            : link != null && micSilent ? "Recording, but Windows is giving evnenex silence from your microphone. Open the window and press Fix."
            : link != null && flow.FinishCountdown is { } ending
                ? $"Call ended — finishing in {ending} s. Click for Keep recording."
            : link != null
                ? $"Recording {sides} · {Elapsed()}. Click to pause or stop." + (note == null ? "" : "\n" + note)
            : (note == null ? "" : note + "\n") + "Click to record the meeting — all sides. Right-click for more.";
        tray.Show(state, text);
    }

    // Rebuilt each time the menu opens, so "open at login" shows the current truth.
    private void BuildMenu(System.Windows.Forms.ContextMenuStrip menu)
    {
        void Label(string text) => menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(text) { Enabled = false });
        void Item(string text, Action act) => menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(text, null, (_, _) => act()));
        void Separator() => menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        // The account check is async, so its answer shows the next time the menu opens.
        CheckAccount();
        menu.Items.Clear();
        if (flow.FinishCountdown is { } ending)
        {
            Label($"Call ended — finishing in {ending} s");
            Item("Keep recording", KeepRecording);
            Separator();
        }
        if (flow.Countdown is { } seconds)
        {
            Label($"Recording starts in {seconds} s");
            Item("Don't record this call", CancelCountdown);
            Separator();
        }
        if (note != null)
        {
            // Notes are cut to 90 characters for the menu label.
            Label(note.Length > 90 ? note.Substring(0, 90) + "…" : note);
            Separator();
        }
        if (link != null)
        {
            Label(paused ? "Paused" : "Recording · " + Elapsed());
            Item(paused ? "Resume recording" : "Pause", TogglePause);
            Item("Stop and finish", Stop);
        }
        else Item("Start recording", () => Start());
        if (session != null && sessionWindow != null)
        {
            Item(sessionWindow.IsVisible ? "Hide the session window" : "Show the session window", () =>
            {
                if (sessionWindow.IsVisible) sessionWindow.Hide(); else sessionWindow.Show(false);
            });
            Item("Open the session in the browser", OpenSession);
        }
        else
        {
            Item(idleWindow?.IsVisible ?? false ? "Hide the evnenex window" : "Open evnenex window", () =>
            {
                if (idleWindow?.IsVisible ?? false) idleWindow.Hide(); else OpenWindow();
            });
        }
        Separator();
        var shown = session != null ? sessionWindow : idleWindow;
        if (shown != null && shown.IsVisible && !shown.IsMini) Item("Minimize window", shown.Minimize);
        Item("Open evnenex…", () => Shell.Open(origins[0]));
        if (account != null)
        {
            Label(account.Length == 0 ? "Connected to your browser's sessions" : "Signed in as " + account);
            Item("Sign out", SignOut);
        }
        else Item("Sign in…", SignIn);
        var settings = new System.Windows.Forms.ToolStripMenuItem("Settings");
        void Setting(string text, bool on, Action act) =>
            settings.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem(text, null, (_, _) => act()) { Checked = on });
        Setting("Open at login", Shell.OpenAtLogin, ToggleLogin);
        Setting("Record calls automatically (3 s to cancel)", Settings.AutoRecord, ToggleAutoRecord);
        Setting("Show the session window when recording starts", Settings.ShowWindow, () => Settings.ShowWindow = !Settings.ShowWindow);
        Setting("Capture key screens", Settings.KeyScreens, ToggleKeyScreens);
        settings.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        settings.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Site: " + new Uri(origins[0]).Host) { Enabled = false });
        settings.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Get the latest version…", null, (_, _) => GetLatest()));
        settings.DropDownItems.Add(new System.Windows.Forms.ToolStripMenuItem("Open the log", null, (_, _) => OpenLog()));
        menu.Items.Add(settings);
        Item("About evnenex", About);
        Separator();
        Item("Quit evnenex", Quit);
    }

    // Browser sign-in: the browser is handed this device's key, and the account is polled
    // until it connects.
    private void SignIn()
    {
        // one key, generated once and kept, is both the proof of sign-in and the credential
        var key = Settings.DeviceKey;
        if (key == null)
        {
            key = Wire.NewDeviceKey();
            Settings.DeviceKey = key;
        }
        // The key goes in the URL fragment, which browsers do not send to the server in the page
        // request.
        Shell.Open(origins[0] + "/account.html#device=" + key);
        var tries = 0;
        accountPoll?.Stop();
        accountPoll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Polling gives up after 40 tries of 3 s each, about 120 s.
        accountPoll.Tick += (_, _) => { if (account != null || ++tries > 40) { accountPoll.Stop(); return; } CheckAccount(); };
        accountPoll.Start();
    }

    private void SignOut()
    {
        Settings.DeviceKey = null;
        SetAccount(null);   // settles the mirrors and pushes the settled state to the windows and the site
        Log.Write("signed out");
    }

    private async void CheckAccount()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, origins[0] + "/api/client/status");
        if (Settings.DeviceKey != null)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Settings.DeviceKey);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await Api.Http.SendAsync(req, cts.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            // Any answer other than a successful signedIn true leaves the current account as it
            // is. A failed check never signs out.
            if (!resp.IsSuccessStatusCode || !r.TryGetProperty("signedIn", out var s) || s.ValueKind != System.Text.Json.JsonValueKind.True) return;
            // The account is its email ("" where it has none); its name labels the owner's speech,
            // and the keeps are what the account keeps.
            string Str(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()! : "";
            bool Is(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
            accountName = Str("name");
            keepAudio = Is("keepAudio");
            keepVideo = Is("keepVideo");
            SetAccount(Str("email"));
            PushPrefs();
        }
        catch (Exception e) { Log.Write("account: " + e.GetType().Name); }
    }

    private void GetLatest()
    {
        Shell.Open(origins[0] + "/#start");
    }

    private void OpenLog()
    {
        var path = Log.Path;
        if (path != null) try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"")); } catch (Exception) { }
    }

    private void About()
    {
        System.Windows.MessageBox.Show($"evnenex {Shell.Version}\n\nRecords every side of a meeting — the call and the room — into a private evnenex session, and shows it in a small window: transcript, agents and summary.\n\nSite: {new Uri(origins[0]).Host}\nLog: {Log.Path}", "About evnenex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Bring the session page as a browser does: an attached session opens to observe,
    // like a shared link; a session this app started is controlled.
    private void OpenSession()
    {
        var address = session?.Info.Address ?? link?.Address;
        if (address != null) Shell.Open(address.ForBrowser(claimKey).AbsoluteUri);
    }

    private void Quit()
    {
        Log.Write("quit from the menu");
        var recording = link != null;
        if (recording) Stop();   // leaves cleanly: the page shows the session as ended
        // give the closing frames a moment to leave before the process does
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(recording ? 1200 : 10) };
        t.Tick += (_, _) => { t.Stop(); tray.Dispose(); devices?.Dispose(); Log.Write("exiting"); System.Windows.Application.Current.Shutdown(); };
        t.Start();
    }

    // Open at login, toggled from the menu; the entry follows the exe if it moves
    private void ToggleLogin()
    {
        try { Shell.OpenAtLogin = !Shell.OpenAtLogin; }
        catch (Exception e) { note = "Open at login: " + e.Message; }
        Render();
    }

    // automatic call recording, toggled from the menu
    private void ToggleAutoRecord()
    {
        Settings.AutoRecord = !Settings.AutoRecord;
        // Turning auto-record off also ends a running countdown. With none running,
        // CancelCountdown does nothing.
        if (!Settings.AutoRecord) CancelCountdown();
        Log.Write("record calls automatically: " + (Settings.AutoRecord ? "on" : "off"));
    }

    private bool warned;

    // the session window is also reachable before a session exists: the same window
    // controller over a store with no session yet.
    private void OpenWindow()
    {
        // A live session's window takes the place of the idle window.
        if (sessionWindow != null) { sessionWindow.Show(true); return; }
        if (idleStore == null)
        {
            idleStore = new SessionStore(origins[0], account, origins);
            Hook(idleStore);
            idleWindow = new SessionWindowController(idleStore);
        }
        idleWindow!.Show(true);
    }

    private void Hook(SessionStore s)
    {
        s.OnSignIn = SignIn;
        s.OnSignOut = SignOut;
        s.OnOpenBrowser = OpenSession;
        s.OnStart = () => Start();
        s.OnPause = TogglePause;
        s.OnStop = Stop;
        s.OnPref = SetPref;
        s.OnMenuAction = a =>
        {
            switch (a)
            {
                case MenuAction.OpenSite: Shell.Open(origins[0]); break;
                case MenuAction.About: About(); break;
                case MenuAction.Latest: GetLatest(); break;
                case MenuAction.FixMic: FixMic(); break;
                case MenuAction.DismissMic: micDismissed = true; Render(); break;
            }
        };
        s.SetPrefs(CurrentPrefs());
    }

    private string? account;
    private string? accountName;
    private string? ownerSummary;   // what this session's capture derived, logged once at the end
    private System.Windows.Threading.DispatcherTimer? accountPoll;
    private Call? lastCall;
    private bool keepAudio, keepVideo;
    private string? claimKey;
    private OwnerSpeechSender? ownerSpeech;

    // the single place the signed-in account changes: it settles everything that mirrors it
    private void SetAccount(string? a)
    {
        // The same account twice changes nothing and pushes nothing.
        if (a == account) return;
        account = a;
        session?.SetAccount(a);
        idleStore?.SetAccount(a);
        PushPrefs();
        // The session is saved to the account only once one exists.
        if (a != null) session?.SaveToAccount();
    }

    // the preferences the window shows
    private Prefs CurrentPrefs() => new(Shell.OpenAtLogin, Settings.AutoRecord, Settings.ShowWindow,
        Settings.KeyScreens, keepAudio, keepVideo, new Uri(origins[0]).Host, Shell.Version, account, note,
        starting, micSilent && !micDismissed);

    private void PushPrefs()
    {
        var prefs = CurrentPrefs();
        session?.SetPrefs(prefs);
        idleStore?.SetPrefs(prefs);
        idleStore?.SetRecording(link == null ? Rec.Ended : paused ? Rec.Paused : Rec.Recording);
    }

    // One entry point for anything the window can flip: it holds no settings of its own.
    // The toggles still carry side effects, so the existing paths do the work; the keeps
    // are this client's own cache.
    private void SetPref(Pref p, bool on)
    {
        switch (p)
        {
            // The toggles flip their value, so they run only when the requested value differs.
            case Pref.Login: if (on != Shell.OpenAtLogin) ToggleLogin(); break;
            case Pref.AutoRecord: if (on != Settings.AutoRecord) ToggleAutoRecord(); break;
            case Pref.ShowWindow: Settings.ShowWindow = on; break;
            case Pref.KeyScreens: if (on != Settings.KeyScreens) ToggleKeyScreens(); break;
            case Pref.KeepAudio: keepAudio = on; break;
            case Pref.KeepVideo: keepVideo = on; break;
        }
        PushPrefs();
    }

    private System.Windows.Threading.DispatcherTimer clock;
    private System.Windows.Threading.DispatcherTimer watchdog;
    private DeviceWatch? devices;
    // call detection: poll which apps use the microphone, feed the flow
    private System.Windows.Threading.DispatcherTimer callWatch;
}
