/*
 * Runs the game's front-end menu: an immediate-mode GUI state machine driven by the screen field,
 * plus a camera that glides between tagged viewpoints and Unity Ads shown before races. Update
 * changes state from timers and outside flags such as social connection status and pending ad
 * retries. OnGUI draws whichever screen is current, and button handlers move to the next screen.
 * Choosing a race goes carMenu → loadRace → showAd or loadRaceNow, with the Race statics filled in
 * before the level loads. Static fields such as firstShow and lastAd outlive scene reloads, so
 * startup checks and ad spacing hold across the session.
 */
using UnityEngine;
using UnityEngine.Advertisements;
using System.Collections;

public class MainMenu : MonoBehaviour
{
	
	/// <summary>
	/// Each value selects one drawing branch in OnGUI; only Update and button handlers change the
	/// current value.
	/// </summary>
	private enum Screens
	{
		mainMenu,
		options,
		carSelect,
		trackSelect,
		enduranceContinue,
		enduranceIntro,
		enduranceRestartConfirm,
		credits,
		loading,
		welcome,
		socialSignIn,
		socialSignOut,
		socialWait,
		socialError,
		startupError,
		reviewPrompt
	}
	
	/// <summary>
	/// Callback run by a yesNo dialog button, usually one that sets the next screen.
	/// </summary>
	private delegate void yesNoAction();
	
	private const float SOCIAL_SHOW_DELAY = 2.5f;
	private const float SOCIAL_CONNECT_TIMEOUT = 20f;
	
	public GUISkin skin;
	public Texture googlePlayIcon;
	public Texture googlePlayDisabledIcon;
	public Texture leaderboardIcon;
	public Texture achievementIcon;

	public float cameraTime = 0.5f;
	
	private Screens screen = Screens.mainMenu;
	
	private float cameraSpeed = 25f;
	private float cameraTurnSpeed = 180f;
	private Transform cameraTarget;

	private float socialShowTime;
	private float socialConnectTimeout;
	
	private int track = 0;
	private int timeOfDay = 0;
	/// <summary>
	/// Field initializers copy the Race statics when the component is created, so the menu reopens
	/// with the previous race's mode and livery.
	/// </summary>
	private RaceModes mode = Race.mode;
	private int livery = Race.playerLivery;
	
	private RaceProxy loadedRace = null;
	
	/// <summary>
	/// -1 means no level is waiting to load; loadRaceNow only loads when this is above zero.
	/// </summary>
	private int pendingLevel = -1;
	private static bool firstShow = true;
	/// <summary>
	/// Static so ad spacing survives scene reloads; starting at -9999 makes the first race of a
	/// session always try an ad.
	/// </summary>
	private static float lastAd = -9999f;
	/// <summary>
	/// Time.time deadline for retrying an ad that was not ready; any value not above zero means no
	/// retry is pending.
	/// </summary>
	private float adWait = -9999f;
	
	/// <summary>
	/// Working copies edited by the options screen; openOptions fills them and only OK writes them
	/// back.
	/// </summary>
	private int newLOD;
	private bool newLimitRes;
	
	public static string TiltPrefsKey = "TiltSens";
	public static string ControlStyleKey = "ControlStyle";
	public static float DefaultTilt = 1.1f;
	private int newStyle = 0;
	private float newTilt = DefaultTilt;
	
	private bool quitting;
	
	private Vector2 creditsScroll = Vector2.zero;
	
	private static GUILayoutOption[] m_buttonOptions = null;
	/// <summary>
	/// Built on first use and then shared by every menu button: at least 48 high and 128 wide in
	/// scaled GUI units.
	/// </summary>
	public static GUILayoutOption[] buttonOptions {
		get {
			if (m_buttonOptions == null) {
				m_buttonOptions = new GUILayoutOption[2];
				m_buttonOptions[0] = GUILayout.MinHeight(48f);
				m_buttonOptions[1] = GUILayout.MinWidth(128f);
			}
			return m_buttonOptions;
		}
	}
	
	private float scaledWidth = 1024f;
	private float scaledHeight = 600f;
	
	/// <summary>
	/// Example: 1920x1080 gives min(1.875, 1.8) = 1.8; 640x320 is under 360 high, giving 320/360 ≈
	/// 0.89.
	/// </summary>
	public static float CalcScale() {
		float s = 1f;
		if (Screen.height < 360) {
			// shrink UI below 360 vertical pixels
			s = Screen.height / 360f;
		} else {
			// increase UI up to 3x
			s = Mathf.Clamp(Mathf.Min(Screen.width / 1024f, Screen.height / 600f), 1f, 3f);
		}
		return s;
	}
	
	void Awake() {
		// Starts silent; Update raises the volume by Time.deltaTime each frame, so it fades in
		// over about one second.
		AudioListener.volume = 0f;
		if (!Advertisement.isInitialized)
		{
			if (Advertisement.isSupported)
			{
				Advertisement.allowPrecache = true;

				if (Debug.isDebugBuild || Application.isEditor) {
					Advertisement.debugLevel = Advertisement.DebugLevel.WARNING;
				} else {
					Advertisement.debugLevel = Advertisement.DebugLevel.NONE;
				}
				
				Advertisement.Initialize("YOUR_UNITY_ADS_GAME_ID", false);
			}
			else
			{
				Debug.LogError("Ads not supported");
			}
		}
	}
	
	void Start()
	{
		Time.timeScale = 1f;

		// firstShow is static, so the genuine check and social prompt run once per app session,
		// not on every return to the menu.
		if (firstShow) {
			firstShow = false;
			// first time only, check for social connect
			if (Application.genuineCheckAvailable && !Application.genuine) {
				screen = Screens.startupError;
				Debug.LogError("Application.genuine returned false");
				return;
			}
			// -1 asks the player to sign in, 1 reconnects automatically, and any other value
			// leaves the main menu showing.
			int pref = SocialManager.getPreference();
			if (pref == -1) {
				screen = Screens.socialSignIn;
			} else if (pref == 1) {
				socialConnect();
			}
		}

		// Shown at most once: the flag is saved as soon as the prompt is chosen. It replaces any
		// screen set above, including the social screens.
		if (PlayerPrefs.GetInt ("ReviewPrompt", 0) == 0) {
			// Adding a char to a string appends the character '1' to the record key.
			string twentyFourKey = Race.TwentyFourRecordKey + '1';
			if (PlayerPrefs.GetInt(twentyFourKey, 0) > 2) {
				screen = Screens.reviewPrompt;
				PlayerPrefs.SetInt("ReviewPrompt", 1);
				PlayerPrefs.Save();
			}
		}
	}
	
	void Update()
	{
		if (screen == Screens.socialWait) {
			if (!SocialManager.socialConnecting || Time.time > socialConnectTimeout) {
				// stop waiting if not connecting any more, or we've waited too long
				screen = Screens.mainMenu;
			}
		}
		
		// The error flag is cleared once read, so each error opens the dialog only once. It never
		// interrupts loading or the startup error.
		if (SocialManager.socialError && screen != Screens.loading && screen != Screens.startupError) {
			screen = Screens.socialError;
			SocialManager.socialError = false;
		}
		
		if (screen == Screens.mainMenu && Input.GetKeyUp(KeyCode.Menu)) {
			// hack for our preferences
			openOptions();
		}
		
		// On car select the camera frames the chosen livery's viewpoint, tagged "MM_" plus 0 to 3.
		if (screen == Screens.carSelect) {
			SetTarget("MM_" + livery);
		}
		// && binds tighter than ||, so this targets the main view on every screen except car
		// select and loading, and also whenever no target has been found yet.
		if (screen != Screens.carSelect && screen != Screens.loading || !cameraTarget) {
			SetTarget("MM_Main");
		}
		
		// Bit 32 of "Tutorials" records that the welcome was accepted; until welcomeOkay sets it,
		// the main menu turns into the welcome dialog.
		if (screen == Screens.mainMenu && (PlayerPrefs.GetInt("Tutorials", 0) & 32) == 0) {
			screen = Screens.welcome;
		}
		
		if (cameraTarget) {
			Camera.main.transform.position = Vector3.MoveTowards(Camera.main.transform.position, cameraTarget.transform.position, cameraSpeed * Time.deltaTime);
			Camera.main.transform.rotation = Quaternion.RotateTowards(Camera.main.transform.rotation, cameraTarget.transform.rotation, cameraTurnSpeed * Time.deltaTime);
		}
		
		// The fade-in stops while quitting, so Quit's half volume stays in place.
		if (!quitting && AudioListener.volume < 1f) {
			AudioListener.volume = Mathf.MoveTowards(AudioListener.volume, 1f, Time.deltaTime);
		}
		
		// Retry loop for an ad that was not ready: showAd is tried each frame until it succeeds
		// (which clears adWait) or the 3 s deadline passes and the race loads without one.
		if (screen == Screens.loading && pendingLevel > 0 && adWait > 0f) {
			if (Time.time > adWait) {
				loadRaceNow();
			} else {
				showAd();
			}
		}
	}
	
	void OnGUI()
	{
		GUI.skin = skin;
		
		float scale = CalcScale();
		// The matrix is only set when scaling is needed; the area is then sized in scaled units,
		// e.g. 1920/1.8 ≈ 1067 by 1080/1.8 = 600.
		if (Mathf.Abs(scale - 1f) > 0.001f) {
			GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
		}
		scaledWidth = Screen.width / scale;
		scaledHeight = Screen.height / scale;

		GUILayout.BeginArea(new Rect(0f, 0f, scaledWidth, scaledHeight));
		switch (screen) {
		case Screens.mainMenu:
			mainMenu();
			break;
		case Screens.options:
			optionsMenu();
			break;
		case Screens.carSelect:
			carMenu();
			break;
		case Screens.trackSelect:
			trackMenu();
			break;
		case Screens.enduranceIntro:
			yesNo(StringTags.INTRO_ENDURANCE, StringTags.CONTINUE, StringTags.CANCEL, newEnduranceRace);
			break;
		case Screens.enduranceContinue:
			// The restart button asks for confirmation first, and that dialog's cancel returns
			// here.
			yesNo(StringTags.ENDURANCE_CONTINUE, StringTags.CONTINUE, StringTags.RESTART, continueEnduranceRace, delegate() {
				screen = Screens.enduranceRestartConfirm;
			});
			break;
		case Screens.enduranceRestartConfirm:
			yesNo(StringTags.ENDURANCE_RESTART, StringTags.RESTART, StringTags.CANCEL, newEnduranceRace, delegate() {
				screen = Screens.enduranceContinue;
			});
			break;
		case Screens.credits:
			creditsScreen();
			break;
		case Screens.loading:
			loadScreen();
			break;
		case Screens.welcome:
			// No noAction is passed, so only the OK button appears.
			yesNo(StringTags.TUTORIAL_MAIN, StringTags.OK, StringTags.CANCEL, welcomeOkay);
			break;
		case Screens.socialSignIn:
			socialSignIn();
			break;
		case Screens.socialSignOut:
			yesNo(StringTags.SOCIAL_SIGN_OUT, StringTags.BUTTON_SIGN_OUT, StringTags.CANCEL, socialDisconnect, delegate() {
				screen = Screens.mainMenu;
			});
			break;
		case Screens.socialWait:
			socialWait();
			break;
		case Screens.socialError:
			// Only the OK button is shown here, and it goes back to the main menu.
			yesNo(StringTags.SOCIAL_ERROR, StringTags.OK, StringTags.CANCEL, delegate() {
				screen = Screens.mainMenu;
			});
			break;
		case Screens.reviewPrompt:
			yesNo(StringTags.REVIEW_TEXT, StringTags.REVIEW_BUTTON, StringTags.CANCEL, openInStore, delegate() {
				screen = Screens.mainMenu;
			});
			break;
		case Screens.startupError:
			startupError();
			break;
		}
		GUILayout.EndArea();
	}
	
	private void mainMenu()
	{
		// Below 400 scaled units high, the four mode buttons are laid out as two rows of two.
		bool narrow = scaledHeight < 400f;
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical("Box");
		GUILayout.Label(StringTable.Get(StringTags.GAME_TITLE_A), "Title");
		GUILayout.Label(StringTable.Get(StringTags.GAME_TITLE_B), "Title");
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		if (narrow) {
			GUILayout.BeginHorizontal();
		}
		if (GUILayout.Button(StringTable.Get(StringTags.MODE_TIME_TRIAL), buttonOptions)) {
			mode = RaceModes.TimeTrial;
			screen = Screens.trackSelect;
		}
		if (GUILayout.Button(StringTable.Get(StringTags.MODE_QUICK_RACE), buttonOptions)) {
			mode = RaceModes.Quick;
			screen = Screens.trackSelect;
		}
		if (narrow) {
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
		}
		if (GUILayout.Button(StringTable.Get(StringTags.MODE_ENDURANCE_RACE), buttonOptions)) {
			// Endurance always uses the first track in daytime; a saved race, if one exists,
			// decides whether to offer continue or intro.
			timeOfDay = 0;
			track = 0;
			loadedRace = RaceSerializer.LoadRace();
			if (loadedRace != null) {
				screen = Screens.enduranceContinue;
			} else {
				screen = Screens.enduranceIntro;
			}
		}
		if (GUILayout.Button(StringTable.Get(StringTags.OPTIONS), buttonOptions)) {
			openOptions();
		}
		if (narrow) {
			GUILayout.EndHorizontal();
		}
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(StringTags.LEGAL_TEXT), "Legal");
		// Ends the full-screen area OnGUI opened so a side strip can be drawn; the area opened
		// below is the one OnGUI's final EndArea closes.
		GUILayout.EndArea();
		
		// social buttons on left side
		GUILayout.BeginArea(new Rect(6f, 6f, 68f, scaledHeight - 12f));
		// delay showing the buttons a bit, then quickly after a leaderboard is shown or closed
		if (Time.time > socialShowTime) {
			if (SocialManager.social) {
				if (GUILayout.Button(googlePlayIcon, "Icon Button")) {
					screen = Screens.socialSignOut;
				}
				if (GUILayout.Button(leaderboardIcon, "Icon Button")) {
					Social.ShowLeaderboardUI();
					// Pushing socialShowTime forward hides these buttons for 2.5 s, so they cannot
					// be pressed again while the overlay opens or closes.
					socialShowTime = Time.time + SOCIAL_SHOW_DELAY;
				}
				if (GUILayout.Button(achievementIcon, "Icon Button")) {
					Social.ShowAchievementsUI();
					socialShowTime = Time.time + SOCIAL_SHOW_DELAY;
				}
			} else {
				// same button to sign in
				if (GUILayout.Button(googlePlayDisabledIcon, "Icon Button")) {
					screen = Screens.socialSignIn;
				}
			}
		}
		GUILayout.EndArea();
	}
	
	private void optionsMenu()
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.BeginVertical(StringTable.Get(StringTags.LOD), "Window");
		GUILayout.BeginHorizontal();
		GUILayout.Label(newLOD.ToString(), GUILayout.MaxWidth(36f));
		// Rounding snaps the slider to whole levels from 0 to 5.
		newLOD = Mathf.RoundToInt(GUILayout.HorizontalSlider(newLOD, 0f, 5f, GUILayout.MinWidth(256f)));
		if (GUILayout.Button(StringTable.Get(StringTags.OPT_DEFAULT), buttonOptions)) {
			newLOD = LODManager.Calculate();
		}
		GUILayout.EndHorizontal();
		if (LODManager.NativeWidth > LODManager.WidthLimit) {
			// The toggle shows the opposite of newLimitRes, so checked means unlimited. It only
			// appears when the native width is above the limit.
			newLimitRes = !GUILayout.Toggle(!newLimitRes, StringTable.Get(StringTags.LOD_RES_UNLIMITED));
		}
		string text;
		if (LODManager.WouldNeedRestart(newLOD)) {
			text = StringTable.Get(StringTags.LOD_RESTART);
		} else {
			text = StringTable.Get(StringTags.LOD_INSTRUCTIONS); 
		}
		GUILayout.Label(text, GUILayout.MaxWidth(640f));
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(StringTable.Get(StringTags.TILT), "Window");
		newStyle = GUILayout.SelectionGrid(newStyle, new string[]{
				StringTable.Get(StringTags.CONTROL_TILT),
				StringTable.Get(StringTags.CONTROL_STEER_LEFT),
				StringTable.Get(StringTags.CONTROL_STEER_RIGHT)
			}, 3, buttonOptions);
		if (newStyle == 0) {
			GUILayout.BeginHorizontal();
			GUILayout.Label(newTilt.ToString("F1"), GUILayout.MaxWidth(36f));
			newTilt = GUILayout.HorizontalSlider(newTilt, 0.5f, 2f, GUILayout.MinWidth(256f));
			// Keeps one decimal place, e.g. 1.37 → 13.7 → 14 → 1.4, matching the F1 label.
			newTilt = Mathf.Round(newTilt * 10f) / 10f;
			if (GUILayout.Button(StringTable.Get(StringTags.OPT_DEFAULT), buttonOptions)) {
				newTilt = DefaultTilt;
			}
			GUILayout.EndHorizontal();
			if (scaledHeight >= 420f) {
				GUILayout.Label(StringTable.Get(StringTags.TILT_INSTRUCTIONS), GUILayout.MaxWidth(640f));
			}
		}
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		// Credits returns to options without calling openOptions, so unsaved edits here are kept.
		if (GUILayout.Button(StringTable.Get(StringTags.CREDITS), buttonOptions)) {
			screen = Screens.credits;
		}
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		// Discards the edits by reloading the working copies from LODManager and prefs.
		if (GUILayout.Button(StringTable.Get(StringTags.CANCEL), buttonOptions)) {
			newLOD = LODManager.LOD;
			newLimitRes = LODManager.LimitRes;
			newTilt = PlayerPrefs.GetFloat(TiltPrefsKey, DefaultTilt);
			newStyle = PlayerPrefs.GetInt(ControlStyleKey, 0);
			screen = Screens.mainMenu;
		}
		if (GUILayout.Button(StringTable.Get(StringTags.OK), buttonOptions)) {
			screen = Screens.mainMenu;
			bool save = false;
			// Only changed values are written, and PlayerPrefs.Save runs at most once.
			if (newTilt != PlayerPrefs.GetFloat(TiltPrefsKey, DefaultTilt)) {
				PlayerPrefs.SetFloat(TiltPrefsKey, newTilt);
				save = true;
			}
			if (newStyle != PlayerPrefs.GetInt(ControlStyleKey, 0)) {
				PlayerPrefs.SetInt(ControlStyleKey, newStyle);
				save = true;
			}
			if (save) {
				PlayerPrefs.Save();
			}
			if (LODManager.LimitRes != newLimitRes) {
				LODManager.ApplyAndSaveResLimit(newLimitRes);
			}
			// A new LOD reloads scene 0. This runs last so the other settings are already stored.
			if (LODManager.LOD != newLOD) {
				LODManager.LOD = newLOD;
				Application.LoadLevel(0);
			}
		}
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	private void carMenu()
	{
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(StringTags.SELECT_CAR), "Box");
		GUILayout.FlexibleSpace();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		if (GUILayout.Button(StringTable.Get(StringTags.PREVIOUS), buttonOptions)) {
			// Liveries wrap around 0 to 3: previous from 0 gives 3, next from 3 gives (3+1)%4 = 0.
			livery--;
			if (livery < 0) {
				livery = 3;
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.FlexibleSpace();
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(StringTable.Get(StringTags.NEXT), buttonOptions)) {
			livery = (livery + 1) % 4;
		}
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(StringTable.Get(StringTags.CANCEL), buttonOptions)) {
			// Endurance skips track select, so cancelling goes straight back to the main menu.
			if (mode == RaceModes.TwentyFour) {
				screen = Screens.mainMenu;
			} else {
				screen = Screens.trackSelect;
			}
		}
		if (GUILayout.Button(StringTable.Get(StringTags.RACE), buttonOptions)) {
			Race.mode = mode;
			Race.playerLivery = livery;
			Race.timeOfDay = timeOfDay;
			// Clearing saved makes this a new race, not a resumed endurance save.
			Race.saved = null;
			// Level indices are offset by one: track 0 to 2 loads level 1 to 3.
			loadRace(track + 1);
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
	
	private void trackMenu()
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.BeginVertical(StringTable.Get(StringTags.TIME_OF_DAY), "Window");
		timeOfDay = GUILayout.SelectionGrid(timeOfDay, new string[]{
				StringTable.Get(StringTags.TOD_DAY),
				StringTable.Get(StringTags.TOD_TWILIGHT),
				StringTable.Get(StringTags.TOD_NIGHT)
			}, 3, buttonOptions);
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(StringTable.Get(StringTags.TRACK), "Window");
		track = GUILayout.SelectionGrid(track, new string[]{
				StringTable.Get(StringTags.TRACK_1),
				StringTable.Get(StringTags.TRACK_2),
				StringTable.Get(StringTags.TRACK_3)
			}, 1, GUILayout.MinHeight(144f));
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		if (GUILayout.Button(StringTable.Get(StringTags.CANCEL), buttonOptions)) {
			screen = Screens.mainMenu;
		}
		if (GUILayout.Button(StringTable.Get(StringTags.OK), buttonOptions)) {
			screen = Screens.carSelect;
		}
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	private void yesNo(StringTags message, StringTags yes, StringTags no, yesNoAction yesAction, yesNoAction noAction = null)
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical("Box", GUILayout.MaxWidth(640f));
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(message), GUILayout.MaxWidth(640f));
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(StringTable.Get(yes), buttonOptions)) {
			yesAction();
		}
		// With a null noAction the second button is not drawn at all.
		if (noAction != null && GUILayout.Button(StringTable.Get(no), buttonOptions)) {
			noAction();
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	private void creditsScreen()
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical("Box", GUILayout.MaxWidth(640f));
		GUILayout.FlexibleSpace();
		creditsScroll = GUILayout.BeginScrollView(creditsScroll);
		GUILayout.Label(StringTable.Get(StringTags.CREDITS_TEXT), "Credits", GUILayout.MaxWidth(640f));
		GUILayout.EndScrollView();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(StringTable.Get(StringTags.OK), buttonOptions)) {
			screen = Screens.options;
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	private void loadScreen()
	{
		GUILayout.BeginHorizontal("Box");
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		// The same screen is used while a race loads and while Quit waits, with the text chosen by
		// quitting.
		StringTags text = (quitting ? StringTags.QUITTING : StringTags.LOADING);
		GUILayout.Label(StringTable.Get(text), "Bold");
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
	
	private void socialWait()
	{
		GUILayout.BeginHorizontal("Box");
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(StringTags.SOCIAL_WAIT), "Bold");
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
	
	private void socialSignIn()
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical("Box", GUILayout.MaxWidth(640f));
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(StringTags.SOCIAL_SIGN_IN), GUILayout.MaxWidth(640f));
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		// A string converts implicitly to a GUIStyle looked up in the current skin.
		GUIStyle style = "G+ Button Large";
		if (GUILayout.Button(StringTable.Get(StringTags.BUTTON_SIGN_IN), style)) {
			socialConnect();
		}
		if (GUILayout.Button(StringTable.Get(StringTags.CANCEL), buttonOptions)) {
			socialCancel();
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	private void startupError()
	{
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical("Box");
		GUILayout.FlexibleSpace();
		GUILayout.Label(StringTable.Get(StringTags.ERROR_FATAL));
		GUILayout.FlexibleSpace();
		if (GUILayout.Button(StringTable.Get(StringTags.OK), buttonOptions)) {
			// Run as a coroutine so the quitting screen can draw while saves finish.
			StartCoroutine(Quit());
		}
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
	}
	
	void openOptions()
	{
		// Fills the working copies from current settings each time options open, so earlier
		// cancelled edits never carry over.
		newLOD = LODManager.LOD;
		newLimitRes = LODManager.LimitRes;
		newTilt = PlayerPrefs.GetFloat(TiltPrefsKey, DefaultTilt);
		newStyle = PlayerPrefs.GetInt(ControlStyleKey, 0);
		screen = Screens.options;
	}
	
	void newEnduranceRace()
	{
		// Only the menu's mode is set here; Race.mode is assigned when the race button on car
		// select is pressed.
		mode = RaceModes.TwentyFour;
		Race.saved = null;
		Race.playerLivery = 0;
		Race.timeOfDay = 0;
		screen = Screens.carSelect;
	}
	
	void continueEnduranceRace()
	{
		Race.mode = RaceModes.TwentyFour;
		// The saved race supplies the livery and is passed on through Race.saved.
		Race.playerLivery = loadedRace.playerLivery;
		Race.timeOfDay = 0;
		Race.saved = loadedRace;
		//NOTE: skipping track select
		loadRace(1);
	}
	
	void SetTarget(string tag)
	{
		// A missing tag leaves the current target and speeds unchanged.
		GameObject target = GameObject.FindGameObjectWithTag(tag);
		if (target) {
			// SetTarget runs every frame. Speeds are recomputed only when the target's pose
			// differs, otherwise they would shrink as the camera closed in.
			if (!cameraTarget || cameraTarget.position != target.transform.position || cameraTarget.rotation != target.transform.rotation) {
				cameraTarget = target.transform;
				float dist = Vector3.Distance(Camera.main.transform.position, cameraTarget.transform.position);
				if (dist > 0.01f) {
					// The speed is chosen so the move takes cameraTime, e.g. 10 units at 0.5 s
					// gives 20 units per second; gaps under 0.01 keep the previous speed.
					cameraSpeed = dist / cameraTime;
				}
				dist = Quaternion.Angle(Camera.main.transform.rotation, cameraTarget.transform.rotation);
				if (dist > 0.01f) {
					cameraTurnSpeed = dist / cameraTime;
				}
			}
		}
	}
	
	void welcomeOkay()
	{
		screen = Screens.mainMenu;
		// Sets bit 32 while keeping other tutorial bits, which stops Update from reopening the
		// welcome.
		PlayerPrefs.SetInt("Tutorials", PlayerPrefs.GetInt("Tutorials", 0) | 32);
	}
	
	IEnumerator Quit()
	{
		quitting = true;
		screen = Screens.loading;

		// set AudioListener to half volume when quitting
		AudioListener.volume = 0.5f;
		
		// give Unity one full frame to refresh before we start waiting for saving to complete
		yield return null;
		
		// wait for saving to end
		while (RaceSerializer.IsSaving()) {
			// Sleep(0) gives up the thread's time slice; the yield lets a frame pass before saving
			// is checked again.
			System.Threading.Thread.Sleep(0);
			yield return null;
		}
		
		// good to go!
		Application.Quit();
	}

	void socialConnect() {
		SocialManager.socialConnect();
		// Update leaves the wait screen after 20 s, even if SocialManager still reports
		// connecting.
		socialConnectTimeout = Time.time + SOCIAL_CONNECT_TIMEOUT;
		screen = Screens.socialWait;
	}

	void socialDisconnect() {
		SocialManager.socialDisconnect();
		screen = Screens.mainMenu;
	}
	
	void socialCancel() {
		SocialManager.socialCancel();
		screen = Screens.mainMenu;
	}

	void loadRace(int level) {
		// Clears any old retry so Update only acts on the decision made here.
		adWait = -9999f;
		screen = Screens.loading;
		pendingLevel = level;
		// Ads are at least 195 unscaled seconds apart; otherwise the level loads at once. Unscaled
		// time is used because timeScale is 0 while an ad plays.
		if (Time.unscaledTime - lastAd > 195f) {
			if (!showAd()) {
				// give it some time to finish loading
				adWait = Time.time + 3f;
			}
		} else {
			loadRaceNow();
		}
	}
	
	bool showAd() {
		if (Advertisement.isReady()) {
			// Gameplay time and sound stop while the ad shows; the ad's result callback loads the
			// level, whatever the result.
			Time.timeScale = 0f;
			AudioListener.volume = 0f;
			var options = new ShowOptions();
			options.pause = true;
			options.resultCallback = loadRaceNow;
			Advertisement.Show(null, options);
			lastAd = Time.unscaledTime;
			// Clearing adWait stops Update's retry loop once an ad has started.
			adWait = -9999f;
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// The default argument lets the same method be the ad result callback and a direct call.
	/// </summary>
	void loadRaceNow(ShowResult result = ShowResult.Finished) {
		if (pendingLevel > 0) {
			Time.timeScale = 0f;
			Application.LoadLevel(pendingLevel);
			// pendingLevel is reset after loading, so a later call with nothing pending logs an
			// error and returns to the main menu with time running again.
			pendingLevel = -1;
		} else {
			Debug.LogError("No pending level set");
			Time.timeScale = 1f;
			screen = Screens.mainMenu;
		}
	}
	
	void openInStore() {
		Application.OpenURL("market://details?id=com.fenvovel.twentyfourlite");
		screen = Screens.mainMenu;
		// Counts the store visit as an ad, delaying the next ad by the 195 s interval.
		lastAd = Time.unscaledTime;
	}
}
