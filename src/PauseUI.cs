/*
 * Draws the immediate-mode GUI overlay for each paused state of a race, choosing a panel from
 * `mode` and reading that panel's data from the fParams/iParams slots, whose meaning changes with
 * the mode. OnGUI scales the GUI matrix, opens a layout area (inset and boxed for pit stops, full
 * screen otherwise), centres a box and hands drawing to one panel method. Update runs the pre-race
 * and resuming countdown. Panels act on the race only through Race.race.PauseRace, or ResetCar for
 * the player, and the pit-stop panel and leaderboard rows share one StringBuilder.
 */
using UnityEngine;
using System.Text;

// Draw the pause UI screen.
public class PauseUI : MonoBehaviour {
    public GUISkin skin;
    public PauseModes mode;
    /// <summary>
    /// Per-mode float arguments: fParams[0] is the countdown seconds in PreRace and Resuming, and
    /// the player's time in TimeTrialComplete and RaceComplete; the other slots are used only by
    /// the results panels.
    /// </summary>
    public float[] fParams = new float[8];
    /// <summary>
    /// Per-mode int arguments: in PreRace and Resuming iParams[0] counts frames to wait before the
    /// countdown starts; in RaceComplete slots 0 to 3 hold position, car count, laps completed and
    /// lap count; in Notification they hold a StringTags value and the PauseModes value to switch
    /// to.
    /// </summary>
    public int[] iParams = new int[8];

    /// <summary>
    /// Cleared by setting Length to 0 before each message, so one buffer serves every text line
    /// built in a frame.
    /// </summary>
    private StringBuilder sb = new StringBuilder(64);
    /// <summary>
    /// Layout size in GUI units, recomputed on every OnGUI call; these starting values matter only
    /// before the first call.
    /// </summary>
    private float scaledWidth = 1024f;
    private float scaledHeight = 600f;

    // OnGUI gets run every frame that the HUD is active.
    void OnGUI() {
        GUI.skin = skin;

        // Calculate appropriate scale.
        float scale = MainMenu.CalcScale();
        // The matrix is replaced only when the scale differs from 1 by more than 0.001.
        if (Mathf.Abs(scale - 1) > 0.001f)
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(scale, scale, 1));
        // Dividing by the scale gives the area that fills the screen once the matrix scales it
        // back up; for example, a 2048x1200 screen at scale 2 lays out as 1024x600.
        scaledWidth = Screen.width / scale;
        scaledHeight = Screen.height / scale;

        // Calculate target area.
        if (mode == PauseModes.PitStop) {
            // Screens narrower than about 640 units get a 4-unit side margin, and wider ones get
            // 132 on each side; at width 1024 the box is 1024 - 264 = 760 wide.
            int inset = (scaledWidth < 639.9f ? 4 : 132);
            GUILayout.BeginArea(new Rect(inset, 4, scaledWidth - inset * 2, scaledHeight - 8), "Solid Box");

        } else {
            GUILayout.BeginArea(new Rect(0, 0, scaledWidth, scaledHeight));
        }

        // Draw UI.
        GUILayout.FlexibleSpace();
        // Flexible spaces on all four sides centre the box within the area.
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical("Box");
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // Only the panel method differs per mode; Resuming reuses the PreRace countdown panel.
        switch (mode) {
            case PauseModes.Paused:
                PausedUI();
                break;
            case PauseModes.PreRace:
            case PauseModes.Resuming:
                PreRaceUI();
                break;
            case PauseModes.TimeTrialComplete:
                TimeTrialUI();
                break;
            case PauseModes.RaceComplete:
                RaceCompleteUI();
                break;
            case PauseModes.Loading:
                LoadScreen();
                break;
            case PauseModes.PitStop:
                PitStopUI();
                break;
            case PauseModes.Notification:
                NotificationUI();
                break;
            // Any other mode, such as NotPaused, ends the pause, and this frame draws only an
            // empty box.
            default:
                Race.race.PauseRace(PauseModes.NotPaused);
                break;
        }

        // These calls close the groups opened above in reverse order and must stay balanced with
        // them, just as each panel method must close every group it opens.
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();

        // Done drawing UI.
        GUILayout.EndArea();
    }

    // Update override used to handle pre-race mode.
    void Update() {
        if (mode == PauseModes.PreRace || mode == PauseModes.Resuming) {
            // When countdown hits zero, clear out the pause.
            if (iParams[0] > 0) {
                iParams[0]--;
            } else {
                // Unscaled time keeps the countdown running whatever Time.timeScale is set to.
                fParams[0] -= Time.unscaledDeltaTime;
            }
            // For example, with iParams[0] = 2 and fParams[0] = 3, two frames pass and then three
            // real seconds, after which the race is unpaused.
            if (fParams[0] <= 0) {
                Race.race.PauseRace(PauseModes.NotPaused);
            }
        }
    }

    // Display the pause menu.
    private void PausedUI() {
        GUILayout.FlexibleSpace();
        GUILayout.Label(StringTable.Get(StringTags.PAUSED), "Bold");

        // Time trials have no opponents, so the leaderboard is skipped.
        if (Race.mode != RaceModes.TimeTrial) {
            GUILayout.FlexibleSpace();
            DrawLeaderboard();
        }

        GUILayout.FlexibleSpace();
        if (GUILayout.Button(StringTable.Get(StringTags.PAUSE_RESUME), MainMenu.buttonOptions)) {
            Race.race.PauseRace(PauseModes.Resuming);
        }

        // The reset option is hidden while the player is in the pit.
        if (!Race.race.player.inPit) {
            if (GUILayout.Button(StringTable.Get(StringTags.RESET_CAR), MainMenu.buttonOptions)) {
                Race.race.player.ResetCar();
                // A reset unpauses at once, whereas Resume goes through the Resuming countdown.
                Race.race.PauseRace(PauseModes.NotPaused);
            }
        }

        if (GUILayout.Button(StringTable.Get(StringTags.PAUSE_EXIT), MainMenu.buttonOptions)) {
            // The mode switches to Loading before scene 0 is loaded, so the load-screen panel is
            // the one being drawn.
            Race.race.PauseRace(PauseModes.Loading);
            Application.LoadLevel(0);
        }
    }

    // Countdown before a race.
    private void PreRaceUI() {
        GUILayout.FlexibleSpace();
        if (mode == PauseModes.Resuming) {
            GUILayout.Label(StringTable.Get(StringTags.RESUMING), "Bold");

        } else if (Race.mode == RaceModes.TimeTrial) {
            GUILayout.Label(StringTable.Get(StringTags.TIME_TRIAL_START), "Bold");
        }
        // Rounding up shows a whole-second count that reads 1 until the timer reaches zero; for
        // example, 2.4 s shows 3 and 0.2 s shows 1.
        GUILayout.Label(Mathf.CeilToInt(fParams[0]).ToString(), "Title");
        GUILayout.FlexibleSpace();
    }

    // Display time trial results.
    private void TimeTrialUI() {
        // fParams[0] is this run's time and fParams[1] is the record; a tie also counts as a new
        // record.
        if (fParams[0] <= fParams[1]) {
            GUILayout.Label(StringTable.Get(StringTags.TIME_TRIAL_NEW_RECORD), "Bold");
        } else {
            GUILayout.Label(StringTable.Get(StringTags.TIME_TRIAL_COMPLETE), "Bold");
        }

        GUILayout.FlexibleSpace();
        float time = fParams[0];
        GUILayout.Label(string.Format("{0} {1:D2}:{2:D2}.{3:D1}",
            StringTable.Get(StringTags.TIME_TRIAL_RESULT),
            HUDElement.Minutes(time), HUDElement.Seconds(time), HUDElement.Tenths(time)), "Bold");
        time = fParams[1];
        GUILayout.Label(string.Format("{0} {1:D2}:{2:D2}.{3:D1}",
            StringTable.Get(StringTags.TIME_TRIAL_RECORD),
            HUDElement.Minutes(time), HUDElement.Seconds(time), HUDElement.Tenths(time)), "Bold");

        GUILayout.FlexibleSpace();
        if (GUILayout.Button(StringTable.Get(StringTags.MAIN_MENU), MainMenu.buttonOptions)) {
            Race.race.PauseRace(PauseModes.Loading);
            Application.LoadLevel(0);
        }
    }

    // Display race results.
    private void RaceCompleteUI() {
        // Slot layout for RaceComplete, filled by whoever switches to this mode.
        int position = iParams[0];
        int carCount = iParams[1];
        int lapsCompleted = iParams[2];
        int lapCount = iParams[3];
        float time = fParams[0];
        float leaderBestTime = fParams[1];
        float playerBestTime = fParams[2];
        float bestTime = fParams[3];

        GUILayout.FlexibleSpace();
        string label;
        // Position is zero-based, so 0 means the player won.
        if (position == 0) {
            if (Race.mode == RaceModes.TwentyFour) {
                label = StringTable.Get(StringTags.WIN_MAJOR);
            } else {
                label = StringTable.Get(StringTags.WIN_MINOR);
            }
        } else {
            // Shown one-based; position 2 of 8 cars reads "3 / 8".
            label = string.Format("{0} {1:D} / {2:D}", StringTable.Get(StringTags.POSITION),
                position + 1, carCount);
        }
        GUILayout.Label(label, "Bold");

        if (Race.mode == RaceModes.TwentyFour) {
            GUILayout.Label(string.Format("{0} {1:D}",
                StringTable.Get(StringTags.LAPS_COMPLETE), lapsCompleted), "Bold");
        }

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();

        // Only non-winners see a gap line.
        if (position > 0) {
            // With equal lap counts the gap is a time, found by subtracting fParams[1] from the
            // player's time.
            if (lapsCompleted == lapCount) {
                float behind = time - leaderBestTime;
                label = string.Format("{0} {1:D2}:{2:D2}.{3:D1}",
                    StringTable.Get(StringTags.BEHIND_LEADER), HUDElement.Minutes(behind),
                    HUDElement.Seconds(behind), HUDElement.Tenths(behind));
            } else {
                // For example, 20 laps with 18 completed shows 2 with the plural tag, and a gap of
                // exactly 1 uses the singular tag.
                int behind = lapCount - lapsCompleted;
                StringTags behindLapsTag = (behind == 1 ? StringTags.LAP_DIFFERENCE : StringTags.LAPS_DIFFERENCE);
                label = string.Format("{0} {1:D} {2}",
                    StringTable.Get(StringTags.BEHIND_LEADER), behind, StringTable.Get(behindLapsTag));
            }
            GUILayout.Label(label, "Centered");
        }
        GUILayout.Label(string.Format("{0} {1:D2}:{2:D2}.{3:D1}",
            StringTable.Get(StringTags.RACE_BEST), HUDElement.Minutes(bestTime),
            HUDElement.Seconds(bestTime), HUDElement.Tenths(bestTime)), "Centered");
        GUILayout.Label(string.Format("{0} {1:D2}:{2:D2}.{3:D1}",
            StringTable.Get(StringTags.YOUR_RACE_BEST), HUDElement.Minutes(playerBestTime),
            HUDElement.Seconds(playerBestTime), HUDElement.Tenths(playerBestTime)), "Centered");

        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();

        if (GUILayout.Button(StringTable.Get(StringTags.MAIN_MENU), MainMenu.buttonOptions)) {
            Race.race.PauseRace(PauseModes.Loading);
            Application.LoadLevel(0);
        }
    }

    // Display load screen.
    private void LoadScreen() {
        GUILayout.FlexibleSpace();
        GUILayout.Label(StringTable.Get(StringTags.LOADING), "Bold");
        GUILayout.FlexibleSpace();
    }

    // Display the pit stop menu.
    private void PitStopUI() {
        Car player = Race.race.player;

        GUILayout.FlexibleSpace();
        GUILayout.Label(StringTable.Get(StringTags.PIT_STOP), "Bold");
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();

        // Build fuel message.
        sb.Length = 0;
        // The lap figure is the floor of fuelRemaining times baseFuelWindow; for example, 0.45 ×
        // 10 shows 4.
        sb.AppendFormat("{0} {1:D} {2}: {3:F1} {4}",
            StringTable.Get(StringTags.FUEL), Mathf.FloorToInt(player.fuelRemaining * Race.race.baseFuelWindow),
            StringTable.Get(StringTags.FUEL_REMAINING), player.fuelDuration, StringTable.Get(StringTags.SECONDS));
        // Each service can be toggled only until the stop passes its stage: fuel only while
        // EnteringPit, tires also during Fuel, and repair also during Tires. After that it becomes
        // a read-only label.
        if (player.pitStatus == Car.PitStatus.EnteringPit) {
            player.doFuel = GUILayout.Toggle(player.doFuel, sb.ToString());
        } else {
            GUILayout.Label(sb.ToString(), "Centered");
        }

        // Build tire message.
        sb.Length = 0;
        // Condition at or above 0.995 counts as new; otherwise wear is shown as 100 × (1 −
        // condition), so 0.73 reads 27%.
        if (player.tireCondition >= 0.995f) {
            sb.Append(StringTable.Get(StringTags.NEW_TIRES));
        } else {
            sb.AppendFormat("{0} {1:F0}% {2}",
                StringTable.Get(StringTags.TIRES),
                100 * (1 - player.tireCondition), StringTable.Get(StringTags.WORN_TIRES));
        }
        sb.AppendFormat(": {0:F1} {1}", player.tiresDuration, StringTable.Get(StringTags.SECONDS));
        if (player.pitStatus == Car.PitStatus.EnteringPit || player.pitStatus == Car.PitStatus.Fuel) {
            player.doTires = GUILayout.Toggle(player.doTires, sb.ToString());
        } else {
            GUILayout.Label(sb.ToString(), "Centered");
        }

        // Build repair message.
        sb.Length = 0;
        // Damage bands: up to 0.1 is minor, up to 0.5 moderate, up to 0.9 severe, and above that
        // critical; for example, 0.6 is severe.
        if (player.damage <= 0) {
            sb.Append(StringTable.Get(StringTags.NO_DAMAGE));
        } else {
            sb.Append(StringTable.Get(StringTags.REPAIR));
            sb.Append(' ');
            if (player.damage <= 0.1f) {
                sb.Append(StringTable.Get(StringTags.MINOR_DAMAGE));
            } else if (player.damage <= 0.5f) {
                sb.Append(StringTable.Get(StringTags.MODERATE_DAMAGE));
            } else if (player.damage <= 0.9f) {
                sb.Append(StringTable.Get(StringTags.SEVERE_DAMAGE));
            } else {
                sb.Append(StringTable.Get(StringTags.CRITICAL_DAMAGE));
            }
        }
        sb.AppendFormat(": {0:F1} {1}", player.repairDuration, StringTable.Get(StringTags.SECONDS));
        if (player.pitStatus == Car.PitStatus.EnteringPit || player.pitStatus == Car.PitStatus.Fuel ||
            player.pitStatus == Car.PitStatus.Tires) {
            player.doRepair = GUILayout.Toggle(player.doRepair, sb.ToString());
        } else {
            GUILayout.Label(sb.ToString(), "Centered");
        }

        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();
        DrawLeaderboard();

        GUILayout.FlexibleSpace();
    }

    // Temporary pause UI.
    private void NotificationUI() {
        // iParams[0] holds the message tag and iParams[1] the mode that the Resume button switches
        // to.
        StringTags msgTag = (StringTags)iParams[0];

        GUILayout.FlexibleSpace();
        GUILayout.Label(StringTable.Get(msgTag));
        GUILayout.FlexibleSpace();

        if (GUILayout.Button(StringTable.Get(StringTags.PAUSE_RESUME), MainMenu.buttonOptions)) {
            Race.race.PauseRace((PauseModes)iParams[1]);
        }
    }

    // Add lines to the player leaderboard.
    private void DrawLeaderboard() {
        // The header row mirrors the columns of WriteLeaderboardEntry, including the 50-wide blank
        // first column and the two endurance-only columns.
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        GUILayoutOption maxWidth = GUILayout.MaxWidth(100);
        GUILayout.Label(string.Empty, GUILayout.MaxWidth(50));
        GUILayout.Label(StringTable.Get(StringTags.LEADERBOARD_POSITION), maxWidth);
        GUILayout.Label(StringTable.Get(StringTags.LEADERBOARD_LAPS), maxWidth);
        GUILayout.Label(StringTable.Get(StringTags.LEADERBOARD_GAP), maxWidth);
        if (Race.enduranceRules) {
            GUILayout.Label(StringTable.Get(StringTags.LEADERBOARD_FUEL), maxWidth);
            GUILayout.Label(StringTable.Get(StringTags.LEADERBOARD_TIRES), maxWidth);
        }
        GUILayout.EndHorizontal();

        Car player = Race.race.player;
        // Positions are zero-based, and the leader row is skipped at position 1 because the car
        // ahead is then the leader; at position 4 the rows are entries 0, 3, the player and 5.
        if (player.position > 1) {
            // If not first place, show leader on first row.
            WriteLeaderboardEntry(Race.race.leaderboard[0], player);
        }
        if (player.position > 0) {
            // If not first, show car directly ahead.
            WriteLeaderboardEntry(Race.race.leaderboard[player.position - 1], player);
        }

        // Always show player.
        WriteLeaderboardEntry(player, player);

        // Leaderboard is indexed by position, and the car-behind row is drawn only while a next
        // index exists, as checked against cars.Length.
        if (player.position < Race.race.cars.Length - 1) {
            // If not last place, show car directly behind.
            WriteLeaderboardEntry(Race.race.leaderboard[player.position + 1], player);
        }
        GUILayout.EndVertical();
    }

    // Add a leaderboard entry for the given car.
    private void WriteLeaderboardEntry(Car car, Car player) {
        GUILayout.BeginHorizontal();
        GUILayoutOption maxWidth = GUILayout.MaxWidth(100);
        GUILayout.Label(string.Empty, GUILayout.MaxWidth(50));
        // Position is shown one-based, and a negative lap is shown as 0.
        GUILayout.Label((car.position + 1).ToString(), maxWidth);
        GUILayout.Label(Mathf.Max(car.lap, 0).ToString(), maxWidth);
        if (car == player) {
            GUILayout.Label(string.Empty, maxWidth);

        } else {
            Car leadCar, trailCar;
            // The pair is ordered by position so the lap arithmetic always subtracts the trailing
            // car from the leading one.
            if (car.position < player.position) {
                leadCar = car;
                trailCar = player;
            } else {
                leadCar = player;
                trailCar = car;
            }

            int leadLap = leadCar.lap, trailLap = trailCar.lap;

            // The raw lap difference drops by one when the trailing car is further round its lap,
            // either past a later waypoint or at the same waypoint but closer to it (by squared
            // distance). For example, lead lap 5 at waypoint 3 against trail lap 4 at waypoint 7
            // gives 0, so a time gap is shown.
            int lapsBehind = leadLap - trailLap;
            if (trailCar.waypointIndex > leadCar.waypointIndex) {
                lapsBehind--;
            } else if (trailCar.waypointIndex == leadCar.waypointIndex) {
                float leadDistance = (leadCar.waypoint.transform.position - leadCar.transform.position).sqrMagnitude;
                float trailDistance = (trailCar.waypoint.transform.position - trailCar.transform.position).sqrMagnitude;
                if (trailDistance < leadDistance) {
                    lapsBehind--;
                }
            }

            sb.Length = 0;
            // A nonzero lap count is shown as a bare number; otherwise the time gap is shown, and
            // a negative gap displays the unknown-gap text.
            if (lapsBehind != 0) {
                sb.Append(lapsBehind);
            } else {
                float gap = HUD.CalculateTimeGap(leadCar, trailCar);
                if (gap < 0) {
                    sb.Append(StringTable.Get(StringTags.GAP_UNKNOWN));
                } else {
                    sb.AppendFormat("{0:D2}:{1:D2}.{2:D1}",
                        HUDElement.Minutes(gap), HUDElement.Seconds(gap), HUDElement.Tenths(gap));
                }
            }

            GUILayout.Label(sb.ToString(), maxWidth);
        }
        if (Race.enduranceRules) {
            // Laps since the last fuel stop and since the last tire change.
            GUILayout.Label((car.lap - car.lastFuel).ToString(), maxWidth);
            GUILayout.Label((car.lap - car.lastTires).ToString(), maxWidth);
        }
        GUILayout.EndHorizontal();
    }
}
