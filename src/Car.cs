/*
 * Drives one race car in Unity: Update runs flip and stuck recovery, waypoint timing, engine and
 * tire audio, smoke, brake lights and the blob shadow, while FixedUpdate turns smoothed inputs
 * into wheel steer, motor and brake torque, downforce and, under endurance rules, tire and fuel
 * wear. Controllers pass raw input through SetInput, and the physics step reads only the smoothed
 * current values. OnCollisionStay records the strongest recent impact, and FixedUpdate turns it
 * into damage once contact has stopped. Pit road triggers switch the car into a kinematic pit
 * sequence that UpdatePit runs in place of driving. EnterZone and UpdateWaypoint feed lap and
 * split times into the shared Race object, and Load rebuilds all of this state from a saved
 * CarProxy.
 */
using UnityEngine;
using System.Collections.Generic;


/// <summary>
/// Awake reads Race.race, so that object must already exist when a car wakes.
/// </summary>
public class Car : MonoBehaviour
{
	// Movement parameters
	public float maxSpeed = 100.0f;
	/// <summary>
	/// Motor torque at standstill; FixedUpdate blends it toward minTorque as speed approaches
	/// maxSpeed.
	/// </summary>
	public float torque = 100.0f;
	public float minTorque = 15.0f;
	/// <summary>
	/// Damage or an empty tank pulls available torque toward this value, and only when torque is
	/// above it.
	/// </summary>
	public float criticalTorque = 17.0f;
	/// <summary>
	/// Scaled each physics step by currentBrake and by tire condition.
	/// </summary>
	public float brakeTorque = 200.0f;
	/// <summary>
	/// Applied as a downward acceleration scaled by the square of the speed fraction, so half speed
	/// gives a quarter of this value.
	/// </summary>
	public float downforce = 5.0f;
	/// <summary>
	/// Steering angle in degrees at STEERING_LOW_SPEED_CUTOFF; AvailSteer shrinks it toward
	/// STEERING_MIN of itself at maxSpeed.
	/// </summary>
	public float maxSteer = 10.0f;
	/// <summary>
	/// Drives engine sound only; no gear ratio touches the wheel torque.
	/// </summary>
	public int gears = 6;

	// Timeouts for Hill of Doom
	public const float FLIP_DELAY = 5.0f;
	/// <summary>
	/// Seconds spent near standstill before a reset; at half of this a push-free force can apply.
	/// </summary>
	public const float STUCK_DELAY = 8.0f;

	// Steering parameters
	public const float STEERING_MIN = 0.15f;
	public const float STEERING_LOW_SPEED_CUTOFF = 5.56f;	// 20 km/h
	/// <summary>
	/// Steering angle at a standstill, blended down to maxSteer by the time speed reaches the
	/// cutoff.
	/// </summary>
	public const float STEERING_LOW_SPEED_AMOUNT = 45.0f;
	/// <summary>
	/// Rate per second at which currentSteering follows the input; Start doubles or halves it when
	/// a PlayerController is present.
	/// </summary>
	private float steeringSpeed = STEERING_SPEED;
	/// <summary>
	/// Multiplies torque while reversing and scales reverse engine pitch.
	/// </summary>
	public const float REVERSE_TORQUE = 0.33f;

	// Steering effects
	public const float OVERSTEER_THRESHOLD = 0.25f;
	/// <summary>
	/// Minimum yaw rate in radians per second before throttle oversteer can build.
	/// </summary>
	public const float OVERSTEER_MIN_ANGULAR = 0.3f;
	/// <summary>
	/// Angle in degrees put on driven, non-steering wheels opposite to the oversteer value.
	/// </summary>
	public const float OVERSTEER_MAX = 33.0f;
	public const float OVERSTEER_RATE = 6.0f;
	/// <summary>
	/// Below this speed, throttle alone produces tire sound and smoke as a burnout.
	/// </summary>
	public const float BURNOUT_MAX = 5.0f;
	/// <summary>
	/// Largest fraction by which braking understeer cuts the front steering angle; it also
	/// normalizes the tire volume.
	/// </summary>
	public const float UNDERSTEER_EFFECT = 0.5f;
	/// <summary>
	/// Per-second rate, further scaled by the tire-dependent understeer output, at which understeer
	/// approaches its target.
	/// </summary>
	public const float UNDERSTEER_RATE = 6.0f;

	// Car input/control
	public const float STEERING_SPEED = 9.0f;
	public const float STEERING_TILT_MULTIPLIER = 2.0f;
	/// <summary>
	/// With a rate of 4 per second, throttle and brake take 0.25 s to travel from 0 to 1.
	/// </summary>
	public const float THROTTLE_SPEED = 4.0f;
	public const float BRAKE_SPEED = 4.0f;

	// Collision duration
	public const float COLLISION_DURATION = 0.25f;

	// Collision damage
	public const float DAMAGE_FACTOR = 0.067f;

	// Damage repair rate
	public const float REPAIR_RATE = 40.0f;

	// Tire wear
	public const float TIRE_WEAR_THROTTLE = 1.0f;
	/// <summary>
	/// Braking distance wears tires twice as fast as throttle distance.
	/// </summary>
	public const float TIRE_WEAR_BRAKE = 2.0f;
	/// <summary>
	/// The four dropoff values apply at a tire condition of 0 and are blended toward 1 as condition
	/// rises, so fully worn tires give a 1.33x understeer output, a 1.75x oversteer speed window,
	/// 0.9x brake torque and 0.95x motor torque.
	/// </summary>
	public const float TIRE_DROPOFF_UNDERSTEER = 1.33f;
	public const float TIRE_DROPOFF_OVERSTEER = 1.75f;
	public const float TIRE_DROPOFF_BRAKING = 0.9f;
	public const float TIRE_DROPOFF_TORQUE = 0.95f;

	// Critical fuel
	public const float CAR_CRITICAL_FUEL = 0.01f;

	// Pit stop time
	public const float PIT_STOP_REFUEL_TIME = 24.0f;
	/// <summary>
	/// Tire changes take this fixed time, whatever the tires' condition.
	/// </summary>
	public const float PIT_STOP_TIRES_TIME = 21.0f;

	// Gravity
	private const float GRAVITY_EXTRA = 2.0f;

	// Number of wheels
	private const int NUM_WHEELS = 4;

	// Center of mass, used to lower the center of mass artificially
	public Transform centerOfMass;

	// Audio clips
	public AudioClip clipEngine;
	/// <summary>
	/// Played only for the player car, and only when assigned.
	/// </summary>
	public AudioClip clipEngineSecondary;
	public AudioClip clipTires;
	public AudioClip clipCollisionLarge;
	public AudioClip clipCollisionSmall;

	// Particle system
	public ParticleSystem smoke;
	/// <summary>
	/// Holds one emitter per wheel, or a single emitter at the rear, depending on Start's
	/// level-of-detail choice.
	/// </summary>
	private ParticleSystem[] smokers;

	// Material property for brake lights
	private int brakeProperty;

	// Renderers for livery
	private MeshRenderer[] meshes;

	// We need the car's total extents for physics purposes
	public Vector3 extents { get; private set; }

	// Liveries
	public Material[] liveries;

	// Blob shadow
	private Transform blobShadow;
	/// <summary>
	/// Local position of the projector captured in Start and reapplied every frame to follow the
	/// car.
	/// </summary>
	private Vector3 blobOffset;

	// Race status
	public int zone { get; private set; }
	/// <summary>
	/// Starts at -1, so the first crossing of zone 0 makes it 0 and starts the first timed lap.
	/// </summary>
	public int lap { get; private set; }
	/// <summary>
	/// Absolute Time.time at which each waypoint was passed this lap; the extra final slot holds
	/// the time the lap began.
	/// </summary>
	public float[] waypointTimes { get; private set; }
	/// <summary>
	/// Infinity until a lap has been completed, so the first finished lap always becomes the best.
	/// </summary>
	public float bestLap { get; private set; }
	public float lastLap { get; private set; }
	public float lapStart { get; private set; }
	public AIPoint waypoint { get; private set; }
	/// <summary>
	/// Equal to waypointCount while no further waypoint is timed this lap, which keeps
	/// UpdateWaypoint idle.
	/// </summary>
	public int waypointIndex { get; private set; }
	/// <summary>
	/// Written by other code; nothing in this class reads it.
	/// </summary>
	public int position { get; set; }
	public bool doneRace { get; set; }

	// Input and driving status
	public float inputThrottle { get; private set; }
	/// <summary>
	/// Raw input values; the current values below are their rate-limited versions, which the
	/// physics uses.
	/// </summary>
	public float inputBrake { get; private set; }
	public float inputSteering { get; private set; }
	public float currentThrottle { get; private set; }
	public float currentBrake { get; private set; }
	public float currentSteering { get; private set; }
	/// <summary>
	/// Signed and following steering direction; FixedUpdate moves it toward a target at
	/// OVERSTEER_RATE per second.
	/// </summary>
	public float oversteer { get; private set; }
	public float understeer { get; private set; }
	/// <summary>
	/// Forward component of velocity in local space, negative while reversing and zeroed below the
	/// physics sleep velocity.
	/// </summary>
	public float speed { get; private set; }

	// Wheel list
	public Wheel[] wheels { get; private set; }

	// Endurance
	public float damage { get; private set; }
	/// <summary>
	/// Tire condition and fuel run from 1 when fresh down to 0, and the pit stop restores them.
	/// </summary>
	public float tireCondition { get; private set; }
	public float fuelRemaining { get; private set; }
	/// <summary>
	/// The lap number at the last tire change or refuel; Awake sets both to -1.
	/// </summary>
	public int lastTires { get; private set; }
	public int lastFuel { get; private set; }
	public float flipTimer { get; private set; }
	public float stuckTimer { get; private set; }
	/// <summary>
	/// Refreshed on every physics step that has contact, so it marks the end of the latest contact.
	/// </summary>
	public float lastCollisionTime { get; private set; }
	/// <summary>
	/// Largest impact strength in the current contact episode; 0 means no impact is waiting to be
	/// turned into damage.
	/// </summary>
	public float lastCollisionMagnitude { get; private set; }
	/// <summary>
	/// Set by OnCollisionStay from the contact normal's direction in both cars' frames; while
	/// either flag holds, FixedUpdate limits throttle and adds downforce.
	/// </summary>
	public bool rearEnder { get; private set; }
	public bool rearEnded { get; private set; }
	/// <summary>
	/// Reset to true at each lap start and cleared whenever a contact raises the pending impact
	/// strength.
	/// </summary>
	public bool cleanLap { get; private set; }

	// Pit stops
	public enum PitStatus
	{
		OnTrack,
		EnteringPit,
		Fuel,
		Tires,
		Repair,
		ExitingPit
	}
	/// <summary>
	/// UpdatePit advances EnteringPit, Fuel, Tires, Repair and ExitingPit in that order; ExitPit
	/// returns the car to OnTrack.
	/// </summary>
	public PitStatus pitStatus { get; private set; }
	public bool inPit { get { return pitStatus != PitStatus.OnTrack; } }
	/// <summary>
	/// Seconds of pit work still left for each stage.
	/// </summary>
	public float fuelDuration { get; private set; }
	public float tiresDuration { get; private set; }
	public float repairDuration { get; private set; }
	/// <summary>
	/// EnterPit sets these choices; the public setters let other code change them before the work
	/// stage reads them.
	/// </summary>
	public bool doFuel { get; set; }
	public bool doTires { get; set; }
	public bool doRepair { get; set; }
	/// <summary>
	/// AIPoint under the PitRoad object whose name matches this car's; when null, EnterPit does
	/// nothing.
	/// </summary>
	public AIPoint pitStart { get; private set; }
	/// <summary>
	/// The point the car is moving toward along the pit road.
	/// </summary>
	public AIPoint pitPoint { get; private set; }

	// Audio
	private AudioSource sourceEngine;
	/// <summary>
	/// All four sources are created in Start; the secondary one can stay null.
	/// </summary>
	private AudioSource sourceEngineSecondary;
	private AudioSource sourceTires;
	private AudioSource sourceCollision;


	/// <summary>
	/// Sets initial race, wear and pit state, maps the wheels and measures the collider box before
	/// any Start runs.
	/// </summary>
	void Awake()
	{
		// A zone of -1 means EnterZone accepts the first zone it meets.
		zone = -1;
		lap = -1;
		bestLap = Mathf.Infinity;
		lastLap = Mathf.Infinity;

		if (centerOfMass)
		{
			// Uses the Transform's local position as the rigidbody's center of mass, so a low
			// child object makes the car more stable.
			rigidbody.centerOfMass = centerOfMass.localPosition;
		}

		// Each wheel is slotted by its local position: +x adds 1 and +z adds 2, so rear-left is 0,
		// rear-right 1, front-left 2 and front-right 3. The scheme needs one wheel in each
		// quadrant, and a second wheel in the same quadrant overwrites the first.
		Wheel[] discovered = GetComponentsInChildren<Wheel>();
		wheels = new Wheel[NUM_WHEELS];
		foreach (Wheel wheel in discovered)
		{
			int index = 0;
			if (wheel.transform.localPosition.x > 0)
			{
				index += 1;
			}
			if (wheel.transform.localPosition.z > 0)
			{
				index += 2;
			}
			wheels[index] = wheel;
		}

		Collider[] colliders = GetComponentsInChildren<Collider>();
		if (colliders.Length > 0)
		{
			// Rotation is zeroed so the world-space collider boxes line up with the car's own
			// axes, then restored after measuring.
			Quaternion temp = transform.rotation;
			transform.rotation = Quaternion.identity;

			Bounds bounds = new Bounds();
			for (int i = 0; i < colliders.Length; i++)
			{
				// The first collider seeds the box, because a default Bounds would also include
				// the world origin.
				if (i == 0)
				{
					bounds = colliders[i].bounds;
				}
				else
				{
					bounds.Encapsulate(colliders[i].bounds);
				}
			}
			// Converts the box center to local space to measure how far it sits from the car's
			// pivot.
			bounds.center = transform.InverseTransformPoint(bounds.center);
			// An offset above 0.01 sideways, or above a tenth of the half-length lengthwise, is
			// logged but does not stop setup.
			if (Mathf.Abs(bounds.center.x) > 0.01f ||
			    Mathf.Abs(bounds.center.z) > 0.1f * bounds.extents.z)
			{
				Debug.LogError("Car " + name + " colliders are too far off centre.");
			}

			// Widens the half-sizes by the center offset so a box centered on the pivot still
			// covers every collider; a half-length of 2.0 with a 0.1 offset gives 2.1.
			extents = new Vector3(bounds.extents.x + Mathf.Abs(bounds.center.x),
			                      bounds.extents.y,
			                      bounds.extents.z + Mathf.Abs(bounds.center.z));

			transform.rotation = temp;
		}
		else
		{
			Debug.LogError("Car " + name + " has no colliders.");
			extents = Vector3.zero;
		}

		// One slot per waypoint plus the extra lap-start slot.
		waypointTimes = new float[Race.race.waypointCount + 1];
		waypoint = Race.race.aiPointHead;
		// With no waypoint timed until the car crosses the line, EnterZone later resets the index
		// to 0.
		waypointIndex = Race.race.waypointCount;
		damage = 0.0f;
		tireCondition = 1.0f;
		fuelRemaining = 1.0f;
		pitStatus = PitStatus.OnTrack;
		// Both start at lap -1.
		lastTires = lap;
		lastFuel = lap;

		// The _Brakes shader property ID is cached once for the per-frame brake light update.
		brakeProperty = Shader.PropertyToID("_Brakes");
		meshes = GetComponentsInChildren<MeshRenderer>();

		cleanLap = true;
	}


	/// <summary>
	/// Runs after every Awake, so Race.race.player can be compared here to pick audio priority,
	/// smoke detail and shadow handling.
	/// </summary>
	void Start()
	{
		// AI sources get priority values 100 higher. In Unity a higher value means lower
		// priority.
		bool isPlayer = (this == Race.race.player);
		// Non-player cars get values 100 higher, which Unity treats as lower priority.
		int priorityOffset = 100;
		if (isPlayer)
		{
			priorityOffset = 0;
		}

		// Each source keeps its own maxDistance unless the level-of-detail distance is smaller.
		float distance = LODManager.AudioDistance();
		sourceEngine = gameObject.AddComponent<AudioSource>();
		if (sourceEngine)
		{
			sourceEngine.priority = 20 + priorityOffset;
			sourceEngine.loop = true;
			sourceEngine.clip = clipEngine;
			sourceEngine.volume = 0.0f;
			sourceEngine.maxDistance = Mathf.Min(sourceEngine.maxDistance, distance);
			sourceEngine.Play();
		}

		if (clipEngineSecondary && isPlayer)
		{
			sourceEngineSecondary = gameObject.AddComponent<AudioSource>();
			if (sourceEngineSecondary)
			{
				sourceEngineSecondary.priority = 10 + priorityOffset;
				sourceEngineSecondary.loop = true;
				sourceEngineSecondary.clip = clipEngineSecondary;
				sourceEngineSecondary.volume = 0.0f;
				sourceEngineSecondary.maxDistance = Mathf.Min(sourceEngineSecondary.maxDistance, distance);
				sourceEngineSecondary.Play();
			}
		}

		// The tire source is only configured here; Update starts and stops it.
		sourceTires = gameObject.AddComponent<AudioSource>();
		if (sourceTires)
		{
			sourceTires.priority = 30 + priorityOffset;
			sourceTires.loop = true;
			sourceTires.clip = clipTires;
			sourceTires.maxDistance = Mathf.Min(sourceTires.maxDistance, distance);
		}

		sourceCollision = gameObject.AddComponent<AudioSource>();
		if (sourceCollision)
		{
			sourceCollision.priority = 40 + priorityOffset;
			sourceCollision.loop = false;
			sourceCollision.clip = clipCollisionSmall;
			sourceCollision.maxDistance = Mathf.Min(sourceCollision.maxDistance, distance);
		}

		// The player, or full emitter detail, gets four emitters parented to the wheels; otherwise
		// one sits on the centerline at 95% of the half-length behind the pivot. That branch reads
		// centerOfMass, which must then be assigned.
		if (isPlayer || LODManager.FullEmitters())
		{
			smokers = new ParticleSystem[NUM_WHEELS];
			for (int i = 0; i < NUM_WHEELS; i++)
			{
				Wheel wheel = wheels[i];
				smokers[i] = Instantiate(smoke) as ParticleSystem;
				smokers[i].transform.parent = wheel.transform;
				smokers[i].transform.localPosition = Vector3.zero;
			}
		}
		else
		{
			smokers = new ParticleSystem[1];
			smokers[0] = Instantiate(smoke) as ParticleSystem;
			smokers[0].transform.parent = transform;
			smokers[0].transform.localPosition = new Vector3(0.0f,
			                                                 centerOfMass.transform.localPosition.y,
			                                                 -0.95f * extents.z);
		}

		// The projector is kept only for the player and only when shadows are not realtime. It
		// starts enabled in Blob mode, and in Variable mode SetHeadlights switches it on at night.
		Projector projector = GetComponentInChildren<Projector>();
		if (projector)
		{
			LODShadowType type = LODManager.ShadowType();
			if (isPlayer && type != LODShadowType.Realtime)
			{
				projector.enabled = (type == LODShadowType.Blob);
				blobShadow = projector.GetComponent<Transform>();
				blobOffset = blobShadow.localPosition;

				if (type == LODShadowType.Blob)
				{
					// In Blob mode the car's meshes stop casting shadows, so the projector is the
					// only shadow.
					for (int i = 0; i < meshes.Length; i++)
					{
						meshes[i].castShadows = false;
					}
				}
			}
			else
			{
				projector.enabled = false;
				Destroy(projector.gameObject);
			}
		}

		// FindPit runs before SetHeadlights so pitStart is ready once driving begins.
		FindPit();
		SetHeadlights(TimeOfDay.isNight);

		PlayerController pc = GetComponent<PlayerController>();
		if (pc)
		{
			if (pc.tilt)
			{
				// With tilt steering the rate doubles from 9 to 18 per second, and without it
				// halves to 4.5; cars without a PlayerController keep 9.
				steeringSpeed *= STEERING_TILT_MULTIPLIER;
			}
			else
			{
				steeringSpeed /= STEERING_TILT_MULTIPLIER;
			}
		}
	}


	/// <summary>
	/// The grounded-wheel count taken first drives recovery, engine pitch, tire sound and smoke
	/// below.
	/// </summary>
	void Update()
	{
		int numGrounded = 0;
		for (int i = 0; i < NUM_WHEELS; i++)
		{
			if (wheels[i].physics.isGrounded)
			{
				numGrounded += 1;
			}
		}

		// Recovery runs only on track, since a pitting car is kinematic and moved by UpdatePit.
		if (pitStatus == PitStatus.OnTrack)
		{
			float maxHeight = Race.race.transform.position.y + 12.0f;
			// The flip timer runs while fewer than three wheels touch the ground, while the roof
			// tilts past 60 degrees (up.y below 0.5), or while the car sits over 12 units above
			// the Race object.
			if (numGrounded < 3 || transform.up.y < 0.5f || transform.position.y > maxHeight)
			{
				flipTimer += Time.deltaTime;
			}
			else
			{
				flipTimer = 0.0f;
			}

			// The stuck timer runs while absolute speed is below 1.39 and resets as soon as it
			// rises above that.
			if (Mathf.Abs(speed) < 1.39f)
			{
				stuckTimer += Time.deltaTime;
			}
			else
			{
				stuckTimer = 0.0f;
			}

			// A car flipped for 5 s, stuck for 8 s or fallen below y = -1 is put back on the
			// track.
			if (flipTimer > FLIP_DELAY || stuckTimer > STUCK_DELAY || transform.position.y < -1.0f)
			{
				ResetCar();
			}
			// push the car free if it's stuck in a collision
			else if (stuckTimer > STUCK_DELAY / 2 && Mathf.Abs(currentThrottle) > 0.5f && lastCollisionMagnitude > 0.0f)
			{
				// After 4 s stuck with over half throttle and an impact still pending, this pushes
				// the car along its heading at 10 units/s² times the throttle, since the force is
				// scaled by mass.
				rigidbody.AddForce(10.0f * transform.forward * currentThrottle * rigidbody.mass);
			}
		}

		UpdateWaypoint();

		// Simulates gears for sound only: squaring the speed fraction makes low gears short and
		// high gears long.
		float gearPercent = 0.0f;
		float enginePitchPercent = 0.0f;
		// With fewer than two wheels grounded, pitch follows throttle alone, like revving in the
		// air.
		if (numGrounded < 2)
		{
			enginePitchPercent = currentThrottle * 0.75f;
		}
		else if (speed >= 0.0f)
		{
			// With maxSpeed 100 and 6 gears, speed 57 gives (57/95)² = 0.36 and gear floor(2.16) =
			// 2. The pitch fraction is InverseLerp(0.333, 0.5, 0.36) = 0.16, lifted to 0.25 + 0.75
			// × 0.16 = 0.37.
			float percent = speed / (0.95f * maxSpeed);
			percent *= percent;
			gearPercent = Mathf.Min(Mathf.Floor(percent * gears), gears - 1.0f);

			// Start every gear up already at 25% engine so we don't feel like we're
			// already running out of revs then immediately shift up.
			enginePitchPercent = Mathf.InverseLerp(gearPercent / gears, (gearPercent + 1.0f) / gears, percent);
			if (gearPercent > 0)
			{
				enginePitchPercent = 0.25f + 0.75f * enginePitchPercent;
			}
		}
		else
		{
			// In reverse, pitch follows speed as a fraction of the reduced reverse top speed,
			// capped at 0.75.
			enginePitchPercent = Mathf.Min(-speed / maxSpeed / REVERSE_TORQUE, 0.75f);
		}

		// In the gear example, volume is 0.25 + 0.4 × 2/6 + 0.35 × 0.37 ≈ 0.51 and pitch is 0.75 +
		// 0.5 × 0.37 ≈ 0.94.
		sourceEngine.volume = 0.25f + 0.4f * (gearPercent / gears) + 0.35f * enginePitchPercent;
		sourceEngine.pitch = 0.75f + 0.5f * enginePitchPercent;

		if (sourceEngineSecondary)
		{
			// The secondary layer only rises once speed passes 33 and grows toward maxSpeed.
			float enginePitchV8 = Mathf.InverseLerp(33.0f, maxSpeed, speed);
			sourceEngineSecondary.volume = 0.5f * enginePitchV8 + 0.25f * currentThrottle;
			sourceEngineSecondary.pitch = 0.75f + 0.25f * (enginePitchV8 + currentThrottle);
		}
		else
		{
			// Without the secondary layer, the main engine is 25% louder to make up for it.
			sourceEngine.volume *= 1.25f;
		}

		// Below BURNOUT_MAX with throttle over 0.1, throttle itself counts as slip. Lerp's clamped
		// factor fades it out between speeds 2.5 and 3.5, so speed 3 gives half the throttle.
		float overallOversteer = 0.0f;
		if (pitStatus == PitStatus.OnTrack && speed < BURNOUT_MAX && currentThrottle > 0.1f)
		{
			overallOversteer = currentThrottle;
			if (speed > 2.5f)
			{
				overallOversteer = Mathf.Lerp(overallOversteer, 0.0f, speed - 2.5f);
			}
		}

		// Tire sound needs more than two wheels on the ground.
		if ((oversteer != 0.0f || overallOversteer > 0.0f) && numGrounded > 2)
		{
			float volOversteer = Mathf.Max(Mathf.Abs(oversteer), overallOversteer);
			// The sine curve makes quiet slides audible: a slip of 0.5 plays at about 0.71 volume.
			sourceTires.volume = Mathf.Sin(volOversteer * Mathf.PI / 2.0f);
			// Pitch is randomized only when a new loop starts, so a held slide keeps one pitch.
			if (!sourceTires.isPlaying)
			{
				sourceTires.pitch = Random.Range(0.95f, 1.05f);
				sourceTires.Play();
			}
		}
		else if (understeer > 0.05f && numGrounded > 2)
		{
			// Understeer at its full UNDERSTEER_EFFECT plays at volume 1.
			sourceTires.volume = understeer / UNDERSTEER_EFFECT;
			if (!sourceTires.isPlaying)
			{
				sourceTires.pitch = Random.Range(0.95f, 1.05f);
				sourceTires.Play();
			}
		}
		else
		{
			sourceTires.Stop();
		}

		if (smokers != null)
		{
			// OVERSTEER_THRESHOLD is the smoke threshold for oversteer, burnout and understeer
			// alike.
			bool oversteering = (Mathf.Abs(oversteer) > OVERSTEER_THRESHOLD || overallOversteer > OVERSTEER_THRESHOLD);
			bool understeering = (understeer > OVERSTEER_THRESHOLD);

			if (smokers.Length == NUM_WHEELS)
			{
				// The rear wheels smoke on oversteer; front-left smokes on understeer with
				// positive steering, front-right with negative.
				bool[] smoking = new bool[NUM_WHEELS];
				smoking[0] = (oversteering && wheels[0].physics.isGrounded);
				smoking[1] = (oversteering && wheels[1].physics.isGrounded);
				smoking[2] = (understeering && currentSteering > 0.0f && wheels[2].physics.isGrounded);
				smoking[3] = (understeering && currentSteering < 0.0f && wheels[3].physics.isGrounded);

				for (int i = 0; i < NUM_WHEELS; i++)
				{
					if (smoking[i])
					{
						if (!smokers[i].isPlaying)
						{
							smokers[i].Play();
						}
					}
					else if (smokers[i].isPlaying)
					{
						smokers[i].Stop();
					}
				}
			}
			else if ((oversteering || understeering) && numGrounded > 1)
			{
				// The single emitter needs two or more grounded wheels.
				if (!smokers[0].isPlaying)
				{
					smokers[0].Play();
				}
			}
			else if (smokers[0].isPlaying)
			{
				smokers[0].Stop();
			}
		}

		if (LODManager.BrakeLights())
		{
			for (int i = 0; i < meshes.Length; i++)
			{
				// Uses the raw brake input, so the lights react before the smoothed brake does.
				meshes[i].material.SetFloat(brakeProperty, inputBrake);
			}
		}

		if (blobShadow)
		{
			// The projector follows the car even when disabled, which keeps it placed for
			// SetHeadlights to turn on at night.
			if (LODManager.ShadowType() == LODShadowType.Blob || TimeOfDay.isNight)
			{
				// Keeps the captured height and forward offset but ignores roll and pitch, so the
				// shadow stays under the car.
				blobShadow.position = transform.position + blobOffset.y * Vector3.up + blobOffset.z * transform.forward;

				// Keeps only the car's yaw, with x at 90 degrees so the projector points straight
				// down.
				Vector3 euler = transform.rotation.eulerAngles;
				euler.x = 90.0f;
				euler.z = 0.0f;
				blobShadow.rotation = Quaternion.Euler(euler);
			}
		}
	}


	/// <summary>
	/// Applies the driving model each physics step: torque, steering effects, per-wheel forces,
	/// downforce and wear, or hands over to UpdatePit during a stop.
	/// </summary>
	void FixedUpdate()
	{
		// Speed is refreshed first so every calculation below sees this step's value.
		UpdateSpeed();

		// Contact refreshes lastCollisionTime every step, so a long scrape becomes one damage
		// event, charged at its peak strength once 0.25 s pass without contact.
		if (lastCollisionMagnitude > 0.0f && Time.time - COLLISION_DURATION > lastCollisionTime)
		{
			if (Race.enduranceRules)
			{
				// With a factor of 0.067, an impact of 50 against a maxSpeed of 100 adds about
				// 0.034 damage.
				damage += DAMAGE_FACTOR * lastCollisionMagnitude / maxSpeed;
			}

			lastCollisionMagnitude = 0.0f;
			rearEnder = false;
			rearEnded = false;
		}

		// Car that's not OnTrack is doing a pit stop; skip the rest of FixedUpdate.
		if (pitStatus != PitStatus.OnTrack)
		{
			UpdatePit();
			return;
		}

		float speedPercent = Mathf.InverseLerp(0.0f, maxSpeed, Mathf.Abs(speed));

		float availSteer = AvailSteer();
		// A torque of 100 on fully worn tires gives 95; at half of maxSpeed that is blended
		// halfway to a minTorque of 15, giving 55.
		float availTorque = torque * Mathf.Lerp(TIRE_DROPOFF_TORQUE, 1.0f, tireCondition);
		availTorque = Mathf.Lerp(availTorque, minTorque, speedPercent);

		// Reverse more slowly
		if (speed < 0.0f)
		{
			availTorque *= REVERSE_TORQUE;
		}

		float aggregateDamage = damage;
		// Below 1% fuel, the shortfall acts like damage: 0.005 fuel left counts as 0.5.
		if (fuelRemaining < CAR_CRITICAL_FUEL)
		{
			aggregateDamage = Mathf.Max(aggregateDamage,
			                            (CAR_CRITICAL_FUEL - fuelRemaining) / CAR_CRITICAL_FUEL);
		}
		// Damage can only pull torque down toward criticalTorque, never raise it; damage 0.5 on 55
		// gives 36 with the default 17.
		if (availTorque > criticalTorque && aggregateDamage > 0.0f)
		{
			availTorque = Mathf.Lerp(availTorque, criticalTorque, aggregateDamage);
		}

		// Steering effects
		float targetOversteer = 0.0f;
		if (speed < -0.1f)
		{
			// Reversing clears oversteer at once instead of easing it out.
			oversteer = 0.0f;
		}
		else
		{
			// The speed window for throttle oversteer is 0.25 of maxSpeed on new tires and widens
			// to 0.4375 on worn ones.
			float overOutput = OVERSTEER_THRESHOLD * Mathf.Lerp(TIRE_DROPOFF_OVERSTEER, 1.0f, tireCondition);
			if (currentThrottle > 0.9f && speedPercent < overOutput)
			{
				if (Mathf.Abs(rigidbody.angularVelocity.y) > OVERSTEER_MIN_ANGULAR && fuelRemaining > 0.0f)
				{
					// The target shrinks as speed nears the window edge and follows steering
					// direction: new tires, speed fraction 0.1, full throttle and steering 0.5
					// give (1 − 0.4) × 0.5 = 0.3.
					targetOversteer = 1.0f - (speedPercent / overOutput);
					targetOversteer *= currentThrottle * currentSteering;
				}
			}

			oversteer = Mathf.MoveTowards(oversteer, targetOversteer, OVERSTEER_RATE * Time.deltaTime);
		}

		float targetUndersteer = 0.0f;
		// Hard braking (over 0.9) while moving forward and steering past 0.1 builds understeer in
		// proportion to speed, up to 0.5 on new tires or 0.665 on worn ones.
		float underOutput = UNDERSTEER_EFFECT * Mathf.Lerp(TIRE_DROPOFF_UNDERSTEER, 1.0f, tireCondition);
		if (currentBrake > 0.9f && speed > 0.0f && Mathf.Abs(currentSteering) > 0.1f)
		{
			targetUndersteer = speedPercent * underOutput;
		}

		// The rate also scales with the tire factor, so worn tires reach their larger target in
		// the same time.
		understeer = Mathf.MoveTowards(understeer, targetUndersteer,
		                               UNDERSTEER_RATE * underOutput *Time.deltaTime);

		if (rearEnder)
		{
			// A rear-ending car is held to light throttle and at least a quarter brake.
			currentThrottle = Mathf.Min(currentThrottle, 0.1f);
			currentBrake = Mathf.Max(currentBrake, 0.25f);
		}

		// Iterate over wheels, apply the appropriate parameters
		bool groundedWheel = false;
		for (int i = 0; i < NUM_WHEELS; i++)
		{
			Wheel wheel = wheels[i];

			WheelCollider collider = wheel.physics;
			// Zeroed each step so wheels that neither steer nor drive never keep a stale angle.
			collider.steerAngle = 0.0f;

			if (wheel.steering)
			{
				// Understeer scales the front angle down: 0.25 leaves 75% of the available steer.
				collider.steerAngle = availSteer * (1.0f - understeer) * currentSteering;
			}
			if (wheel.driving)
			{
				collider.motorTorque = availTorque * currentThrottle;
				if (!wheel.steering && speed > 1.0f)
				{
					// Driven rear wheels counter-steer against oversteer: oversteer 0.3 gives −9.9
					// degrees, which swings the tail out.
					collider.steerAngle = OVERSTEER_MAX * -oversteer;
				}
			}

			collider.brakeTorque = brakeTorque * currentBrake * Mathf.Lerp(TIRE_DROPOFF_BRAKING, 1.0f, tireCondition);

			groundedWheel |= collider.isGrounded;
		}

		// add downforce
		float appliedForce = downforce * speedPercent * speedPercent;
		// increase effect of gravity if no wheels at all are touching the road
		if (!groundedWheel)
		{
			// With no wheel grounded, downforce is halved but never below GRAVITY_EXTRA, so
			// airborne cars come down faster.
			appliedForce *= 0.5f;
			appliedForce = Mathf.Max(appliedForce, GRAVITY_EXTRA);
		}
		// quit spinning if we've been hit from behind
		if (rearEnded)
		{
			appliedForce *= 10.0f;
			// A car hit from behind gets ten times the downforce and a cap on its spin.
			rigidbody.angularVelocity = Vector3.ClampMagnitude(rigidbody.angularVelocity, 0.1f);
		}
		else if (rearEnder)
		{
			appliedForce *= 5.0f;
		}
		// ForceMode.Acceleration ignores mass, so downforce 5 at half speed adds 1.25 units/s²
		// downward on any car.
		rigidbody.AddForce(Vector3.up * -appliedForce, ForceMode.Acceleration);

		// Damage aggregation
		if (Race.enduranceRules)
		{
			// Distance covered this step is weighted by throttle and brake and divided by the
			// metres a typical lap spends on each, so a typical lap counts as about one unit of
			// each.
			float distance = Mathf.Abs(speed) * Time.deltaTime;
			float throttleDistance = Mathf.Abs(currentThrottle) * distance;
			float brakeDistance = Mathf.Abs(currentBrake) * distance;

			float throttleMeters = Race.race.lapLength * Race.race.baseThrottlePct * 0.01f;
			float brakeMeters = Race.race.lapLength * Race.race.baseBrakePct * 0.01f;
			throttleDistance /= throttleMeters;
			brakeDistance /= brakeMeters;

			// Spread out total damage for a lap evenly over all waypoints
			float tirePer = TIRE_WEAR_THROTTLE * throttleDistance + TIRE_WEAR_BRAKE * brakeDistance;

			// A little faster with a lot of steering
			float scale = 1.0f + Mathf.Abs(oversteer) + understeer / UNDERSTEER_EFFECT / 2;
			tirePer *= scale;

			// A typical lap's wear of about 3 units (1 throttle plus 2 brake) divided by three
			// times baseTireWindow makes one lap cost 1/baseTireWindow of the tires before the
			// slide scale.
			tirePer /= 3.0f * Race.race.baseTireWindow;

			tireCondition = Mathf.Max(tireCondition - tirePer, 0.0f);

			float fuelPer = throttleDistance;
			scale = 1.0f + Mathf.Abs(oversteer);
			fuelPer *= scale;

			// Fuel drops by about 1/baseFuelWindow per typical lap, more while oversteering, and
			// stops at 0.
			fuelPer /= Race.race.baseFuelWindow;

			fuelRemaining = Mathf.Max(fuelRemaining - fuelPer, 0.0f);
		}
	}


	/// <summary>
	/// Sets car input
	/// </summary>
	/// <param name="throttle">Throttle (0.0 - 1.0)</param>
	/// <param name="brake">Brake (0.0 - 1.0)</param>
	/// <param name="steering">Steering (-1.0 - 1.0)</param>
	public void SetInput(float throttle, float brake, float steering)
	{
		// Controllers call this each frame; throttle, brake and steering then approach the inputs
		// at their fixed rates scaled by Time.deltaTime.
		inputThrottle = throttle;
		inputBrake = brake;
		inputSteering = steering;

		// Move towards target value
		currentThrottle = Mathf.MoveTowards(currentThrottle, inputThrottle, THROTTLE_SPEED * Time.deltaTime);
		currentBrake = Mathf.MoveTowards(currentBrake, inputBrake, BRAKE_SPEED * Time.deltaTime);
		float tempSteering = Mathf.MoveTowards(currentSteering, inputSteering, steeringSpeed * Time.deltaTime);

		// Reversing steering sharply snaps to center instead of sweeping back. From 0.8 toward
		// −0.6, a 0.144 step leaves 0.656, still positive, so it becomes 0, and from there
		// steering moves normally toward −0.6.
		if (Mathf.Sign(tempSteering) != Mathf.Sign(inputSteering) &&
		    Mathf.Abs(inputSteering) > 0.05f &&
		    Mathf.Abs(currentSteering - inputSteering) > 0.5f)
		{
			// Sign flipped means we're passing through 0.0 steer with an intent to turn.
			tempSteering = 0.0f;
		}
		currentSteering = tempSteering;
	}


	/// <summary>
	/// Sets full throttle, no brake, straight steering
	/// </summary>
	public void FullThrottle()
	{
		// Sets raw and smoothed values together, so the change takes effect with no ramp.
		inputThrottle = 1.0f;
		inputBrake = 0.0f;
		inputSteering = 0.0f;
		currentThrottle = inputThrottle;
		currentBrake = inputBrake;
		currentSteering = inputSteering;
	}


	/// <summary>
	/// Runs for each physics step of contact, rebuilding the rear-end flags and this step's impact
	/// strength from all contact points.
	/// </summary>
	void OnCollisionStay(Collision collisionInfo)
	{
		float lastCollisionStrength = 0.0f;
		bool hit = false;

		int numContacts = collisionInfo.contacts.Length;
		// Cleared first so the flags only describe the current step's contacts.
		rearEnded = false;
		rearEnder = false;
		for (int i = 0; i < numContacts; i++)
		{
			ContactPoint contact = collisionInfo.contacts[i];
			Rigidbody otherRigidbody = contact.otherCollider.attachedRigidbody;
			// hit another object
			if (otherRigidbody && otherRigidbody != rigidbody)
			{
				// Strength is the relative velocity along the contact normal; each qualifying
				// contact overwrites it, so the last one in the list counts.
				lastCollisionStrength = Vector3.Project(collisionInfo.relativeVelocity, contact.normal).magnitude;
				hit = true;

				// Rear-end contacts are classified only above speed 5, using how closely the
				// normal lines up with each car's forward axis.
				if (speed > 5.0f)
				{
					float localCollisionDot = transform.InverseTransformDirection(contact.normal).z;
					float remoteCollisionDot = otherRigidbody.transform.InverseTransformDirection(contact.normal).z;

					if (localCollisionDot > 0.9f && remoteCollisionDot > 0.9f)
					{
						rearEnded = true;
					}
					else if (localCollisionDot < -0.9f && remoteCollisionDot < 0.9f)
					{
						rearEnder = true;
					}
				}
			}
			// hit a wall - ignore wheel contacts
			else if (!(contact.thisCollider is WheelCollider))
			{
				// Contact with objects that have no rigidbody counts double; contacts from this
				// car's own WheelColliders are skipped.
				lastCollisionStrength = 2.0f * Vector3.Project(collisionInfo.relativeVelocity, contact.normal).magnitude;
				hit = true;
			}
		}

		if (hit)
		{
			// Keeps the peak, so one damage event is charged at the hardest moment of a contact.
			if (lastCollisionStrength > lastCollisionMagnitude)
			{
				lastCollisionMagnitude = lastCollisionStrength;
				cleanLap = false;
			}
			// Sound only plays when two or more frames have passed since the last contact, so a
			// continuous scrape does not retrigger it.
			if (Time.time - lastCollisionTime >= 2.0f * Time.deltaTime)
			{
				AudioClip clip = null;
				float volume = Random.Range(0.95f, 1.05f);

				if (lastCollisionStrength > 55.56f)
				{
					clip = clipCollisionLarge;
				}
				else
				{
					clip = clipCollisionSmall;
					// Below 55.56 the small clip scales from 0.33 to 1; strength 27.78 gives 0.33
					// + 0.5 × 0.67 ≈ 0.67.
					volume = lastCollisionStrength / 55.56f;
					volume = 0.33f + volume * 0.67f;
				}

				// The chosen clip can be unassigned, in which case no sound plays.
				if (clip)
				{
					sourceCollision.pitch = Random.Range(0.95f, 1.05f);
					sourceCollision.volume = volume;
					sourceCollision.clip = clip;
					sourceCollision.Play();
				}
			}
			lastCollisionTime = Time.time;
		}
	}

	void OnTriggerEnter(Collider other)
	{
		// EnterPit does nothing unless the car is on track and has a pit spot, so re-entering the
		// trigger is harmless.
		if (Race.enduranceRules &&
		    other.CompareTag("PitRoad"))
		{
			EnterPit();
		}
	}

	void OnTriggerExit(Collider other)
	{
		// Leaving the pit road trigger always runs ExitPit, whatever stage the pit stop has
		// reached.
		if (Race.enduranceRules &&
		    other.CompareTag("PitRoad"))
		{
			ExitPit();
		}
	}

	/// <summary>
	/// Zones must be entered in order: with 4 zones, only zone 0 is accepted after zone 3, and
	/// skipped or backward zones are ignored.
	/// </summary>
	public void EnterZone(TrackZone trackZone, Race race)
	{
		if (!doneRace)
		{
			// Before any zone has been seen, any zone is accepted as the starting point.
			if (zone < 0)
			{
				zone = trackZone.zone;
			}
			else if ((zone + 1) % race.zones.Length == trackZone.zone)
			{
				zone = trackZone.zone;
				if (zone == 0)
				{
					// A lap counts each time the car moves onto zone 0; the first crossing takes
					// lap from -1 to 0 without recording a time.
					lap += 1;

					if (lap > 0)
					{
						// lapStart still holds the previous lap's start here, so the splits below
						// are measured from it.
						lastLap = Time.time - lapStart;
						if (lastLap < bestLap)
						{
							bestLap = lastLap;

							// Copy out any better track splits for player bests
							if (this == race.player)
							{
								// Split times are copied as offsets from the lap start, with the
								// lap time in the final slot.
								for (int i = 0; i < Race.race.waypointCount; i++)
								{
									Race.race.personalBestGhost[i] = waypointTimes[i] - lapStart;
								}
								Race.race.personalBestGhost[Race.race.waypointCount] = bestLap;

							}

							// Post better track bests
							if (bestLap < Race.race.bestLap)
							{
								// Beating the race's best lap also replaces the shared best ghost
								// splits.
								Race.race.bestLap = bestLap;
								for (int i = 0; i < Race.race.waypointCount; i++)
								{
									Race.race.bestGhost[i] = waypointTimes[i] - lapStart;
								}
								Race.race.bestGhost[Race.race.waypointCount] = bestLap;
							}
						}
					}
					// Updated only after the splits above are stored.
					lapStart = Time.time;

					// Use last waypoint as auxillary for total lap time
					waypointTimes[waypointTimes.Length - 1] = Time.time;
					// Restarts waypoint timing for the new lap from the first point.
					waypoint = Race.race.aiPointHead;
					waypointIndex = 0;

					Race.race.LapComplete(this);
					cleanLap = true;
				}
			}
		}
	}

	/// <summary>
	/// Advances to the next waypoint once the car has passed the current one, and stops at the
	/// reserved final slot.
	/// </summary>
	public void UpdateWaypoint()
	{
		if (!doneRace && waypointIndex < waypointTimes.Length - 1)
		{
			// The dot product turns negative once the car is beyond the plane through the waypoint
			// that faces back toward the previous point.
			float forwardness = Vector3.Dot(waypoint.prev.transform.position - waypoint.transform.position,
			                                transform.position - waypoint.transform.position);
			if (forwardness < 0)
			{
				waypointTimes[waypointIndex] = Time.time;
				waypoint = waypoint.next;
				waypointIndex += 1;
			}
		}
	}

	/// <summary>
	/// Returns the current steering angle limit from speed, in degrees.
	/// </summary>
	public float AvailSteer()
	{
		// The check uses signed speed, so reversing always takes the low-speed branch, where
		// absolute speed past the cutoff gives maxSteer.
		if (speed > STEERING_LOW_SPEED_CUTOFF)
		{
			float availsteer = Mathf.InverseLerp(
				STEERING_LOW_SPEED_CUTOFF, maxSpeed, Mathf.Abs(speed));
			// With maxSteer 10 and maxSpeed 100, the limit falls from 10 at the cutoff to 1.5 at
			// top speed, and is 5.75 halfway between.
			return Mathf.Lerp(maxSteer, maxSteer * STEERING_MIN, availsteer);
		}
		else
		{
			float availsteer = Mathf.InverseLerp(0.0f, STEERING_LOW_SPEED_CUTOFF, Mathf.Abs(speed));
			// At a standstill the limit is 45 degrees, falling to maxSteer at the cutoff.
			return Mathf.Lerp(STEERING_LOW_SPEED_AMOUNT, maxSteer, availsteer);
		}
	}

	/// <summary>
	/// Change the paint job of the car to one of the alternate liveries.
	/// </summary>
	/// <param name="livery">0 is the default (from the source model),
	/// any clamped livery choice otherwise.</param>
	public void SetupLivery(int livery)
	{
		// An index past the end of the array uses the last livery.
		livery = Mathf.Clamp(livery, 0, liveries.Length - 1);

		if (livery > 0)
		{
			foreach (MeshRenderer mesh in meshes)
			{
				// In each renderer, only the first slot whose shared material is liveries[0] is
				// swapped, with a fresh copy of the chosen livery.
				for (int i = 0; i < mesh.sharedMaterials.Length; i++)
				{
					if (mesh.sharedMaterials[i] == liveries[0])
					{
						Material[] newMaterials = mesh.materials;
						newMaterials[i] = Instantiate(liveries[livery]) as Material;
						mesh.materials = newMaterials;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// ResetCar moves the car to an AI point and resets the motion of the
	/// car so it's not flipped over, and doesn't lose steering control. 
	/// </summary>
	public void ResetCar()
	{
		// Timers are cleared so Update does not reset the car again straight away.
		flipTimer = 0.0f;
		stuckTimer = 0.0f;

		// Lift car just a bit so it doesn't clip through the ground when we are
		// on some part of the track where differential height changes
		Vector3 original = transform.position;
		transform.position += 5.0f * Vector3.up;

		// The car is placed on the segment from the previous waypoint to the one it is heading
		// for.
		AIPoint target = waypoint;
		AIPoint previous = waypoint.prev;

		Vector3 pathway = target.transform.position - previous.transform.position;
		// The fraction is the straight-line distance from the previous point over the segment
		// length, pulled back 5%: 20 along a 40 segment gives 0.475, or 19 along it.
		float percent = Vector3.Magnitude(original - previous.transform.position) / pathway.magnitude;
		percent = Mathf.Clamp(0.95f * percent, 0.0f, 1.0f);
		original = previous.transform.position + percent * pathway;

		transform.rotation = Quaternion.LookRotation(pathway);

		// quick check for proximity to track edge
		float spaceLeft = Mathf.Min(previous.spaceLeft, target.spaceLeft) - extents.x;
		// Lateral room on each side, from the narrower of the two points, minus the car's
		// half-width.
		float spaceRight = Mathf.Min(previous.spaceRight, target.spaceRight) - extents.x;

		Vector3 leftSide = original - spaceLeft * transform.right;
		Vector3 rightSide = original + spaceRight * transform.right;

		bool leftOccupied = false;
		bool rightOccupied = false;
		bool centerOccupied = false;
		Race race = Race.race;
		// Only cars within 25 units (625 squared) are checked.
		float sqrDist = 625.0f;
		for (int i = 0, n = race.cars.Length; i < n; i++)
		{
			var car = race.cars[i];
			if (car.gameObject != gameObject)
			{
				// Don't even bother with this check if the car is far away
				Vector3 toOther = original - car.transform.position;
				if (Vector3.SqrMagnitude(toOther) < sqrDist)
				{
					// Rectangle built from both cars' extents, lengthened by a quarter of the
					// other car's speed; each candidate spot is tested against it in the other
					// car's local space.
					Rect otherRect = new Rect(-(car.extents.x + extents.x),
					                          -(car.extents.z + extents.z),
					                          2.0f * (car.extents.x + extents.x),
					                          (2.0f * (car.extents.z + extents.z) + car.speed * 0.25f));

					leftOccupied |= otherRect.Contains(car.transform.InverseTransformPoint(leftSide));
					rightOccupied |= otherRect.Contains(car.transform.InverseTransformPoint(rightSide));
					centerOccupied |= otherRect.Contains(car.transform.InverseTransformPoint(original));
				}
			}
		}

		// Take the open side if only one side is blocked, stay in the center if only the sides are
		// blocked, and otherwise move halfway toward the side with more room.
		if (leftOccupied && !rightOccupied)
		{
			original = rightSide;
		}
		else if (rightOccupied && !leftOccupied)
		{
			original = leftSide;
		}
		else if (leftOccupied && rightOccupied && !centerOccupied)
		{
			// perfect place on the road - no change
		}
		else
		{
			// finally resort to moving other than centre if we're near an edge
			if (spaceLeft >= spaceRight)
			{
				original = 0.5f * (original + leftSide);
			}
			else
			{
				original = 0.5f * (original + rightSide);
			}
		}


		RaycastHit hit = new RaycastHit();
		// Drops the car onto the first surface below a point 2.5 above the chosen spot, plus 0.1
		// of clearance; if nothing is hit, the spot is used unchanged.
		if (Physics.Raycast(original + 2.5f * Vector3.up, -5.0f * Vector3.up, out hit))
		{
			original = hit.point + 0.1f * Vector3.up;
		}

		transform.position = original;

		// The car restarts braked, with no motion.
		currentThrottle = 0.0f;
		currentBrake = 1.0f;
		rigidbody.velocity = Vector3.zero;
		rigidbody.angularVelocity = Vector3.zero;
	}

	public void SetHeadlights(bool on)
	{
		// Comparing detail levels relies on the enum's order.
		LODHeadlightDetail detail = LODManager.HeadlightDetail();
		if (detail != LODHeadlightDetail.None)
		{
			LightRenderMode mode = LightRenderMode.Auto;
			bool cookie = false;

			// The player's lights are always per-pixel, while AI lights are per-vertex below the
			// AIPixel level.
			if (this == Race.race.player)
			{
				mode = LightRenderMode.ForcePixel;
				cookie = (detail >= LODHeadlightDetail.PlayerCookie);
			}
			else
			{
				if (detail < LODHeadlightDetail.AIPixel)
				{
					mode = LightRenderMode.ForceVertex;
				}
				cookie = (detail >= LODHeadlightDetail.AICookie);
			}

			Light[] lights = GetComponentsInChildren<Light>();

			for (int i = 0; i < lights.Length; i++)
			{
				lights[i].enabled = on;
				lights[i].renderMode = mode;
				// The cookie is cleared on the Light itself, so switching detail back later does
				// not restore it.
				if (!cookie)
				{
					lights[i].cookie = null;
				}
			}
		}

		// In Variable shadow mode the blob projector is switched on only at night.
		if (blobShadow && LODManager.ShadowType() == LODShadowType.Variable)
		{
			Projector projector = GetComponentInChildren<Projector>();
			projector.enabled = TimeOfDay.isNight;
		}
	}

	public void UpdateShaders(Shader oldShader, Shader newShader)
	{
		int n = meshes.Length;
		for (int i = 0; i < n; i++)
		{
			// Reading materials works on this renderer's own material copies, so other objects
			// sharing the shader are untouched.
			Material[] materials = meshes[i].materials;

			for (int j = 0; j < materials.Length; j++)
			{
				if (materials[j].shader == oldShader)
				{
					materials[j].shader = newShader;
				}
			}
		}
	}

	/// <summary>
	/// Load is a bit of a misnomer. We're converting a proxy (saved) state
	/// into a true "Car" object state - like converting a graphics image,
	/// (a dumb representation) into a "true" object of the class. Load should
	/// never be used to resume "play" with a car that has been in the scene
	/// so far....and never should be used directly in Scene file loading.
	/// </summary>
	public void Load(CarProxy proxy, Dictionary<int, AIPoint> pointDict)
	{
		// Saved times are stored as ages and converted back to absolute times: an age of 12 at
		// Time.time 300 becomes 288.
		zone = proxy.zone;
		lap = proxy.lap;
		// Copies only as many splits as both arrays hold.
		for (int i = 0, n = Mathf.Min(waypointTimes.Length, proxy.waypointTimes.Length); i < n; i++)
		{
			waypointTimes[i] = Time.time - proxy.waypointTimes[i];
		}
		bestLap = proxy.bestLap;
		lastLap = proxy.lastLap;
		lapStart = Time.time - proxy.lapDuration;

		AIPoint targetPoint = null;
		if (pointDict.TryGetValue(proxy.waypointId, out targetPoint))
		{
			// Special case for eliminating lap counter calcs
			if (proxy.waypointIndex > 0 && targetPoint == Race.race.aiPointHead)
			{
				// A saved index past 0 that points at the head means the lap's waypoints were
				// finished, so timing stays idle until the line.
				waypointIndex = Race.race.waypointCount;
			}
			// Iterate through track to find target index
			else
			{
				// Counts next links from the head to find the saved point's index; reaching null
				// or looping back drops to the default.
				AIPoint point = Race.race.aiPointHead;
				waypointIndex = 0;
				while (targetPoint != point)
				{
					waypointIndex += 1;
					point = point.next;
					// If we get stuck (unexpected) or loop back around to the head,
					// bust out and put "hydration" in the default state.
					if (point == null ||
					    point == Race.race.aiPointHead)
					{
						targetPoint = null;
						break;
					}
				}
			}
		}
		// Without a valid saved point, timing waits for the next lap start.
		if (targetPoint != null)
		{
			waypoint = targetPoint;
		}
		else
		{
			waypoint = Race.race.aiPointHead;
			waypointIndex = Race.race.waypointCount;
		}

		inputThrottle = proxy.inputThrottle;
		inputBrake = proxy.inputBrake;
		inputSteering = proxy.inputSteering;
		currentThrottle = proxy.currentThrottle;
		currentBrake = proxy.currentBrake;
		currentSteering = proxy.currentSteering;
		oversteer = proxy.oversteer;
		understeer = proxy.understeer;
		doneRace = proxy.doneRace;

		damage = proxy.damage;
		tireCondition = proxy.tireCondition;
		fuelRemaining = proxy.fuelRemaining;
		lastTires = proxy.lastTires;
		lastFuel = proxy.lastFuel;
		flipTimer = proxy.flipTimer;
		stuckTimer = proxy.stuckTimer;
		lastCollisionMagnitude = proxy.lastCollisionMagnitude;
		if (lastCollisionMagnitude > 0.0f)
		{
			// The collision time matters only while an impact is pending.
			lastCollisionTime = Time.time - proxy.lastCollisionAge;
		}
		rearEnder = proxy.rearEnder;
		rearEnded = proxy.rearEnded;

		pitStatus = proxy.pitStatus;
		if (inPit)
		{
			// A car saved mid-stop is made kinematic, as EnterPit would leave it, and keeps its
			// remaining pit work.
			rigidbody.isKinematic = true;
			fuelDuration = proxy.fuelDuration;
			tiresDuration = proxy.tiresDuration;
			repairDuration = proxy.repairDuration;
			doFuel = proxy.doFuel;
			doTires = proxy.doTires;
			doRepair = proxy.doRepair;
			AIPoint pitTarget = null;
			if (pointDict.TryGetValue(proxy.pitPointId, out pitTarget))
			{
				pitPoint = pitTarget;
			}
		}

		transform.position = proxy.position.ToVector();
		transform.rotation = Quaternion.Euler(proxy.rotation.ToVector());
		// Velocities are restored only for a non-kinematic rigidbody.
		if (!rigidbody.isKinematic)
		{
			rigidbody.velocity = proxy.velocity.ToVector();
			rigidbody.angularVelocity = proxy.angularVelocity.ToVector();
		}

		AIController ai = GetComponent<AIController>();
		if (ai)
		{
			// FindPit runs first so pitStart is set before the AI controller's own Load.
			FindPit();
			ai.Load(proxy, pointDict);
		}
	}


	public void UpdateSpeed()
	{
		// Forward speed in the car's frame; sideways sliding does not count.
		speed = transform.InverseTransformDirection(rigidbody.velocity).z;
		if (Mathf.Abs(speed) < Physics.sleepVelocity)
		{
			speed = 0.0f;
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// Pit stops in endurance mode
	////////////////////////////////////////////////////////////////////////////
	private void FindPit()
	{
		// Looks up only once, and only under endurance rules.
		if (!pitStart && Race.enduranceRules)
		{
			// See if we are starting in pit stop and find that spot - names must match exactly
			GameObject pitRoad = GameObject.FindGameObjectWithTag("PitRoad");
			if (pitRoad)
			{
				AIPoint[] points = pitRoad.GetComponentsInChildren<AIPoint>();
				for (int i = 0; i < points.Length; i++)
				{
					// Matches the car's name exactly; if several points match, the last one found
					// wins.
					if (points[i].name == name)
					{
						pitStart = points[i];
					}
				}
			}
		}
	}

	private void EnterPit()
	{ 
		// Entering is one-shot: from here the car is kinematic and moved by UpdatePit, not by
		// wheel physics.
		if (pitStatus == PitStatus.OnTrack && pitStart)
		{
			pitStatus = PitStatus.EnteringPit;
			rigidbody.isKinematic = true;
			pitPoint = pitStart;

			// Minimum fuel based on the time remaining
			float minFuel = 1.0f;
			// Through lap 2 the car fills to full; after that it takes enough for the laps left
			// plus one, with a 25% margin.
			if (lap > 2)
			{
				float lapsRemaining = Race.race.TimeRemaining() / Race.race.bestLap + 1.0f;
				// 600 s left with a best lap of 100 gives 7 laps; 1.25 × 7 / 20 = 0.4375 for a
				// fuel window of 20, never less than current fuel or more than full.
				minFuel = Mathf.Clamp(1.25f * lapsRemaining / Race.race.baseFuelWindow, fuelRemaining, 1.0f);
			}

			// From 0.2 fuel to 0.4375 takes (0.2375) × 24 ≈ 5.7 s.
			fuelDuration = (minFuel - fuelRemaining) * PIT_STOP_REFUEL_TIME;
			tiresDuration = PIT_STOP_TIRES_TIME;
			// Repair takes 40 s per unit of damage: 0.25 damage takes 10 s.
			repairDuration = damage * REPAIR_RATE;

			doFuel = true;
			// Tires are changed only when below half condition; fuel is always offered.
			doTires = (tireCondition < 0.5f);
			doRepair = (damage > 0.0f);

			// The player's stop pauses the race in pit stop mode.
			if (GetComponent<PlayerController>())
			{
				Race.race.PauseRace(PauseModes.PitStop);
			}
		}
	}

	private void ExitPit()
	{
		pitStatus = PitStatus.OnTrack;
		rigidbody.isKinematic = false;
		rigidbody.velocity = 27.77f * transform.forward;	// 100 kph
		currentThrottle = 1.0f;

		if (GetComponent<PlayerController>())
		{
			Race.race.PauseRace(PauseModes.NotPaused);
		}
		// Releases the pit exit slot so the next waiting car can leave.
		if (Race.race.exitingPit == this)
		{
			Race.race.exitingPit = null;
		}
	}

	/// <summary>
	/// Runs each physics step during a stop: moves along pit points while entering or exiting, then
	/// spends the step's time on fuel, tires and repair in order.
	/// </summary>
	private void UpdatePit()
	{
		if (pitStatus == PitStatus.EnteringPit || pitStatus == PitStatus.ExitingPit)
		{
			// The goal is taken on the y = 0 plane.
			Vector3 goal = pitPoint.transform.position;
			goal.y = 0.0f;

			transform.position = Vector3.MoveTowards(transform.position, goal, Time.deltaTime * 27.77f);
			Vector3 offset = goal - transform.position;
			// Within 1 unit the car snaps to face the goal; within about 0.32 (0.1 squared) it
			// counts as arrived.
			if (offset.sqrMagnitude >= 0.1f)
			{
				Quaternion rotate = Quaternion.LookRotation(offset);
				if (offset.sqrMagnitude > 1.0f)
				{
					transform.rotation = Quaternion.RotateTowards(transform.rotation, rotate, Time.deltaTime * 360.0f);
				}
				else
				{
					transform.rotation = rotate;
				}
			}
			else
			{
				bool updatePitPoint = true;
				// Reaching a PitStop point ends movement until the work stages have run.
				if (pitPoint.CompareTag("PitStop"))
				{
					pitStatus = PitStatus.Fuel;
					// The player's stop triggers SocialManager.fullStint when less than a lap of
					// fuel remains.
					if (doFuel && this == Race.race.player)
					{
						float absoluteFuel = fuelRemaining * Race.race.baseFuelWindow;
						if (absoluteFuel < 1.0f)	// < 1 lap
						{
							SocialManager.fullStint();
						}
					}
				}
				else if (pitPoint.CompareTag("PitExit"))
				{
					// Only one car passes a PitExit point at a time; others wait there while
					// Race.race.exitingPit is taken.
					if (Race.race.exitingPit)
					{
						updatePitPoint = false;
					}
					else
					{
						Race.race.exitingPit = this;
					}
				}

				if (updatePitPoint)
				{
					// Running off the end of the pit points, or back onto the track head, ends the
					// stop.
					pitPoint = pitPoint.next;
					// At end of pit road - reset to the track
					if (!pitPoint || pitPoint == Race.race.aiPointHead)
					{
						ExitPit();
					}
				}
			}
		}

		// The step's time is spent stage by stage, so time left over from one stage flows into the
		// next within the same step.
		float used = Time.deltaTime;
		// Handle fuel expenditure
		if (pitStatus == PitStatus.Fuel)
		{
			if (doFuel)
			{
				// A stage with nothing left to do, or one that was not chosen, is marked done with
				// zero duration.
				if (fuelDuration <= 0.0f)
				{
					doFuel = false;
				}
			}
			else
			{
				fuelDuration = 0.0f;
			}

			if (fuelDuration > 0.0f)
			{
				if (fuelDuration > used)
				{
					// Fuel rises at 1/24 per second, the same rate used to work out fuelDuration,
					// so it ends near the target.
					fuelRemaining += used / PIT_STOP_REFUEL_TIME;
					fuelDuration -= used;
					used = 0.0f;
				}
				else
				{
					// Small rounding gaps near full are snapped to exactly 1.
					if (fuelRemaining > 0.99f)
					{
						fuelRemaining = 1.0f;
					}
					// A refuel that finishes with 0.005 s left in a 0.02 s step passes the
					// remaining 0.015 s to the tire stage.
					lastFuel = lap;
					used -= fuelDuration;
					fuelDuration = 0.0f;
					doFuel = false;
				}
			}

			if (!doFuel)
			{
				pitStatus = PitStatus.Tires;
			}
		}

		// Tires exchanges
		if (pitStatus == PitStatus.Tires && used > 0.0f)
		{
			if (doTires)
			{
				if (tiresDuration <= 0.0f)
				{
					doTires = false;
				}

			}
			else
			{
				tiresDuration = 0.0f;
			}

			if (tiresDuration > 0.0f)
			{
				if (tiresDuration > used)
				{
					tiresDuration -= used;
					used = 0.0f;
				}
				else
				{
					// New tires only take effect when the full change time has passed.
					tireCondition = 1.0f;
					lastTires = lap;
					used -= tiresDuration;
					tiresDuration = 0.0f;
					doTires = false;
				}
			}
			if (!doTires)
			{
				pitStatus = PitStatus.Repair;
			}
		}

		// Repair
		if (pitStatus == PitStatus.Repair && used > 0.0f)
		{
			if (doRepair)
			{
				if (repairDuration <= 0.0f)
				{
					doRepair = false;
				}
			}
			else
			{
				repairDuration = 0.0f;
			}

			if (repairDuration > 0.0f)
			{
				if (repairDuration > used)
				{
					// Damage drops at 1/40 per second, the inverse of the repair time rate.
					damage -= used / REPAIR_RATE;
					repairDuration -= used;
					used = 0.0f;
				}
				else
				{
					damage = 0.0f;
					used -= repairDuration;
					repairDuration = 0.0f;
					doRepair = false;
				}
			}
			if (!doRepair)
			{
				// Once the work is done, movement resumes toward the next pit point.
				pitStatus = PitStatus.ExitingPit;
			}
		}
	}

	/// <summary>
	/// Writes to the log only for the player car.
	/// </summary>
	private void PlayerLog(string message)
	{
		if (this == Race.race.player)
		{
			Debug.Log(message);
		}
	}
	/// <summary>
	/// Writes into the HUD.watch slot only for the player car.
	/// </summary>
	private void PlayerWatch(int index ,float value)
	{
		if (this == Race.race.player)
		{
			HUD.watch[index] = value;
		}
	}
}
