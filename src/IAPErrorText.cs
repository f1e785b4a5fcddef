/*
 * Draws a text label each OnGUI pass in a rectangle given as screen fractions, which Awake
 * converts to pixels. The font size scales with screen height. Outside the headphone overlay the
 * text is narrowed and centered, and title entries get fixed placements.
 */
using UnityEngine;

public class IAPErrorText : MonoBehaviour {
    public Font smallFont;
    public Font largeFont;
    public Font ttFont;

    public bool allowRendering = true;
    public string errorText;
    public GUIStyle style;
    public Rect screenRect;

    private Rect screenSpaceRect;
	
	void Awake () {
        Vector2 defaultScreenSize = new Vector2(1280, 800);
        // Scale is relative to an 800-pixel-tall screen, e.g. a height of 1600 gives 2 and a body
        // font size of 42.
        float scaleX = Screen.height / defaultScreenSize.y;

        if (gameObject.transform.parent.name != "UI_Headphones_OVL(Clone)") {
            style.font = ttFont;
            style.fontSize = (int)(21 * scaleX);
            if (gameObject.transform.name == "1-Title") style.fontSize = (int)(41 * scaleX);


            if (screenRect.width >= 0.4f) { screenRect.width = 0.37f; }
            // Centers the box around 0.495 of the screen width, e.g. width 0.37 gives x = 0.31.
            if (screenRect.x <= 0.29f) screenRect.x = 0.495f - screenRect.width / 2f;

            if (gameObject.transform.parent.name == "OB_Tasklist(Clone)") {
                if (gameObject.transform.name == "1-Title") {
                    screenRect.width = 0.31f;
                    screenRect.x = 0.34f;
                }
            } else {
                if (gameObject.transform.name == "1-Title") {
                    screenRect.width = 0.27f;
                    screenRect.x = 0.37f;
                }
            }
        } else {
            style.fontSize = (int)(44 * scaleX);
        }

        
        
        // Computed only once, so later resolution changes don't move or resize the label.
        screenSpaceRect = ConvertToScreenSpace(screenRect);
    }
	
	void OnGUI () {
        if (allowRendering) {
            GUI.Label(screenSpaceRect, errorText, style);
        }
    }

    private Rect ConvertToScreenSpace(Rect rect) {
        return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
    }

    public void SetErrorText(string text, bool shouldAllowRendering = true) {
        // An empty string keeps the previous text while still updating the rendering flag.
        if (text != string.Empty) {
            errorText = text;
        }
        allowRendering = shouldAllowRendering;
    }
}
