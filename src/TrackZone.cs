/*
 * Trigger volume that reports each entering car to that car, along with its zone and parent race.
 */
using UnityEngine;

public class TrackZone : MonoBehaviour {

	private Race race;

	public int zone = -1;

	void Start() {
		race = GetComponentInParent<Race>();
	}

	void OnTriggerEnter(Collider other) {
		var car = other.gameObject.GetComponentInParent<Car>();
		if (car)
			car.EnterZone(this, race);
	}
}
