namespace Evnenex.Core;

/// <summary>
/// Teams, Zoom, Slack, Webex, Discord, WhatsApp, Telegram, Signal, Messenger,
/// Skype... which microphone holders count as calls is just this table.
/// </summary>
public static class CallApps
{
    /// <summary>
    /// Desktop entries match the exe exactly (case-insensitive); package family
    /// names match as a prefix. Each row also lists the exe names that belong
    /// to that call.
    /// </summary>
    public static readonly (string Match, string Label, string[] Exes)[] Table =
    [
        ("zoom.exe", "Zoom", ["zoom.exe"]),
        ("teams.exe", "Teams", ["teams.exe"]),
        ("ms-teams.exe", "Teams", ["ms-teams.exe"]),
        ("MSTeams_", "Teams", ["ms-teams.exe"]),
        ("MicrosoftTeams_", "Teams", ["msteams.exe", "ms-teams.exe"]),
        ("slack.exe", "Slack", ["slack.exe"]),
        ("91750D7E.Slack_", "Slack", ["slack.exe"]),
        ("webex.exe", "Webex", ["webex.exe", "ciscocollabhost.exe"]),
        ("ciscocollabhost.exe", "Webex", ["ciscocollabhost.exe", "webex.exe"]),
        ("atmgr.exe", "Webex", ["atmgr.exe"]),
        ("webexmta.exe", "Webex", ["webexmta.exe", "atmgr.exe"]),
        ("discord.exe", "Discord", ["discord.exe"]),
        ("whatsapp.exe", "WhatsApp", ["whatsapp.exe"]),
        ("5319275A.WhatsAppDesktop_", "WhatsApp", ["whatsapp.exe", "whatsapp.root.exe"]),
        ("telegram.exe", "Telegram", ["telegram.exe"]),
        ("TelegramMessengerLLP.", "Telegram", ["telegram.exe"]),
        ("signal.exe", "Signal", ["signal.exe"]),
        ("messenger.exe", "Messenger", ["messenger.exe"]),
        ("FACEBOOK.317180B0BB486_", "Messenger", ["messenger.exe"]),
        ("skype.exe", "Skype", ["skype.exe"]),
        ("Microsoft.SkypeApp_", "Skype", ["skype.exe"]),
        ("viber.exe", "Viber", ["viber.exe"]),
        ("line.exe", "LINE", ["line.exe"]),
        ("wechat.exe", "WeChat", ["wechat.exe"]),
        ("weixin.exe", "WeChat", ["weixin.exe"]),
        ("kakaotalk.exe", "KakaoTalk", ["kakaotalk.exe"]),
        ("element.exe", "Element", ["element.exe"]),
        ("wire.exe", "Wire", ["wire.exe"]),
        ("g2mcomm.exe", "GoTo", ["g2mcomm.exe", "g2mui.exe"]),
        ("goto.exe", "GoTo", ["goto.exe"]),
        ("ringcentral.exe", "RingCentral", ["ringcentral.exe"]),
        ("ringcentralmeetings.exe", "RingCentral", ["ringcentralmeetings.exe"]),
        ("chime.exe", "Chime", ["chime.exe"]),
        ("dialpad.exe", "Dialpad", ["dialpad.exe"]),
        ("gather.exe", "Gather", ["gather.exe"]),
        ("tuple.exe", "Tuple", ["tuple.exe"]),
        ("bluejeans.exe", "BlueJeans", ["bluejeans.exe"]),
        ("Microsoft.YourPhone_", "Phone", ["phoneexperiencehost.exe"]),
        ("chrome.exe", "Chrome", ["chrome.exe"]),
        ("msedge.exe", "Edge", ["msedge.exe"]),
        ("firefox.exe", "Firefox", ["firefox.exe"]),
        ("brave.exe", "Brave", ["brave.exe"]),
        ("TheBrowserCompany.Arc_", "Arc", ["arc.exe"]),
        ("arc.exe", "Arc", ["arc.exe"]),
        ("opera.exe", "Opera", ["opera.exe"]),
        ("vivaldi.exe", "Vivaldi", ["vivaldi.exe"]),
    ];

    /// The call this turn is, or null. Exe rows only match desktop turns,
    /// package rows only packaged ones.
    public static Call? Match(MicUse u)
    {
        var name = u.Name;
        foreach (var (match, label, exes) in Table)
        {
            // Rows ending in ".exe" are desktop rows and need an exact name; all others are
            // package-family prefixes. Rows are tried in order and the first hit wins.
            bool hit = match.EndsWith(".exe", StringComparison.Ordinal)
                ? !u.Packaged && name.Equals(match, StringComparison.OrdinalIgnoreCase)
                : u.Packaged && name.StartsWith(match, StringComparison.OrdinalIgnoreCase);
            // The row's exe list travels with the call, so several package or exe rows can share
            // one label.
            if (hit) return new Call(label, u.Key, exes);
        }
        return null;
    }

    /// Live holds other than this program's own, most recently started first:
    /// (first of them that is a call, their names).
    public static (Call? Match, List<string> Names) Scan(IEnumerable<MicUse> uses, string selfExe)
    {
        // Only desktop holds can be this program itself; packaged holds are never filtered out by
        // selfExe.
        var live = uses
            .Where(u => u.InUse && (u.Packaged || !u.Name.Equals(selfExe, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(u => u.Start)
            .ToList();
        // Names covers every live hold, including ones that match no row, so it can be non-empty
        // while Match is null.
        return (live.Select(Match).FirstOrDefault(c => c != null), live.Select(u => u.Name).ToList());
    }
}
