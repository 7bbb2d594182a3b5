namespace Evnenex.App;

/// <summary>The states the tray icon can show.</summary>
public enum TrayState { Idle, Starting, Recording, Paused, Warning, Note, Countdown }

/// <summary>Where a recording stands.</summary>
public enum Rec { Recording, Paused, Ended }
