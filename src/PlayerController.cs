using UnityEngine;

// Player car controller.
public class PlayerController : MonoBehaviour {
    // Time since the last waypoint before checking for driving the wrong way.
    private const float WRONG_WAY_TIME = 5;

    /// <summary>
    /// Degrees of tilt for full steering, before the sensitivity preference divides it. A
    /// preference of 2 gives full lock at 10 degrees.
    /// </summary>
    private const float TILT_MAX = 20;

    // Is player driving the wrong way?
    public bool wrongWay { get; private set; }

    // Is tilt steering enabled?
    public bool tilt {
        get {
            // Tilt steering takes over whenever either on-screen steering button is missing.
            return !(leftUI && rightUI);
        }
    }

    private Car car;
    private RectTransform acceleratorUI, brakeUI, leftUI, rightUI;
    private float tiltMax = TILT_MAX;

    // Get reference to game objects.
    void Start() {
        car = GetComponent<Car>();

        GameObject go = GameObject.FindWithTag("HUD");
        if (go) {
            HUD hud = go.GetComponent<HUD>();
            if (hud) {
                acceleratorUI = hud.acceleratorUI.rectTransform;
                brakeUI = hud.brakeUI.rectTransform;
                if (hud.steeringLeftUI) {
                    leftUI = hud.steeringLeftUI.rectTransform;
                }
                if (hud.steeringRightUI) {
                    rightUI = hud.steeringRightUI.rectTransform;
                }
            }
        }

        tiltMax = TILT_MAX / PlayerPrefs.GetFloat(MainMenu.TiltPrefsKey, MainMenu.DefaultTilt);
    }

    // Check for touch screen input.
    void FixedUpdate() {
        float accel = 0, brake = 0, steer = 0, speed = car.speed;

        if (acceleratorUI && brakeUI) {
            // Check for touches.
            bool accelTouch = false, brakeTouch = false;
            // Each touch counts only for the first button it hits, in the order left, right,
            // brake, accelerator, so overlapping rects favour steering. With touches on both
            // steering buttons, the later touch's direction wins.
            for (int i = 0; i < Input.touchCount; i++) {
                Touch t = Input.GetTouch(i);
                if (leftUI && RectTransformUtility.RectangleContainsScreenPoint(leftUI, t.position, null)) {
                    steer = -1;
                } else if (rightUI && RectTransformUtility.RectangleContainsScreenPoint(rightUI, t.position, null)) {
                    steer = 1;
                } else if (RectTransformUtility.RectangleContainsScreenPoint(brakeUI, t.position, null)) {
                    brakeTouch = true;
                } else if (RectTransformUtility.RectangleContainsScreenPoint(acceleratorUI, t.position, null)) {
                    accelTouch = true;
                }
            }

            // An accelerate touch is an accelerate forward if we're going slowly forward, or
            // reverse if we're going backwards.
            if (accelTouch) {
                if (speed >= 0) {
                    accel = 1;
                } else {
                    brake = 1;
                }
            }

            // An brake touch is an brake backward if we're going slowly backwards, or
            // brake forward if we're going forwards.
            if (brakeTouch) {
                // With both pedals held at a standstill, this overwrites accel = 1 with -1, so the
                // car reverses.
                if (speed <= 0) {
                    accel = -1;
                } else {
                    brake = 1;
                }
            }
        }

        // If tilt steering and touchscreen steering is off (because the Left/Right buttons
        // are turned off), check iPhone or android tilt steering.
        if (tilt && (Input.acceleration != Vector3.zero)) {
            // Tilt replaces any touch steering, while a zero reading leaves touch steering in
            // place. With tiltMax 20, a 10 degree tilt gives steer 0.5.
            steer = Mathf.Atan2(Input.acceleration.x, -Input.acceleration.y) * Mathf.Rad2Deg;
            steer = Mathf.Clamp(steer / tiltMax, -1, 1);
        }

        car.SetInput(accel, brake, steer);
    }


    void Update() {
        // Handle tutorial notifications.
        if (!car.inPit) {
            // If this is an endurance race, check for critical issues.
            if (Race.enduranceRules) {
                // Bits of the saved "Tutorials" value mark tips already shown: 1 damage, 2 fuel, 4
                // tires, 8 critical. Because it is kept in PlayerPrefs, each tip shows only once
                // across races.
                int tutorials = PlayerPrefs.GetInt("Tutorials", 0);
                if ((tutorials & 8) == 0) {
                    // Critical means over 0.75 damage or under 0.01 fuel remaining.
                    if (car.damage > 0.75f || car.fuelRemaining < Car.CAR_CRITICAL_FUEL) {
                        Race.race.Notify(StringTags.TUTORIAL_CRITICAL, PauseModes.Resuming);
                        tutorials |= 8;
                    }
                }

                // At a PitDecide waypoint, at most one tip fires per frame, checked in the order
                // damage, fuel, tires.
                if (car.waypoint.CompareTag("PitDecide")) {
                    if (car.damage > 0.30f && (tutorials & 1) == 0) {
                        Race.race.Notify(StringTags.TUTORIAL_DAMAGE, PauseModes.Resuming);
                        tutorials |= 1;
                    } else if (car.fuelRemaining * Race.race.baseFuelWindow < 3 && (tutorials & 2) == 0) {
                        Race.race.Notify(StringTags.TUTORIAL_FUEL, PauseModes.Resuming);
                        tutorials |= 2;
                    } else if (car.tireCondition < 0.4f && (tutorials & 4) == 0) {
                        Race.race.Notify(StringTags.TUTORIAL_TIRES, PauseModes.Resuming);
                        tutorials |= 4;
                    }
                }

                PlayerPrefs.SetInt("Tutorials", tutorials);
            }
        }
    }

    // Check whether the player is driving the wrong way.
    void LateUpdate() {
        // If we have been flagged as driving the wrong way,
        // use a looser threshold until we are driving the correct direction.
        bool wasWrongWay = wrongWay;
        wrongWay = false;

        if (!car.inPit) {
            // Player has been driving for a few seconds since the last waypoint - are they
            // going the wrong way?
            int lastWaypointIndex = car.waypointIndex - 1;
            if (lastWaypointIndex < 0) {
                lastWaypointIndex = Race.race.waypointCount;
            }
            // No check runs until 5 seconds after the time recorded for the previous waypoint.
            if (Time.time - car.waypointTimes[lastWaypointIndex] > WRONG_WAY_TIME) {
                // If we were wrong way, widen the rotation threshold to allow some slop, so
                // we don't flicker back and forth between OK and Wrong at the entrance.
                float wrongWayThreshold = (wasWrongWay ? 90 : 120);
                // To be flagged, the heading must be over 120 degrees off the direction to the
                // next waypoint. Once flagged, the flag clears only below 90, so 100 degrees keeps
                // an existing flag but does not raise a new one.
                if (Vector3.Angle(transform.forward, car.waypoint.transform.position - transform.position) > wrongWayThreshold) {
                    wrongWay = true;
                }
            }
        }
    }
}
