/*
 * A mesh button that stays invisible until hovered, then shows the hover texture and the pressed
 * texture. When a click is released over it, it hides again and broadcasts eventName to
 * eventReceiver and its children, optionally passing itself.
 */
using UnityEngine;

public class IAPMenuButton : MonoBehaviour {
    public Texture2D hover;
    public Texture2D pressed;

    public GameObject eventReceiver;
    public string eventName;

    public bool sendThisWithEvent = false;

    private MeshRenderer meshRenderer;

    void Awake() {
        meshRenderer = GetComponent<MeshRenderer>();
        meshRenderer.enabled = false;
        
    }
    void OnMouseEnter() {
        meshRenderer.enabled = true;
        meshRenderer.material.mainTexture = hover;
    }
    void OnMouseExit() {
        meshRenderer.enabled = false;
    }
    void OnMouseDown() {
        meshRenderer.material.mainTexture = pressed;
    }
    void OnMouseUpAsButton() {
        meshRenderer.enabled = false;

        if (eventReceiver != null) {
            if (sendThisWithEvent) {
                // DontRequireReceiver keeps the broadcast from raising an error when no object has
                // a matching method.
                eventReceiver.BroadcastMessage(eventName, this, SendMessageOptions.DontRequireReceiver);
            } else {
                eventReceiver.BroadcastMessage(eventName, SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
