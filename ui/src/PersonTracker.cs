/*
 * Each frame copies the target's X and Z onto this object and keeps its own Y.
 */
using UnityEngine;

public class PersonTracker : MonoBehaviour {
    [SerializeField]
    private Transform target;

    private Transform _transform;

    private void Awake() {
        _transform = transform;
    }

    private void Update() {
        _transform.position = new Vector3(target.position.x, _transform.position.y, target.position.z);
    }
}
