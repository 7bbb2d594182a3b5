namespace Evnenex.App;

/// <summary>What the window asks of the Controller: the site, About, the latest version, and the
/// microphone banner's Fix and Dismiss.</summary>
public enum MenuAction { OpenSite, About, Latest, FixMic, DismissMic }
