/*
 * Asks for 30 frames per second and spins the object at 10, 40 and 80 degrees per second about x,
 * y and z.
 */
using UnityEngine;

public class CubeRotation : MonoBehaviour
{
    void Start()
    {
        Application.targetFrameRate = 30;
    }

    void Update()
    {
        var amount = Time.deltaTime * 100;

        var rotation = new Vector3(amount * 0.1f, amount * 0.4f, amount * 0.8f);
        transform.Rotate(rotation);
    }
}
