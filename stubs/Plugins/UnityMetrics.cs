// Stands in for the analytics receiver UnityMetrics (a scene component): it only logs the events.
using UnityEngine;

public class UnityMetrics : MonoBehaviour
{
	public void LogOnBuyEvent(float timeRemaining, int nagsRemaining, bool didRestorePurchase)
	{
		Debug.Log("UnityMetrics: buy, trial time remaining " + timeRemaining + ", nags remaining " + nagsRemaining + ", restored " + didRestorePurchase);
	}
}
