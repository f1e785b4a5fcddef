/*
 * Turns the object by -degreesToRotate about z every rotationTick seconds, at most one step per
 * frame.
 */
using UnityEngine;

public class IncrementalRotation : MonoBehaviour {
    public float degreesToRotate;
    public float rotationTick;

    private float timer = 0f;

	void Update () {
        timer += Time.deltaTime;

        if (timer >= rotationTick) {
            transform.Rotate(new Vector3(0, 0, -degreesToRotate));
            // Subtracting the tick keeps the leftover time, so the steps don't drift.
            timer -= rotationTick;
        }
	}
}
