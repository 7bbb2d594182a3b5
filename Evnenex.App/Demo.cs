/*
 * Renders the app's windows from canned data into PNG files in a given folder and returns 0 on
 * success or 1 on failure. Shots runs a light pass and a dark pass with theme overrides that it
 * sets and then clears in finally. Each view is built from a SessionStore that Session fills by
 * pushing a fixed server-sent event stream through SseParser into Take. Setup and tool data come
 * from fixed JSON through LoadSetup, and the display shot has its blocks set by reflection. Shot
 * lays each root out off screen and encodes it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Evnenex.Core;

namespace Evnenex.App;

/// <summary>--demo-shots: screenshots of the windows from canned data, for the README and for
/// checking the UI without a tray, a microphone, a browser or a sign-in.</summary>
public static class Demo
{
    /// <summary>
    /// Writes ten files in total: eight in the light pass and only transcript and display in the
    /// dark pass. On any exception it writes error.txt to the folder and returns 1.
    /// </summary>
    public static int Shots(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // These are set before any view is built, so they apply to every shot.
            Theme.NoMotionOverride = true;
            foreach (var dark in new[] { false, true })
            {
                // The theme is set again at the start of each pass, before that pass builds its
                // views.
                Theme.Override = dark;
                var n = dark ? "dark" : "light";
                Shot(folder, $"transcript-{n}",
                    SessionWindowController.BuildRoot(Session()), 380, 560);
                Shot(folder, $"display-{n}",
                    DisplayView.Build(DisplayOf(Session())), 420, 780);
                // The dark pass stops here, so every file after this line is named with "light".
                if (dark) continue;
                var agents = Session(busy: true);
                agents.Select(Tab.Agents);
                Shot(folder, $"agents-{n}",
                    SessionWindowController.BuildRoot(agents), 380, 560);
                var summary = Session();
                summary.Select(Tab.Summary);
                Shot(folder, $"summary-{n}",
                    SessionWindowController.BuildRoot(summary), 380, 560);
                // The settings shot builds its store from the site string rather than a
                // SessionInfo and feeds it no events, unlike Session.
                var s = new SessionStore(Site, "ana@example.com", Origins);
                s.SetPrefs(s.Prefs with { Login = true, Site = "meetings.example", Version = "1.0 (demo)", KeepAudio = true });
                Shot(folder, $"settings-{n}",
                    SessionWindowController.BuildRoot(s), 380, 560);
                var setup = Session();
                LoadSetup(setup);
                // The draft's connected server id and its search_issues tool are the first server
                // and its first tool in ToolsJson, which LoadSetup loaded just before.
                setup.LoadDemoSetupView(new AgentDraft(Json.Obj(
                    """
                    {"name":"Numbers check","instructions":"When someone gives a number, ask where it comes from or whether the arithmetic adds up.","pace":"normal","web":true,
                     "connected":[{"server":"aaaaaaaaaaaaaaaa","tools":["search_issues"]}]}
                    """)));
                Shot(folder, $"setup-{n}",
                    SessionWindowController.BuildRoot(setup), 720, 720);
                Shot(folder, $"mic-silent-{n}",
                    SessionWindowController.BuildRoot(Session(micSilent: true)), 380, 560);
                // The mini window, drawn in a row with no margin: it is the
                // whole card, which is what the screenshot is of.
                var strip = new System.Windows.Controls.Border { Background = Theme.Bg };
                // The Border gives the card the theme background, so the PNG does not leave the
                // area around it transparent.
                strip.Child = SessionWindowController.BuildMini(Session(busy: true));
                Shot(folder, $"mini-{n}", strip, 80, 80);
            }
            return 0;
        }
        catch (Exception e)
        {
            // Writing the report can fail too, for instance when the folder could not be created.
            // An IOException or a refused access is dropped so the exit code is still returned.
            try { File.WriteAllText(Path.Combine(folder, "error.txt"), e.ToString()); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            return 1;
        }
        finally
        {
            // This runs after a failure as well, so both overrides are always cleared when Shots
            // returns.
            Theme.Override = null;
            Theme.NoMotionOverride = null;
        }
    }

    /// <summary>
    /// The single origin is the same host as Site, and Token appears in every address Session
    /// builds.
    /// </summary>
    private static readonly string[] Origins = ["https://meetings.example"];
    private const string Site = "https://meetings.example";
    private const string Token = "demodemodemodemodemo";
    // One setup, one tool set: the shots all show the same room.
    private const string SetupJson = """
        {"on":true,"perSession":3,"bounds":{"name":40,"instructions":1500},
         "starters":[{"name":"Devil's advocate","instructions":"You challenge the weakest argument or assumption just made, one at a time.","pace":"normal","web":false},
                     {"name":"Numbers check","instructions":"When someone gives a number, ask where it comes from or whether the arithmetic adds up.","pace":"normal","web":true}],
         "library":[{"name":"Skeptic","instructions":"Challenge the weakest claim just made.","pace":"often","web":false}],
         "models":[{"provider":"Claude","models":[{"spec":"a","name":"Haiku","note":"fastest"},{"spec":"b","name":"Sonnet","note":"fast, balanced"}]}]}
        """;
    private const string ToolsJson = """
        {"servers":[{"id":"aaaaaaaaaaaaaaaa","name":"Linear","status":"connected","tools":[{"name":"search_issues","description":"Find issues","readOnly":true},{"name":"create_issue","description":"Create an issue","readOnly":false}]},
                    {"id":"bbbbbbbbbbbbbbbb","name":"Notion","status":"connected","tools":[{"name":"search","description":"Search pages","readOnly":true}]}]}
        """;
    /// <summary>
    /// Started is 61 seconds back, matching the 61 seconds in the stream's closing status event.
    /// </summary>
    private static SessionStore Session(bool busy = false, bool micSilent = false,
                                        string account = "ana@example.com")
    {
        var info = new SessionInfo
        {
            Address = new SessionAddress(new Uri($"{Site}/r/{Token}/"), Site, Token,
                new Uri($"wss://meetings.example/api/live/{Token}/audio"),
                new Uri($"wss://meetings.example/api/live/{Token}/screen")),
            Claim = new string('a', 32),
            Started = DateTime.Now.AddSeconds(-61),
        };
        var s = new SessionStore(info, account, Origins);
        s.SetPrefs(s.Prefs with { Login = true, Site = "meetings.example", Version = "1.0 (demo)",
            MicSilent = micSilent });
        // The stream is encoded as UTF-8 and fed in one call, and each parsed event and its data
        // go to Take in stream order.
        foreach (var (ev, data) in new SseParser().Feed(System.Text.Encoding.UTF8.GetBytes(SampleStream)))
            s.Take(ev, data);
        // The busy patch is numbered 6 to follow the stream's sync at 4 and its patch at 5.
        if (busy) s.Take("patch", BusyPatch);
        return s;
    }

    // What the command loop would have loaded, for the shots. Two starters so
    // the Settings list shows primary and secondary buttons both.
    private static void LoadSetup(SessionStore store)
    {
        // The tool list is parsed from ToolsJson, and the one session agent is named after the
        // library entry in SetupJson.
        store.LoadDemo(new SetupInfo(Json.Obj(SetupJson)),
            ConnServer.Parse(Json.Obj(ToolsJson)),
            [new SessionAgent("s1", "Skeptic")]);
    }

    // The display as a block reconciler would have left it, built from its
    // own JSON so the shot is the document shape rather than a copied view
    // model (whose property list changes more often than the design does).
    private static DisplayModel DisplayOf(SessionStore store)
    {
        // "L1" is the display id used in the snapshot's displays and in the busy patch.
        var m = store.DisplayModel("L1");
        // If the Display property cannot be found, GetProperty returns null and SetValue throws;
        // Shots then catches that, writes error.txt and returns 1.
        typeof(DisplayModel).GetProperty("Display")!.SetValue(m, Display.Decode(DisplayJson));
        return m;
    }

    // One display, all five kinds on it, in a readable order.
    private const string DisplayJson = """
        {"title":"East berth: what the numbers say","turn":41,"at":"2026-10-16T12:03:00Z","blocks":[
         {"kind":"text","title":"Where we are","paragraphs":["The survey puts the east berth at 7.2 metres at low tide. The larger ferry's draught has not been stated yet."]},
         {"kind":"list","title":"Open points","items":["Ask the harbour office for the larger ferry's draught","Get the dredging quote by Friday"]},
         {"kind":"table","title":"Candidate ferries","columns":["Ferry","Draught","Clears 7.2 m?"],"rows":[["Mid-size","3.8 m","Yes"],["Larger","unknown","Open"],["Fast cat","2.4 m","Yes"]]},
         {"kind":"bars","title":"Berth depth by quay","unit":"m","bars":[{"label":"East","value":7.2},{"label":"West","value":9},{"label":"North","value":5.4}]},
         {"kind":"line","title":"Tide height, Friday","series":[{"name":"Predicted","points":[{"x":"06:00","y":1.2},{"x":"09:00","y":3.1},{"x":"12:00","y":4.4},{"x":"15:00","y":2.6},{"x":"18:00","y":0.9}]},{"name":"Observed","points":[{"x":"06:00","y":1.0},{"x":"09:00","y":3.3},{"x":"12:00","y":4.1},{"x":"15:00","y":2.9},{"x":"18:00","y":1.1}]}]}]}
        """;

    /// <summary>
    /// This marks both the research lane and display L1 as busy.
    /// </summary>
    private const string BusyPatch = """
        {"patchSeq":6,"set":{"busy":{"research":{"since":"2026-10-17T12:03:15Z"},"L1":{"since":"2026-10-17T12:03:20Z"}}},"append":{}}
        """;

    /// <summary>
    /// This is sent first with no event line, straight after the ": open" line, which SSE treats as
    /// a comment.
    /// </summary>
    private const string Snapshot = """
        {"version":1,"run":{"profile":"meeting"},
         "turns":[{"t":1,"speaker":"Maya","start":4000,"text":"Thanks everyone for joining. The agenda is the ferry timetable and the east berth depth."},
                  {"t":2,"speaker":"Jonas","start":21000,"text":"The survey says the east berth is 7.2 metres at low tide, so the larger ferry would not clear it."},
                  {"t":3,"speaker":"Maya","start":39000,"text":"Can we get the dredging quote by Friday?"}],
         "research":[{"id":"c1","kind":"background","topic":"Berth depth","turn":2,"speaker":"Jonas","start":21000,"quote":"the east berth is 7.2 metres at low tide","headline":"Typical draught of a mid-size ferry","body":"Mid-size passenger ferries draw about 3 to 4 metres loaded.","sources":[{"title":"Harbour design notes","url":"https://example.com/harbour"}]},
                     {"id":"c2","kind":"agent","agent":"Skeptic","topic":"Depth claim","turn":2,"speaker":"Jonas","start":21000,"quote":"so the larger ferry would not clear it","headline":"Clearance depends on the draught, not the berth alone","body":"Nobody has said what the larger ferry draws.","sources":[]}],
         "report":{"title":"Ferry timetable and berth depth","sections":[{"id":"summary","items":[{"text":"The group is weighing whether the larger ferry fits the east berth.","points":[]}]},{"id":"open","items":[{"text":"What does the larger ferry draw, and what margin is needed?","points":[]}]}]},
         "actions":[{"id":"a1","owner":"Jonas","action":"Get the dredging quote","due":"Friday","status":"open","present":true,"points":[]}],
         "decisions":[],
         "displays":{"L1":{"agent":"Skeptic","title":"East berth","rev":3,"at":"2026-10-15T10:01:00Z","turn":2}}}
        """;

    // A transcript, a report, findings of two kinds and a display: every tab
    // has something to show.
    private static readonly string SampleStream =
        ": open\n\n" +
        Line("", Snapshot) +
        Line("sync", """{"patchSeq":4}""") +
        Line("turn", """
        {"t":4,"speaker":"Priya","start":52000,"text":"(typed in the chat) I can send the 2024 survey as well."}
        """) +
        Line("patch", """
        {"patchSeq":5,"set":{"decisions":[{"id":"d1","text":"Ask the harbour office for the ferry's draught before choosing a date.","points":[]}]},"append":{"turns":{"from":3,"items":[{"t":4,"speaker":"Priya","start":52000,"text":"(typed in the chat) I can send the 2024 survey as well."}]}}}
        """) +
        Line("partial", """{"id":"s9","speaker":"Jonas","text":"I will ask them on Monday and","start":60000}""") +
        Line("status", """{"state":"listening","seconds":61}""");

    /// <summary>
    /// Builds one SSE event. For example, Line("sync", "{\"patchSeq\":4}") gives "event: sync",
    /// then "data: {\"patchSeq\":4}", then a blank line.
    /// </summary>
    private static string Line(string ev, string json)
    {
        // Parsing and reserializing compacts the multi-line raw literals onto one line, because
        // each SSE data line needs its own "data:" prefix.
        var body = $"data: {System.Text.Json.Nodes.JsonNode.Parse(json)!.ToJsonString()}\n\n";
        // An empty event name leaves out the event line altogether.
        return ev.Length == 0 ? body : $"event: {ev}\n{body}";
    }

    // Rendered off screen at its real size, so there is no window chrome in it
    // and no monitor DPI to skew it.
    private static void Shot(string folder, string name, FrameworkElement root,
                             double width, double height)
    {
        // Fixing Width and Height makes the layout use exactly the size of the bitmap.
        root.Width = width;
        root.Height = height;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        // Invoking an empty action at Background priority runs any work already queued at higher
        // priority first, and the layout pass after it picks up that work.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { },
            System.Windows.Threading.DispatcherPriority.Background);
        root.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so a 380 by 560 root gives a 380 by
        // 560 image; a fractional size would be truncated by the int cast.
        var bmp = new RenderTargetBitmap((int)width, (int)height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any earlier shot with the same name.
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        enc.Save(file);
    }
}
