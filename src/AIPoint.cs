/*
 * Marks one point of a linked waypoint path, with its free space on each side and a speed
 * multiplier. A point with no successor links back to the race's head point at Start, which closes
 * the loop.
 */
using UnityEngine;

public class AIPoint : MonoBehaviour
{
    public AIPoint next;
    public AIPoint prev;
    public float spaceLeft = 10f;
    public float spaceRight = 10f;
    [Range (0, 2)]
    public float speedBias = 1f;

    public int pointId = -1;

    void Start ()
    {
        if (!next) {
            next = Race.race.aiPointHead;
        }
    }

    void OnDrawGizmos ()
    {
        if (next) {

            Gizmos.color = Color.magenta;
            Gizmos.DrawLine (transform.position, next.transform.position);
        }

        // The gizmo colour moves from magenta toward cyan as speedBias rises: 0 gives (1,0,1), 1
        // gives (0.5,0.5,1) and 2 gives (0,1,1).
        Gizmos.color = new Color (1f - 0.5f * speedBias, 0.5f * speedBias, 1f);

        Vector3 forward = Vector3.forward;
        if (prev) {

            forward = transform.position - prev.transform.position;
            forward.y = 0f;
        }

        Quaternion rotation = new Quaternion ();
        rotation.SetFromToRotation (Vector3.forward, forward);

        Gizmos.DrawLine (transform.position, transform.position + rotation * (spaceLeft * Vector3.left));
        Gizmos.DrawLine (transform.position, transform.position + rotation * (spaceRight * Vector3.right));
    }

    static int maxId = -1;

    /// <summary>
    /// A point with a negative id takes the next counter value. An explicit id above the counter
    /// raises the counter, so ids handed out later follow it.
    /// </summary>
    void OnValidate ()
    {
        if (pointId < 0) {

            pointId = ++maxId;

        } else if (pointId > maxId) {

            maxId = pointId;
        }
    }
}
