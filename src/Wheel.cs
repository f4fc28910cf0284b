/*
 * Keeps a wheel's visible model in step with its WheelCollider each frame. Spin comes from the
 * collider's rpm, or from throttle when a driven wheel barely turns. Steering is clamped to a
 * visible limit, and height follows the suspension contact. InitializeWheel sets up a wheel from a
 * mesh: front wheels steer and rear wheels drive, and the collider gets a default radius,
 * suspension and friction.
 */
using UnityEngine;

public class Wheel : MonoBehaviour {
    
    // The cosmetic wheel model
    public Transform wheelModel;
    
    // Is this wheel steering?
    public bool steering;
    
    // Is this wheel driving?
    public bool driving;
    
    public WheelCollider physics {
        get; private set;
    }
    
    public bool reverseSpin;
    Car car;
    float spin;
    /// <summary>
    /// Used when there is no parent Car; otherwise Awake sets it to twice the car's maxSteer.
    /// </summary>
    float maxVisibleSteering = 15F;
    
    // Find the attached components
    void Awake() {
        physics = GetComponent<WheelCollider>();
        car = GetComponentInParent<Car>();
        if (car) {
            maxVisibleSteering = 2F * car.maxSteer;
        }
    }
    
    // Update model rotation and position to match the physics
	void Update () {
	    if (physics) {
            float rpm = physics.rpm;
	        // A driven wheel under 60 rpm gets a throttle-based spin so wheelspin shows. Example:
	        // throttle 0.5 with oversteer 1 gives 0.5 * 2 * 60 = 60 rpm, used only if larger than
	        // the real value.
	        if (driving && car && Mathf.Abs(rpm) < 60) {
	            float drpm = car.currentThrottle * (1F + Mathf.Abs(car.oversteer)) * 60;
                if (Mathf.Abs(drpm) > Mathf.Abs(rpm)) {
                    rpm = drpm;
                }
	        }
	        // rpm times 6 is degrees per second (360 / 60), so 60 rpm adds 360 degrees each
	        // second.
	        spin += rpm * Time.deltaTime * 6;
	        
	        float steer = 0.0F;
	        if (steering) {
                steer = Mathf.Clamp(
                    physics.steerAngle, -maxVisibleSteering, maxVisibleSteering);
	        }
	        // With reverseSpin the spin angle is negated and steering turns about Z instead of Y.
	        if (reverseSpin) {
	            wheelModel.localRotation = 
	                Quaternion.Euler(0.0F, 0.0F, steer) *
	                Quaternion.Euler(-spin, 0.0F, 0.0F);
	        } else {
	            wheelModel.localRotation = Quaternion.Euler(spin, steer, 0.0F);
	        }
	        
	        WheelHit hit;
	        Vector3 center = new Vector3();
	        if (physics.GetGroundHit(out hit)) {
                // Height is the contact point in wheel space plus the radius, kept within plus or
                // minus suspensionDistance; with no contact the model sits at -suspensionDistance.
                float h = transform.InverseTransformPoint(hit.point).y + physics.radius;
                center.y = Mathf.Clamp(h, -physics.suspensionDistance, physics.suspensionDistance);
	        } else {
	            center.y = -physics.suspensionDistance;
	        }
            wheelModel.position = transform.TransformPoint(center);
	    }
	}
    
    public void InitializeWheel(MeshRenderer mesh, bool front)  {
        // Rear wheels drive and front wheels steer; a WheelCollider is added if none exists.
        driving = !front;
        steering = front;
        physics = GetComponent<WheelCollider>();
        if (!physics) {
            physics = gameObject.AddComponent<WheelCollider>();
        }
        wheelModel = mesh.transform;
        if (wheelModel) {
            transform.position = wheelModel.position;
            if (physics) {
                // Sensible defaults
                if (wheelModel.renderer.bounds.size.y > 0) {
                    // Half the mesh's world height, divided by the X scale to give a local radius.
                    // Example: height 0.6 at scale 2 gives 0.15.
                    physics.radius = wheelModel.renderer.bounds.size.y / 2;
                    physics.radius /= transform.lossyScale.x;
                    physics.suspensionDistance = 0.05F;
                    
                    // The spring is a struct copy, so it must be assigned back for the change to
                    // reach the collider.
                    JointSpring suspensionSpring = physics.suspensionSpring;
                    // Front springs are stiffer, 35 against 10.
                    suspensionSpring.spring = front ? 35 : 10;
                    suspensionSpring.damper = 0.5F;
                    suspensionSpring.targetPosition = 0F;
                    physics.suspensionSpring = suspensionSpring;
                    
                    // Forward grip peaks at slip 1 and falls to half by slip 2.
                    WheelFrictionCurve friction = physics.forwardFriction;
                    friction.extremumSlip = 1F;
                    friction.extremumValue = 20000;
                    friction.asymptoteSlip = 2F;
                    friction.asymptoteValue = 10000;
                    friction.stiffness = 1F;
                    physics.forwardFriction = friction;
                    
                    friction = physics.sidewaysFriction;
                    // Sideways grip peaks earlier, at slip 0.2, and falls to a fifth by slip 0.4.
                    friction.extremumSlip = 0.2F;
                    friction.extremumValue = 10000;
                    friction.asymptoteSlip = 0.4F;
                    friction.asymptoteValue = 2000;
                    friction.stiffness = 1F;
                    physics.sidewaysFriction = friction;
                }
            }
            
        }
    }
}
