/*
 * A button driven by mouse events on its collider: a press broadcasts eventName, with the button
 * itself as argument, to eventReceiver and its children, and plays clickSound if one is set.
 * Continuous buttons repeat the broadcast every frame the pointer stays over them while held.
 */
using UnityEngine;

public class StackingButton : MonoBehaviour 
{
	public GameObject eventReceiver;
	
	public string eventName;
	
	public bool isContinuous;
	
	public string clickSound = string.Empty;
	
	
	private bool pressed;
	
	
	
	private void OnMouseDown()
	{
		pressed = true;
		
		if(eventReceiver != null)
		{
	    	eventReceiver.BroadcastMessage(eventName, this,SendMessageOptions.DontRequireReceiver);
		}
		
		if(clickSound != string.Empty)	
		{
			ExternalInterface.LoadSound(clickSound,(int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0,1,85);
			ExternalInterface.PlaySound((int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, true);	
		}
	}
	
  private void OnMouseOver()
  {
    if(isContinuous && pressed && eventReceiver != null)
    {
      eventReceiver.BroadcastMessage(eventName, this,SendMessageOptions.DontRequireReceiver);
    }
  }
	
	private void OnMouseUpAsButton()
	{
		pressed = false;
	}
	
	/// <summary>
	/// Leaving the collider ends a continuous press even if the mouse is still down.
	/// </summary>
	private void OnMouseExit()
	{
		pressed = false;
	}
}
