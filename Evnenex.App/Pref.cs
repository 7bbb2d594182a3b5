namespace Evnenex.App;

/// <summary>The toggleable things a menu row stands for.</summary>
public enum Pref { Login, AutoRecord, ShowWindow, KeyScreens, KeepAudio, KeepVideo }

/// <summary>The window's tabs.</summary>
public enum Tab { Transcript, Agents, Summary, Ziggy }
