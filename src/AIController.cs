using UnityEngine;
using System.Collections.Generic;

public class AIController : MonoBehaviour
{
    const float AI_MIN_SPEED          = 0.3f;
    const float AI_BRAKE_LOOK_AHEAD   = 1.5f;
    const float AI_THROTTLE_LOOK_AHEAD = 0.75f;
    const float AI_STEERING_LOOK_AHEAD = 0.7f;
    const float AI_STEERING_EASE_IN   = 0.19f;
    const float AI_THROTTLE_THRESHOLD = 1.01f;
    const float AI_BRAKE_THRESHOLD    = 1.25f;
    const float AI_TOO_SHARP          = 50;
    const float AI_CLOSE_SQUARED      = 6;
    const float AI_COLLISION_LOOK_AHEAD = 0.25f;
    const float AI_CLEARANCE          = 2.5f;
    const float AI_TRACK_WIDTH        = 15;
    const float AI_GAP                = 3;

    Car car;

    /// <summary>
    /// Shared by all AI cars; looked up once by tag and left null when the track has no pit.
    /// </summary>
    static AIPoint pitEntry;
    bool enteringPit = false;

    public AIPoint primaryNode { get; private set; }
    public Vector3 primary { get; private set; }
    public Vector3 previous { get; private set; }
    public float stuck { get; private set; }

    void Awake ()
    {
        car = GetComponent<Car> ();
        // Negative means not recovering; -99 keeps the stuck check idle until a collision sets it.
        stuck = -99;

        if (!pitEntry) {

            GameObject pitEntryObject = GameObject.FindGameObjectWithTag ("PitEntry");
            if (pitEntryObject) {

                pitEntry = pitEntryObject.GetComponent<AIPoint> ();
            }
        }
    }

    void Start ()
    {
        UpdateTarget ();
    }

    void FixedUpdate ()
    {
        DoAI ();
    }

    void DoAI ()
    {
        Car leader = UpdateTarget ();

        if (car.inPit) {

            enteringPit = false;
        }
        else {

            float input = 0f, inputBrake = 0f, inputSteering;

            float speed = car.speed;
            AIPoint lastNode = primaryNode;
            Vector3 path = primary - transform.position;
            // Seconds to reach the target at current speed; infinite or negative when the car is
            // stopped or reversing, which also skips the look-ahead loop.
            float timeToEnd = path.magnitude / speed;
            float idealSpeed = speed;

            ChooseSteeringAndSpeed (path, timeToEnd, out inputSteering, out idealSpeed);

            // Look further down the track for an approaching corner, but
            // only if the AI is about to run out of time to react.

            while (speed > 0 && timeToEnd < AI_BRAKE_LOOK_AHEAD) {

                lastNode = lastNode.next;
                path = lastNode.transform.position - transform.position;
                float simTimeToEnd = path.magnitude / speed;

                float simSteering, simSpeed;
                ChooseSteeringAndSpeed (path, simTimeToEnd, out simSteering, out simSpeed);

                // blend towards the simulated steering direction as we near it

                if (timeToEnd < AI_STEERING_LOOK_AHEAD) {

                    inputSteering = Mathf.Lerp (simSteering, inputSteering, timeToEnd / AI_STEERING_LOOK_AHEAD);
                }

                // if the speed is slower, blend towards the sim speed as we
                // approach to give a bit more of a gradual response.

                if (simSpeed < idealSpeed) {

                    idealSpeed = Mathf.Lerp (simSpeed, idealSpeed, timeToEnd / AI_BRAKE_LOOK_AHEAD);
                }
                else if (timeToEnd < AI_THROTTLE_LOOK_AHEAD) {

                    idealSpeed = Mathf.Lerp (simSpeed, idealSpeed, timeToEnd / AI_THROTTLE_LOOK_AHEAD);
                }

                timeToEnd = simTimeToEnd;
            }

            // each AI has a different nuance on its preferred speed
            idealSpeed *= primaryNode.speedBias;

            // slow down the AI so that it doesn't run into a car ahead
            if (speed > 0 && leader != null) {

                // At least 1 so a stopped leader still gives a usable speed; a braking leader
                // counts as half speed and a lifting one as three quarters.
                float leaderSpeed = Mathf.Max (1f, leader.speed);

                if (leader.currentBrake > 0.5f)
                    leaderSpeed *= 0.5f;
                else if (leader.currentThrottle < 0.5f)
                    leaderSpeed *= 0.75f;

                if (leaderSpeed < idealSpeed) {

                    float distance = Vector3.Distance (transform.position, leader.transform.position) -
                        (car.extents.z + leader.extents.z);

                    // Closing time to the leader's rear bumper; when our speed is not above the
                    // leader's the quotient is negative or infinite, so only a negative result
                    // also caps the speed.
                    if (distance / (speed - leaderSpeed) < AI_COLLISION_LOOK_AHEAD) {

                        idealSpeed = leaderSpeed;
                    }
                }
            }

            // send the steering and speed command to the car
            inputSteering = Mathf.Clamp (inputSteering, -1f, 1f);

            // Small corrections that are easing off are shrunk further to damp weaving on
            // straights.
            if (Mathf.Abs (inputSteering) < 0.1f && Mathf.Abs(inputSteering) < Mathf.Abs(car.inputSteering))
                inputSteering *= 0.51f;

            // convert ideal speed into throttle and brake inputs
            
            idealSpeed = (speed / idealSpeed);
            float brakeThreshold = AI_BRAKE_THRESHOLD;

            if (car.tireCondition < 0.5f) {
                // Worn tyres brake earlier: at tireCondition 0.1 the threshold drops by 0.25 * 0.4
                // = 0.1, to 1.15.
                brakeThreshold -= 0.25f * (0.5f - car.tireCondition);
            }

            if (idealSpeed > brakeThreshold) {

                inputBrake = 1f;
            } else if (idealSpeed <= AI_THROTTLE_THRESHOLD) {

                input = 1f;
                if (car.doneRace)
                    input = 0.5f;
            }

            // get unstuck from a wall or a corner...

            stuck -= Time.deltaTime;

            if (stuck < 0f) {

                if (car.lastCollisionMagnitude > 0f) {
                    
                    // Stuck is flagged only after a collision: either pushing the throttle without
                    // moving, or sliding sideways; it starts a 3 second recovery.
                    if (input >= 0 && car.currentThrottle > 0.1f && speed < 0.01f)
                        stuck = 3f;
                    else if (Mathf.Abs (car.oversteer) > 0.5f)
                        stuck = 3f;
                }

            } else {

                // The first second of recovery only watches; clearing the collision aborts it, and
                // heavy oversteer limits steering.
                if (stuck > 2f) {
                    
                    if (car.lastCollisionMagnitude == 0)
                        stuck = -99;
                    else if (Mathf.Abs (car.oversteer) > 0.2f)
                        inputSteering = Mathf.Clamp (inputSteering, -0.3f, 0.3f);

                } else {
                    
                    // For the last two seconds the car reverses with steering flipped, and any pit
                    // plan is dropped because the route is lost.
                    input = -1f;
                    inputSteering = -inputSteering;

                    CancelPitStop ();
                }
            }

            // When the requested direction opposes the current motion, brake to a stop first
            // instead of driving against it.
            if (input != 0 && speed != 0 && Mathf.Sign (input) != Mathf.Sign (speed)) {
                
                input = 0;
                inputBrake = 1f;
                inputSteering = -inputSteering;
            }

            // Send input to car
            car.SetInput (input, inputBrake, inputSteering);
        }
    }

    void OnDrawGizmos ()
    {
        if (primaryNode) {

            Gizmos.color = Color.yellow;
            Gizmos.DrawLine (transform.position + Vector3.up, primary + Vector3.up);
        }
    }

    public void Load (CarProxy proxy, Dictionary<int, AIPoint> pointDict)
    {
        AIPoint point;

        if (pointDict.TryGetValue (proxy.aiPrimaryNodeId, out point)) {

            primaryNode = point;
        }

        primary = proxy.aiPrimary.ToVector ();
        previous = proxy.aiPrevious.ToVector ();
        stuck = proxy.aiStuck;

        // is the AI car headed into the pit?
        enteringPit = TestEnteringPit ();
    }

    // the next section perceives the world for the AI.

    const float StopDistance = 6f;

    Car UpdateTarget ()
    {
        // Target advances only after the car has moved away from where it last picked a target, so
        // it cannot skip several points in one spot.
        AIPoint newTarget = null;
        Car leader = null;
        float minDistZ = Mathf.Infinity;

        if (!primaryNode) {

            newTarget = Race.race.aiPointHead;

        } else if ((transform.position - previous).sqrMagnitude > StopDistance) {

            // "Nuance problem": we want to progress to the next point as we are about to
            // hit the target, but only if it is going to go the right direction.

            if ((primary - transform.position).sqrMagnitude < StopDistance) {

                newTarget = primaryNode.next;

            } else {

                // but if we have somehow passed the target, then we need to get back and
                // target the point after it.

                float dot = Vector3.Dot (previous - primary, transform.position - primary);

                // A negative dot means the car is on the far side of the target from where it
                // started, so it has passed it.
                if (dot < 0) {

                    newTarget = primaryNode.next;
                }
            }
        }

        if (newTarget != null) {

            // check for the need to pit

            if (Race.enduranceRules && car.pitStart && pitEntry && primaryNode) {

                // are we leaving the pit?

                if (primaryNode == pitEntry) {

                    newTarget = car.pitStart;

                } else if (primaryNode.CompareTag ("PitDecide") && ShouldPit ()) {

                    enteringPit = true;
                    newTarget = pitEntry;
                }
            }

            primaryNode = newTarget;
            previous = transform.position;
        }

        // Target height is flattened to the car's so steering angle only depends on the horizontal
        // plane.
        Vector3 newPrimary = primaryNode.transform.position;
        newPrimary.y = transform.position.y;
        primary = newPrimary;

        bool freeSpaceLeft = true, freeSpaceRight = true;
        bool slotLeft = true, slotRight = true;

        // Squared for comparison with sqrMagnitude; at least track width plus half car width even
        // when slow.
        float lookAheadZ = Mathf.Max (AI_TRACK_WIDTH + car.extents.x, car.speed * AI_COLLISION_LOOK_AHEAD + car.extents.z);
        lookAheadZ *= lookAheadZ;

        Rect leftLaneBounds = new Rect (
                                  -(car.extents.x + AI_TRACK_WIDTH),
                                  -1.1f * car.extents.z,
                                  AI_TRACK_WIDTH,
                                  2.1f * car.extents.z + AI_GAP);

        Rect rightLaneBounds = new Rect (
                                   car.extents.x,
                                   -1.1f * car.extents.z,
                                   AI_TRACK_WIDTH,
                                   2.1f * car.extents.z + AI_GAP);

        Rect aheadBounds = new Rect (
                               -car.extents.x,
                               car.extents.z,
                               2 * car.extents.x,
                               car.speed * AI_COLLISION_LOOK_AHEAD);

        int carCount = Race.race.cars.Length;

        for (int i = 0; i < carCount; i++) {

            Car oCar = Race.race.cars [i];

            if (oCar.gameObject == gameObject)
                continue;

            // test if the target is out of currently-unconsidered bounds
            int waypointDiff = car.waypointIndex - oCar.waypointIndex;

            if (waypointDiff < -Race.race.waypointCount / 2) {
                waypointDiff += Race.race.waypointCount;
            } else if (waypointDiff > Race.race.waypointCount / 2) {
                waypointDiff -= Race.race.waypointCount;
            }

            if (waypointDiff < -3 || waypointDiff > 1)
                continue;

            float sqrDist = Vector3.SqrMagnitude (car.transform.position - oCar.transform.position);

            if (sqrDist > lookAheadZ) {

                // no need to stare at it
                continue;
            }

            // convert the position into our ref frame

            Vector3 opoint = transform.InverseTransformPoint (oCar.transform.position);
            Rect bounds = new Rect (opoint.x - oCar.extents.x, opoint.z - oCar.extents.z, 2 * oCar.extents.x, 2 * oCar.extents.z);

            // check the static bounds
            
            if (leftLaneBounds.Overlaps(bounds))
                freeSpaceLeft = false;

            if (rightLaneBounds.Overlaps(bounds))
                freeSpaceRight = false;

            // check if the leader is within the steering bounds

            if (aheadBounds.Overlaps (bounds)) {
                if (opoint.z - oCar.extents.z < minDistZ) {

                    minDistZ = opoint.z - oCar.extents.z;
                    leader = oCar;
                }

                // just check if we've left one or two cars direct paths in front of us

                if (opoint.x < 0)
                    slotLeft = false;
                else
                    slotRight = false;
            }
        }

        // If both lanes are clear, fall back to whichever side cars directly ahead leave open.
        if (freeSpaceLeft && freeSpaceRight) {

            // when in doubt, assume a straight line
            freeSpaceLeft = slotLeft;
            freeSpaceRight = slotRight;
        }

        float lane = 0f;

        if (!freeSpaceLeft) {

            // Blocked on the left moves the target right, partway toward the node's right width
            // but never more than half of it beyond the clearance.
            float r = primaryNode.spaceRight;
            if (r > AI_CLEARANCE)
                r = 0.5f * (r + AI_CLEARANCE);

            lane += r;
        }

        if (!freeSpaceRight) {

            float l = primaryNode.spaceLeft;
            if (l > AI_CLEARANCE)
                l = 0.5f * (l + AI_CLEARANCE);

            lane -= l;
        }

        primary += lane * transform.right;

        // return the car directly ahead of us
        return leader;
    }

    void ChooseSteeringAndSpeed (Vector3 path, float timeToEnd, out float steering, out float idealSpeed)
    {
        float minSpeed = car.maxSpeed * AI_MIN_SPEED;
        float availSteer = car.AvailSteer ();
        float goodEnoughSteering = car.maxSteer * 0.15f;
        Quaternion heading = Quaternion.LookRotation (path);

        // Signed yaw error in degrees, in [-180, 180].
        float angle = Mathf.DeltaAngle (transform.rotation.eulerAngles.y, heading.eulerAngles.y);
        float easeInTime = AI_STEERING_EASE_IN * Mathf.Lerp (1.1f, 1f, car.tireCondition);

        if (timeToEnd > easeInTime && Mathf.Abs(angle) < AI_TOO_SHARP) {

            // only if we don't need to exert much force on steering
            // do we steer the car gradually

            float recSteering = car.currentSteering * availSteer;

            if (recSteering * angle < 0f)
                recSteering = 0f;

            // at any rate, we don't need the extra correction
            // above what it already needs.

            if (Mathf.Abs (recSteering) < Mathf.Abs (angle)) {

                // Steering eases from the current command toward the full angle, reaching it as
                // time left shrinks to the ease-in time.
                angle = Mathf.Lerp (recSteering, angle, easeInTime / timeToEnd);
            }
        }

        // Steering as a fraction of available lock; can exceed ±1 and is clamped by the caller.
        steering = angle / availSteer;
        idealSpeed = car.maxSpeed;
        angle = Mathf.Abs (angle);

        // impose a minimum speed on AI if the car orientation is way off course
        if (angle > goodEnoughSteering) {

            // Speed drops linearly toward 30 % of max as the heading error goes past 15 % of max
            // steer.
            idealSpeed = Mathf.Lerp (idealSpeed, minSpeed, (angle - goodEnoughSteering) / car.maxSteer);
        }
    }

    bool ShouldPit ()
    {
        bool pit = false;

        if (Race.race.flag == Flags.Green) {

            // pit stop logic
            float lapsRemaining = float.PositiveInfinity;
            if (car.lap > 1)
                lapsRemaining = Race.race.TimeRemaining () / Race.race.bestLap + 1;

            float fuelWindow = car.fuelRemaining * Race.race.baseFuelWindow * 0.9f;

            if (lapsRemaining < 1.5f || (lapsRemaining < 4 && car.position < 3)) {
                
                // Near the end the car pits only for heavy damage or if fuel will not last the
                // remaining laps.
                pit = car.damage > 0.5f || fuelWindow < Mathf.Min(lapsRemaining, 1.1f);
            } else {
                
                pit = car.damage > 0.25f || car.tireCondition < 0.25f || fuelWindow < 1.5f;
            }
        }

        return pit;
    }

    void CancelPitStop ()
    {
        if (enteringPit && TestEnteringPit ()) {

            primaryNode = Race.race.aiPointHead;
            UpdateTarget ();
        }

        enteringPit = false;
    }

    bool TestEnteringPit ()
    {
        bool go = false;

        if (!car.inPit && Race.enduranceRules) {

            go = (primaryNode == pitEntry);

            AIPoint cur = car.pitStart;
            // Walks at most ten points of the pit lane from pitStart, stopping at the PitExit tag,
            // to see if the current target lies on it.
            for (int i = 0; !go && cur && !cur.CompareTag ("PitExit") && i < 10; go = primaryNode == cur, cur = cur.next, i++);
        }

        return go;
    }
}
