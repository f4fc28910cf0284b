using GooglePlayGames;
using UnityEngine;

/// <summary>
/// Static access to leaderboards and achievements, used only while social is true.
/// </summary>
public class SocialManager
{
	public static string SocialPrefsKey = "Social";

	public static bool socialError;

	public static bool social { // Social features are enabled and available
		get; private set; }

	public static bool socialConnecting { // Connection request has been made but can not yet confirm success
		get; private set; }

	private SocialManager() {
		social = false;
		socialConnecting = false;
	}

	// Get the preference, unset returns -1, no returns 0, yes returns 1
	public static int getPreference() {
		return PlayerPrefs.GetInt (SocialPrefsKey, -1);
	}

	public static void submissionCallback(bool success) {
		socialError = !success;
	}

	// Ask to connect (or reconnect after sign out)
	public static void socialConnect() {
		socialConnecting = true;
		GooglePlayGames.PlayGamesPlatform.Activate ();
		// The result comes back later in processSocialAuth; until then socialConnecting stays
		// true.
		Social.localUser.Authenticate (processSocialAuth);
	}

	// Disconnect (sign out), still checks for errors etc. when calling socialManager.Update()
	public static void socialDisconnect() {
		((PlayGamesPlatform)Social.Active).SignOut ();

		social = false;
		socialConnecting = false;
		PlayerPrefs.SetInt (SocialPrefsKey, 0);
		PlayerPrefs.Save ();
	}

	// Stop the sign-in sequence, but do not clear the request flag in case the user changes their mind
	// Response to a user choice to cancel sign-in
	public static void socialCancel() {
		// This changes the preference but does not save it to disk, unlike a sign-out.
		PlayerPrefs.SetInt (SocialPrefsKey, 0);
		social = false;
	}

	public static void processSocialAuth(bool success) {
		if (success) {
			social = true;
			PlayerPrefs.SetInt (SocialPrefsKey, 1);
		} else {
			socialError = true;
		}
		socialConnecting = false;
	}

	public static void timeTrialResult(int level, float seconds) {
		string trackBoard = null;
		switch (level) {
		case 1:
			trackBoard = "YOUR_LEADERBOARD_TRACK_1_TIME_TRIAL_ID";
			break;
		case 2:
			trackBoard = "YOUR_LEADERBOARD_TRACK_2_TIME_TRIAL_ID";
			break;
		case 3:
			trackBoard = "YOUR_LEADERBOARD_TRACK_3_TIME_TRIAL_ID";
			break;
		default:
			break;
		}
		if (social && trackBoard != null) {
			// Times are sent as whole milliseconds. Example: 83.4567 s is sent as 83457. Levels
			// other than 1 to 3 send nothing.
			Social.ReportScore (Mathf.RoundToInt(seconds * 1000), trackBoard, submissionCallback);
		}
	}

	public static void enduranceLaps(int laps, bool leader) {
		if (social) {
			Social.ReportScore(laps, "YOUR_LEADERBOARD_ENDURANCE_ID", submissionCallback);
			if (leader) {
				Social.ReportProgress("YOUR_ACHIEVEMENT_FIRST_ENDURANCE_WIN_ID", 100.0, submissionCallback);
			}
			if (laps >= 100) {
				Social.ReportProgress("YOUR_ACHIEVEMENT_ENDURANCE_100_ID", 100.0, submissionCallback);
			}
			if (laps >= 300) {
				Social.ReportProgress("YOUR_ACHIEVEMENT_ENDURANCE_300_ID", 100.0, submissionCallback);
			}
			if (laps >= 900) {
				Social.ReportProgress("YOUR_ACHIEVEMENT_ENDURANCE_900_ID", 100.0, submissionCallback);
			}
			if (Race.race) {
				TimeOfDay timeOfDay = Race.race.GetComponent<TimeOfDay>();
				if (timeOfDay) {
					// Night race award checks the race clock before 21600 or after 75600 seconds.
					const float dawn = 6 * 3600;
					const float dusk = 21 * 3600;
					float currentTime = timeOfDay.CurrentTime();
					if (currentTime < dawn || currentTime > dusk) {
						Social.ReportProgress("YOUR_ACHIEVEMENT_NIGHT_RACE_ID", 100.0, submissionCallback);
					}
				}
			}
		}
	}

	public static void raceWin(int level, RaceModes mode) {
		if (social) {
			if (mode == RaceModes.Quick) {
				if (level == 2) {
					Social.ReportProgress("YOUR_ACHIEVEMENT_RACE_MID_TRACK_02_ID", 100.0, submissionCallback);
				} else if (level == 3) {
					Social.ReportProgress("YOUR_ACHIEVEMENT_RACE_MID_TRACK_03_ID", 100.0, submissionCallback);
				}
			} else if (mode == RaceModes.TwentyFour) {
				Social.ReportProgress("YOUR_ACHIEVEMENT_RACE_ENDURO_ID", 100.0, submissionCallback);
			}
		}
	}

	public static void cleanLap() {
		if (social) {
			Social.ReportProgress("YOUR_ACHIEVEMENT_LAP_RECORD_ID", 100.0, submissionCallback);
		}
	}

	public static void fullStint() {
		if (social) {
			Social.ReportProgress("YOUR_ACHIEVEMENT_FULL_TANK_ID", 100.0, submissionCallback);
		}
	}
}
