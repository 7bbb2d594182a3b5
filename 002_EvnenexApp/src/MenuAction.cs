namespace Evnenex.App;

/// <summary>What the menu asks of MainForm: navigate, chrome toggles, one-time actions.</summary>
public enum MenuAction { OpenSite, About, Latest, FixMic, DismissMic }
