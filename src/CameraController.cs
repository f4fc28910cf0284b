/*
 * Runs a chase camera that sits behind and above a target rigidbody along its travel direction and
 * looks toward a point ahead of it. SetTarget places the camera straight into that pose from the
 * target's local axes. After that, each FixedUpdate moves and turns it toward the pose, with
 * capped speeds. The first instance to wake becomes the static mainCamera. FixedUpdate reads
 * target without checking it, so a target must be set first.
 */
using System;
using UnityEngine;

public class CameraController : MonoBehaviour
{
    const float FacingThreshold = 0.5f;
    const float MovingThreshold = 5.0f;

    public static CameraController mainCamera = null;

    Transform target;
    public float followDistance = 5f;
    public float focusDistance = 5f;
    public float height = 2.25f;
    public float maxRotSpeed = 180f;
    public float minChaseSpeed = 10f;

    void Awake ()
    {
        if (!mainCamera)
            mainCamera = this;
    }

    void Start ()
    {
        if (target) {
            SetTarget (target);
        }
    }

    void FixedUpdate ()
    {
        Vector3 up = Vector3.up;
        Vector3 dir;

        // Get direction we're facing
        Vector3 localVelocity = target.InverseTransformDirection (target.rigidbody.velocity);

        // Below MovingThreshold forward speed, the direction comes from the target's facing rather
        // than its velocity. Between 0.5 and 5 the two are blended. For example, a local z speed
        // of 2.75 gives a weight of (2.75-0.5)/4.5 = 0.5.
        if (localVelocity.z < MovingThreshold) {

            Vector3 fwd = target.forward;

            float ang = Vector3.Angle (up, fwd);

            // If the target is going straight-up, make a guess about the forward direction
            // and use it instead for the chase-cam (helpful for god mode only)
            if (ang > 135f || ang < 45f) {

                Car car = target.GetComponent<Car> ();
                if (car && car.waypoint) {

                    fwd = car.waypoint.transform.position - target.position;
                    fwd.y = 0f;

                    // When the waypoint is within 2 units (squared distance under 4), the next
                    // waypoint is used so the flattened vector is not near zero before
                    // normalizing.
                    if (fwd.sqrMagnitude < 4f && car.waypoint.next) {
                        fwd = car.waypoint.next.transform.position - target.position;
                        fwd.y = 0f;
                    }

                    fwd.Normalize ();
                }
            }

            if (localVelocity.z <= FacingThreshold) {
                
                dir = fwd;

            } else {
                
                dir = Vector3.Lerp (fwd, target.rigidbody.velocity.normalized, (localVelocity.z - FacingThreshold) / (MovingThreshold - FacingThreshold));
            }

        } else {

            dir = target.rigidbody.velocity.normalized;
        }

        Vector3 offset = -followDistance * dir + height * up;
        Vector3 focus = focusDistance * dir;

        Quaternion lookRot = Quaternion.LookRotation (focus - offset);

        Vector3 destPos = target.position + offset;
        // The allowed speed is minChaseSpeed plus the target's speed. If the destination is
        // farther away than one second of that speed, the speed becomes the distance itself, so
        // the gap closes in about one second.
        float minSpeed = minChaseSpeed + localVelocity.magnitude;
        float maxRot = maxRotSpeed;

        // If the car is accelerating very quickly, cheat and pop the camera
        // to try and keep up with it
        if (minSpeed * minSpeed < (destPos - transform.position).sqrMagnitude) {
            minSpeed = (destPos - transform.position).magnitude;
        } else if (localVelocity.z < MovingThreshold && Quaternion.Angle (transform.rotation, lookRot) < 45f) {
            // Make the cam less floaty at low speed
            maxRot = Mathf.Lerp (0.25f * maxRot, maxRot, localVelocity.z / MovingThreshold);
        }

        // god mode
        if (target.rigidbody.isKinematic)
            minSpeed = Mathf.Max (minSpeed, 1000f);

        transform.position = Vector3.MoveTowards (transform.position, destPos, minSpeed * Time.deltaTime);

        transform.rotation = Quaternion.RotateTowards (transform.rotation, lookRot, maxRot * Time.deltaTime);
    }

    public void SetTarget (Transform t)
    {
        target = t;

        // This term is the target's forward travel in one fixed step. It pushes the camera that
        // much farther back and pulls the focus point that much closer.
        float carZPlanningTerm = target.InverseTransformDirection (target.rigidbody.velocity).z * Time.fixedDeltaTime;


        Vector3 p1 = new Vector3 (0f, height, -(followDistance + carZPlanningTerm));
        Vector3 p2 = new Vector3 (0f, 0f, focusDistance - carZPlanningTerm);

        // p1 and p2 are in the target's local space, so the starting pose follows the target's
        // orientation, not its velocity.
        transform.rotation = Quaternion.LookRotation (target.TransformDirection (p2 - p1));
        transform.position = target.TransformPoint (p1);
    }
}
