/// <summary>
/// Nine pause states, from NotPaused through loading, pit stop and notification.
/// </summary>
public enum PauseModes {
	NotPaused,
	Paused,
	PreRace,
	TimeTrialComplete,
	RaceComplete,
	Loading,
	PitStop,
	Resuming,
	Notification,
}
