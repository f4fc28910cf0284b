/*
 * Drives the race heads-up display for one car every frame. Awake activates the control layout
 * chosen in PlayerPrefs, collects that layout's tagged input indicators, and titles or hides the
 * information fields to suit the current race mode. Update then reads the car, its
 * PlayerController and the static Race state. It uses them to tint the input indicators and
 * condition gauges and to fill the speed, lap, timer, position and gap fields. Gaps between
 * neighbouring cars come from SetTimeDifference and CalculateTimeGap, which produce a lap count, a
 * time or an unknown marker. The static stringBuilder is shared with HUDElement for formatting,
 * and the static watch array feeds the debug readout.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;

public class HUD : MonoBehaviour 
{
    /// <summary>
    /// Awake fills these from the tagged children of the active control layout. Any indicator with
    /// no matching tag stays null, and Update skips it.
    /// </summary>
    public RawImage acceleratorUI { get; private set; }
	public RawImage brakeUI { get; private set; }  
    public RawImage steeringLeftUI { get; private set; }  
    public RawImage steeringRightUI { get; private set; }           
    public RawImage damageUI;
    public RawImage fuelUI;
    public RawImage fuelOverlayUI;
    public RawImage tiresUI;
    public HUDElement speedometerUI;
    public HUDElement timerUI;
    public HUDElement lapUI;    
    public HUDElement positionUI;
    public HUDElement aheadUI;
    public HUDElement behindUI;
    public HUDElement lastLapUI;
    public HUDElement statusUI;
    /// <summary>
    /// Holds one layout per control style, indexed by the stored setting; entries may be null.
    /// </summary>
    public RectTransform[] controlOptions;
    public Text debugUI;
	/// <summary>
	/// Converts meters per second into kilometers per hour: 1 m/s is 3.6 km/h.
	/// </summary>
	const float GAME_UNITS_TO_KPH = 3.6f;
	public Car car;
    /// <summary>
    /// Looked up lazily from car in Update and used only for the wrong-way check.
    /// </summary>
    PlayerController player;

    /// <summary>
    /// Debug FPS state: windowStart and frames cover the current measuring window, and avgStart and
    /// avgFrames the running average. minFPS starts high so that nothing prints until a real
    /// minimum is recorded.
    /// </summary>
    float windowStart;
    int frames;
    float avgStart;
    int avgFrames;
    float fps;
    float minFPS = 9999f;

    Color baseColor = new Color(1, 1, 1, 1);
    /// <summary>
    /// Half-transparent grey marks a pressed input; baseColor marks a released one.
    /// </summary>
    Color pressedColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    /// <summary>
    /// goodColor and badColor are the endpoints for the condition gauges, which Update blends with
    /// Color.Lerp.
    /// </summary>
    Color goodColor = new Color(0, 0.75f, 0.2f, 0.2f);
    Color badColor = new Color(1, 0, 0, 1);
    
    void Awake () 
    {
        // Look for the control options UI for the control style setting.
        int option = PlayerPrefs.GetInt( MainMenu.ControlStyleKey, 0 );
        // A stored value outside the array falls back to the first layout.
        if ( option < 0 || option >= controlOptions.Length )
        {
            option = 0;
        }
        
        // Enable the selected control options UI.
        for ( int i=0; i < controlOptions.Length; ++i )
        {
            if ( controlOptions[i] )
            {
                // Every other layout is deactivated, so only one set of controls shows.
                controlOptions[i].gameObject.SetActive( i == option );
            }
        }
        
        // Locate the input indicator widgets.
        RectTransform controller = controlOptions[option];
        if ( controller )
        {
            // Searches the whole child hierarchy of the chosen layout; if two children share a
            // tag, the one found later wins.
            RawImage[] inputIndicators = controller.GetComponentsInChildren<RawImage>();
            foreach ( RawImage input in inputIndicators )
            {
                if ( input.CompareTag("Gas") )
                {
                    acceleratorUI = input;
                }
                else if ( input.CompareTag("Brake") )
                {
                    brakeUI = input;
                }                
                else if ( input.CompareTag("Left") )
                {
                    steeringLeftUI = input;
                }
                else if ( input.CompareTag("Right") )
                {
                    steeringRightUI = input;
                }
            }
        }
        
		if ( speedometerUI && speedometerUI.title )
		{
			speedometerUI.title.Set( StringTags.KPH );
		}
		
        // Handle differences between endurance and other race types.
		if ( Race.enduranceRules == false )
		{
			// Damage, fuel and tire gauges are hidden outside endurance rules. Update still tints
			// them, but a disabled image does not draw.
			if ( damageUI ) damageUI.enabled = false;
			if ( fuelUI ) fuelUI.enabled = false;
			if ( fuelOverlayUI ) fuelOverlayUI.enabled = false;
			if ( tiresUI ) tiresUI.enabled = false;
		}
        
        // Setup the information bar to match the race rules:
        if ( Race.mode == RaceModes.TimeTrial) // Time Trial
        {
            if ( timerUI && timerUI.title )
            {
                timerUI.title.Set( StringTags.PERSONAL_BEST );
            }
            
             // Hide information not used in time trial.
            if ( lapUI )
            {
                // Update never fills the position or gap fields in time trial and only writes the
                // lap field in endurance, so these stay hidden.
                lapUI.Enable( false );
            }
            if ( positionUI )
            {
                positionUI.Enable( false );
            }
            if ( aheadUI )
            {
                aheadUI.Enable( false );
            }
            if ( behindUI )
            {
                behindUI.Enable( false );
            }
        }
        else // Quick Race and Endurance
        {
            if ( Race.mode == RaceModes.Quick ) // Quick Race
            {
                if ( timerUI && timerUI.title )
                {
                    timerUI.title.Set( StringTags.LAP_STATUS );
                }
                if ( lapUI )
                {
                    // Remove lap counter in quick race.
                    lapUI.Enable( false );
                }
            }
            else // Endurance
            {
                if ( timerUI && timerUI.title )
                {
                    timerUI.title.Set( StringTags.TIME_REMAINING );
                }                
                if ( lapUI && lapUI.title )
                {
                    lapUI.title.Set( StringTags.LAPS_COMPLETE );
                }
            }
                                    
            if ( positionUI && positionUI.title)
            {
                positionUI.title.Set( StringTags.POSITION );
            }
                        
            if ( aheadUI && aheadUI.title )
            {
                aheadUI.title.Set( StringTags.AHEAD );
            }
            if ( behindUI && behindUI.title)
            {
                behindUI.title.Set( StringTags.BEHIND );
            }
        }

        // Hidden until Update sees an autosave in progress.
        if ( statusUI )
        {
            statusUI.Enable( false );
        }

        if ( debugUI )
        {
            debugUI.text = string.Empty;
            windowStart = Time.time;
            // The average window starts two seconds after the first, so early frames do not weigh
            // on the average.
            avgStart = windowStart + 2.0f;
            frames = avgFrames = 0;
        }
    }
    
    void Update () 
    {
        // All car readouts are skipped when no car is assigned; the status and debug readouts
        // below still update.
        if ( car ) 
        {            
            if ( !player )
            {
                player = car.GetComponent<PlayerController>();
            }
            
			float carSpeed = car.speed;
            
            if ( acceleratorUI )
            {
                // The accelerator lights for positive throttle, or for brake while the speed is
                // negative. For example, brake 1 at speed -2 lights the accelerator, while the
                // same brake at speed 3 lights the brake. A negative throttle also lights the
                // brake.
                if ( car.inputThrottle > 0 || (car.inputBrake > 0 && carSpeed < 0 ) )
                {
                    acceleratorUI.color = pressedColor;
                }
                else
                {
                    acceleratorUI.color = baseColor;
                }
            }

            if ( brakeUI )
            {
                if ( car.inputThrottle < 0 || (car.inputBrake > 0 && carSpeed >= 0 ) )
                {
                    brakeUI.color = pressedColor;
                }
                else
                {
                    brakeUI.color = baseColor;
                }
            }
            
            if ( steeringLeftUI )
            {
                // Negative steering lights left and positive lights right; zero leaves both
                // released.
                if ( car.inputSteering < 0 )
                {
                    steeringLeftUI.color = pressedColor;
                }
                else
                {
                    steeringLeftUI.color = baseColor;
                }
            }
            
            if ( steeringRightUI )
            {
                if ( car.inputSteering > 0 )
                {
                    steeringRightUI.color = pressedColor;
                }
                else
                {
                    steeringRightUI.color = baseColor;
                }
            }
                        
            if ( damageUI )
            {
                // Color.Lerp clamps its factor to 0..1, so damage 0 gives goodColor, 1 or more
                // gives badColor, and 0.5 an even mix.
                damageUI.color = Color.Lerp( goodColor, badColor, car.damage );
            }
            if ( fuelUI )
            {
                // From 1% fuel up, the bar shrinks vertically with the remaining fraction. For
                // example, 0.4 draws it at 40% height, shaded 40% of the way from bad toward good.
                if ( car.fuelRemaining >= 0.01f )
                {
                    fuelUI.rectTransform.localScale = new Vector3( 1, car.fuelRemaining, 1 );
                    fuelUI.color = Color.Lerp( badColor, goodColor, car.fuelRemaining );
                }
                else
                {
                    // When the tank is empty the bar is restored to full size so the flicker is
                    // visible.
                    fuelUI.rectTransform.localScale = Vector3.one;
                    // Unscaled time keeps the blink running even while Time.timeScale is zero: the
                    // bar is clear in even whole seconds and red in odd ones.
                    if ( Mathf.FloorToInt( Time.unscaledTime ) % 2 == 0 ) // Flicker the fuel gauge when empty.
                     
                    {
                        fuelUI.color = Color.clear;
                    }
                    else
                    {
                        fuelUI.color = badColor;
                    }
                }
            }
            if ( tiresUI )
            {
                // Tire condition 1 blends fully to goodColor and 0 to badColor, the reverse of the
                // damage gauge.
                tiresUI.color = Color.Lerp(badColor, goodColor, car.tireCondition);
            }

            if ( speedometerUI )
            {
				// Set the car's speed, converted from game units (assumed to be meters per second) to kilometers per hour, truncated toward zero.
				speedometerUI.Set((int)(car.speed * GAME_UNITS_TO_KPH));
            }
            
            // Lap readout: wrong way warning, last lap result or current lap time.
            if ( lastLapUI )
            {
                // The branches run in priority order: a wrong-way warning, then the last lap
                // result for ten seconds after a lap begins, then the running lap time. Otherwise
                // the field is hidden, which happens once the race is done or while the lap is
                // below zero.
                if ( player && player.wrongWay )
                {
                    lastLapUI.Enable( true );
                    if ( lastLapUI.title )
                    {
                        lastLapUI.title.Set( StringTags.BLANK );
                    }
                    lastLapUI.color = Color.red;
                    lastLapUI.Set( StringTags.WRONG_WAY );
                }
                else if ( car.lap > 0 && Time.time - car.lapStart < 10.0f ) // Show results of last lap for ten seconds.
                {
                    lastLapUI.Enable( true );
                    if ( lastLapUI.title )
                    {
                        lastLapUI.title.Set( StringTags.LAST_LAP );
                    }
                    // A positive delta means the lap was slower than the car's best and is shown
                    // as the time plus the deficit. For example, lastLap 83.5 and bestLap 82.0
                    // shows 01:23.5 (+01.5) in yellow.
                    float delta = car.lastLap - car.bestLap;
                    if ( delta > 0 )
                    {
                        lastLapUI.color = Color.yellow;
                        lastLapUI.SetTime( car.lastLap, delta );
                    }
                    else
                    {
                        // If the last lap time is greater than the best lap the color will be green,
                        // otherwise it is magenta because the player established a new best lap time.
                        // Magenta is just a white / purple mix that is distinguishable from red and
                        // green for color-blind users.
                        lastLapUI.color = (car.lastLap > Race.race.bestLap) ? Color.green : Color.magenta;
                        lastLapUI.SetTime( car.lastLap );
                    }
                }
                else if ( car.lap >= 0 && !car.doneRace )
                {
                    lastLapUI.Enable( true );
                    if ( lastLapUI.title )
                    {
                        lastLapUI.title.Set( StringTags.CURRENT_LAP );
                    }
                    // The text starts yellow. It is changed to magenta or green only when both the
                    // split at the last waypoint reached and the elapsed time are within the
                    // matching ghost.
                    float currentTime = Time.time - car.lapStart;
                    lastLapUI.SetTime( currentTime );
                    lastLapUI.color = Color.yellow;
                    if ( car.lap >= 1 && car.waypointIndex > 0 ) // Have to have completed a lap and reached at least one waypoint.
                    {
                        // Convert to lap time
                        float lapTime = car.waypointTimes[ car.waypointIndex - 1 ] - car.lapStart;

                        // Compare the current lap and waypoint time against the ghost lap times.
                        if ( lapTime <= Race.race.bestGhost[ car.waypointIndex - 1 ] && currentTime <= Race.race.bestGhost[ car.waypointIndex ] )
                        {
                            lastLapUI.color = Color.magenta; // faster than best lap.

                        }
                        else
                        {
                            // The personal-best ghost is checked only when the overall best ghost
                            // was not matched, so magenta takes precedence over green.
                            if ( lapTime <= Race.race.personalBestGhost[ car.waypointIndex - 1 ] && currentTime <= Race.race.personalBestGhost[ car.waypointIndex ] )
                            {
                                lastLapUI.color = Color.green; // faster than personal best lap.
                            }
                        }
                    }
                }
                else
                {
                    lastLapUI.Enable( false );
                }
            }
            
            if ( Race.mode == RaceModes.TimeTrial ) // Time trial
            {
                if ( timerUI ) 
                {
                    float bestLap = Race.race.bestLap;
                    // A best lap of zero or infinity means none is recorded, so the unknown-gap
                    // text is shown instead of a time.
                    if ( bestLap > 0 && bestLap < float.PositiveInfinity ) // finite.
                    {
                        timerUI.SetTime( bestLap );
                    }
                    else
                    {
                        timerUI.Set( StringTags.GAP_UNKNOWN );
                    }
                }
            }
            else if ( Race.mode == RaceModes.Quick ) // Quick race
            {
                if ( timerUI ) 
                {
                    // Show the lap being driven, capped at the race length.
                    int lapsComplete = Mathf.Min( car.lap+1, Race.race.quickRaceLaps );
                    // For example, with 3 laps, car.lap 1 shows 2 / 3, and car.lap 3 is capped to
                    // 3 / 3.
                    timerUI.SetFraction( lapsComplete, Race.race.quickRaceLaps );
                }
            }
            else if ( Race.mode == RaceModes.TwentyFour ) // Endurance
            {
                if ( lapUI )
                {
                    // Lap is below zero before the first waypoint is passed, so it is clamped to
                    // show 0.
                    lapUI.Set( Mathf.Max( 0, car.lap ) );
                }
                
                if ( timerUI ) 
                {
                    float timeRemaining = Race.race.TimeRemaining();
                    Flags flag = Race.race.flag;
                                        
                    // The flag takes precedence over the countdown: checkered and white show their
                    // labels, and any other flag shows the remaining time.
                    if ( flag == Flags.Checkered )
                    {
                        timerUI.Set( StringTags.CHECKERED_FLAG );
                    }
                    else if ( flag == Flags.White )
                    {
                        timerUI.Set( StringTags.WHITE_FLAG );
                    }
                    else // Green
                    {                        
                        timerUI.SetTime( timeRemaining );
                    }
                }
            }
            
            if ( Race.mode != RaceModes.TimeTrial )
            {
                if ( positionUI )
                {
                    // Position is zero-based, so the leader shows 1 / N, where N is the number of
                    // cars.
                    positionUI.SetFraction( car.position+1, Race.race.cars.Length );
                }
                
                if ( aheadUI )
                {
                    if ( car.position > 0 ) // Not leading
                    {
                        Car carAhead = Race.race.CarInPosition( car.position - 1 );
                        aheadUI.Enable( true );
                        // SetTimeDifference takes the leading car first; here the player's car is
                        // the one behind.
                        SetTimeDifference( aheadUI, carAhead, car );
                    }
                    else
                    {
                        aheadUI.Enable( false );
                    }
                }
                    
                if ( behindUI )
                {
                    if ( car.position+1 < Race.race.cars.Length ) // Not in last.
                    {
                        Car carBehind = Race.race.CarInPosition( car.position+1 );
                        behindUI.Enable( true );
                        // Here the player's car is the one in front.
                        SetTimeDifference( behindUI, car, carBehind );
                    }
                    else
                    {
                        behindUI.Enable( false );
                    }
                }
            }            
        }

        if ( statusUI )
        {
            // The status line shows only while an autosave runs and is hidden again on the next
            // frame after it ends.
            if ( RaceSerializer.IsSaving() )
            {
                statusUI.Set( StringTags.AUTOSAVING );
                statusUI.Enable( true );
            }
            else
            {
                statusUI.Enable( false );
            }
        }

        if ( debugUI )
        {
            // Frames are not counted while Time.timeScale is zero. Time.time also stands still
            // then, so a pause adds neither frames nor time.
            if ( Time.timeScale > 0 )
            {
                ++frames;

                if ( Time.time >= avgStart )
                {
                    ++avgFrames;
                }
            }

            // Update the readout at least once a second.
            if ( Time.time - windowStart > 1.0f )
            {
                // For example, 75 frames over 1.25 seconds gives 60 fps.
                fps = frames / ( Time.time - windowStart );
                // The first three seconds of play are ignored when tracking the minimum.
                if ( Time.time > 3.0f && fps < minFPS )
                {
                    minFPS = fps;
                }
                frames = 0;
                windowStart = Time.time;

                stringBuilder.Length = 0;

                // minFPS stays at its 9999 start until a minimum is recorded, so no FPS line is
                // written before then.
                if ( minFPS < 1000 )
                {
                    stringBuilder.AppendFormat( "fps: {0,4:F1} avg: {1,4:F1} min: {2,4:F1}", fps, avgFrames / ( Time.time - avgStart ), minFPS);
                }
                
                // The watch line appears only when at least one slot is non-zero.
                if ( watch[0] != 0 || watch[1] != 0 || watch[2] != 0 )
                {                    
                    stringBuilder.AppendFormat( "\nwatch: {0:F2} {1:F2} {2:F2}", watch[0], watch[1], watch[2]);
                }
                
                debugUI.text = stringBuilder.ToString();
            }
        }
    }

    /// <summary>
    /// Three public slots that any code can fill to show values on the debug line.
    /// </summary>
    public static float[] watch = new float[ 3 ];
    /// <summary>
    /// Shared scratch buffer. Each user clears it, appends and calls ToString before anything else
    /// writes to it, so its contents must not be relied on across calls.
    /// </summary>
    public static StringBuilder stringBuilder = new StringBuilder();

    /// <summary>
    /// Fills gui with the gap from ahead back to behind: a lap count when behind trails by at least
    /// one full lap, otherwise a time or the unknown text. The raw lap difference drops by one when
    /// behind is further round its own lap. For example, ahead on lap 5 at waypoint 2 and behind on
    /// lap 4 at waypoint 7 gives 5 - 4 - 1 = 0, so a time is shown.
    /// </summary>
    static void SetTimeDifference( HUDElement gui, Car ahead, Car behind )
    {
        int lapDiff = (ahead.lap - behind.lap);
        if ( behind.waypointIndex > ahead.waypointIndex )
        {
            --lapDiff;
        }
        else if ( behind.waypointIndex == ahead.waypointIndex )
        {
            // Compare closeness to next waypoint.
            float sqrDistA = Vector3.SqrMagnitude( ahead.waypoint.transform.position - ahead.transform.position );
            float sqrDistB = Vector3.SqrMagnitude( behind.waypoint.transform.position - behind.transform.position );
            // At the same waypoint index, the car nearer its next waypoint is further along.
            // Squared distances order the cars the same way without a square root.
            if ( sqrDistB < sqrDistA )
            {
                --lapDiff;
            }
        }
                
        if ( lapDiff > 0 )
        {
            // A difference of one lap takes the singular tag, and larger differences take the
            // plural.
            StringTags lapsOrLap = ( lapDiff == 1 ) ? StringTags.LAP_DIFFERENCE : StringTags.LAPS_DIFFERENCE;
            gui.Set( lapDiff, lapsOrLap );
        }
        else
        {
            float timeGap = CalculateTimeGap( ahead, behind );
            if ( timeGap < 0 ) // GAP_UNKNOWN
            {
                gui.Set( StringTags.GAP_UNKNOWN );
            }
            else // < 1 lap, so display time.
            {
                gui.SetTime( timeGap );
            }
        }
    }
    
    /// <summary>
    /// Estimates in seconds how far behind trails ahead, or returns -1 when that cannot be known.
    /// It starts from both cars' recorded times at behind's last passed waypoint, widens the gap if
    /// ahead's time at behind's current waypoint index implies more, and may narrow it once behind
    /// has lap history.
    /// </summary>
    public static float CalculateTimeGap( Car ahead, Car behind )
    {
        if ( behind.lap < 0 ) // Has not passed a waypoint yet.
        {
            return -1;
        }        
        
        // If the leader has lapped the back marker, the gap is simply
        // the back marker's most recent lap time.
        if ( (ahead.lap > behind.lap) && (ahead.waypointIndex >= behind.waypointIndex ) )
        {
            // On lap 0 there is no completed lap time yet, so the gap is unknown.
            if ( behind.lap > 0 )
            {
                return behind.lastLap;
            }
            else // no lap time yet.
            {
                return -1;
            }
        }
        
        // Calculate the time difference using the back marker's most recent waypoint.
        int index = behind.waypointIndex-1;
        // At waypoint index 0 there is no earlier waypoint this lap, so the last entry of the
        // array is used.
        if ( index < 0 ) // wrap around edge of track.
        {
            index = behind.waypointTimes.Length - 1;
        }

        // Both cars' times at the same waypoint are compared: the gap is the back marker's time
        // minus the leader's.
        float laterTime = behind.waypointTimes[ index ];
        float earlierTime = ahead.waypointTimes[ index ];
        // For example, behind passing the waypoint at 130.0 and ahead at 124.0 gives a 6.0 second
        // gap.
        float gap = laterTime - earlierTime;
        
        // If our waypoints do not match, extend the gap by how far ahead of the back marker,
        // we are with respect to elapsed race time since their last waypoint.
        if ( ahead.waypointIndex != behind.waypointIndex )
        {
            // Reads ahead's stamp at behind's current waypoint index. The time elapsed since then
            // replaces the gap when larger; for example, a stamp of 128.0 with Time.time 137.0
            // gives 9.0, which replaces the 6.0.
            earlierTime = ahead.waypointTimes[ behind.waypointIndex ];
            laterTime = Time.time;

            float extraGap = laterTime - earlierTime;
            if ( extraGap > gap )
            {
                gap = extraGap;
            }
        }
        
        // Once the back marker has completed a lap, reduce the gap by how much longer
        // the ahead car has spent since that waypoint than the back marker's own
        // recorded time between the two cars' waypoints, plus a margin.
        if ( behind.lap >= 1 )
        {
            // For example, a localGap of 20 and a gapBase of 12 take 8 seconds off the gap. The
            // result can fall below zero, and SetTimeDifference then shows it as unknown.
            float localGap = Time.time - ahead.waypointTimes[ index ];
            
            float gapBase = behind.waypointTimes[ ahead.waypointIndex ] - behind.waypointTimes[ behind.waypointIndex ] + 5;
            
            if ( ( localGap - gapBase ) > 0 )
            {
                gap -= ( localGap - gapBase );
            }
        }

        return gap;
    }
}
