/*
 * Counts destroyTime down each frame, and a click before the fade jumps straight to it. During the
 * last fadeTime seconds it fades every child IAPErrorText. At 0.2 seconds it unlocks the game and
 * records completion globally, and at zero it destroys itself.
 */
using UnityEngine;

public class HeadphoneScreen : MonoBehaviour {
    public float destroyTime;
    public float fadeTime;
    public bool isScreenDone = false;

    private IAPErrorText[] errorTexts;
	
    void Awake() {
        errorTexts = GetComponentsInChildren<IAPErrorText>();
    }
    
	void Update () {
        destroyTime -= Time.deltaTime;

        // skip to main menu
        if (Input.GetMouseButtonDown(0) && destroyTime > fadeTime) {
            destroyTime = fadeTime;
        }

        // fade text
        if (destroyTime <= fadeTime) {
            foreach (IAPErrorText t in errorTexts) {
                Color c = t.style.normal.textColor;
                // Alpha is the fraction of the fade still remaining, e.g. fadeTime 2 and
                // destroyTime 0.5 give alpha 0.25.
                c.a = destroyTime / fadeTime;
                t.style.normal.textColor = c;
            }
        }

        // unlock game
        if (destroyTime <= 0.2f) {
            FindObjectOfType<UnityGame>().LockGame(false);
            isScreenDone = true;
            LORMETRO.Globals.APP.isHeadphoneScreenDone = isScreenDone;
        }

        // destroy gameObject
        if (destroyTime <= 0f) {
            Destroy(gameObject);
        }
	}
}
