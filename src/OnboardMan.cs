using System.Collections.Generic;
using UnityEngine;
using LORMETRO;

/// <summary>
/// Shows the onboarding hints. Each message is the prefab "Prefabs/Onboarding/<name>" (OB_SPARK,
/// OB_Tasklist, ...), shown once until ResetOnboardMessages. While one is up the game is locked
/// and Globals.APP.isOnboardingActive is set; a click closes it.
/// </summary>
public class OnboardMan
{
	UnityGame		theGame;
	// Names are stored through AcroToUpper. A message counts as shown even when its prefab is
	// missing, so a repeated request is not logged every time.
	List<string>	shownMessages = new List<string>();
	GameObject		currentMessage;

	#region Constructor

	public OnboardMan(UnityGame unityGame)
	{
		theGame = unityGame;
		_InitExternalInterface();
	}

	/// <summary>
	/// Register delegates
	/// </summary>
	void _InitExternalInterface()
	{
		ExternalInterface.RegisterShowOnboardMessage(_ShowOnboardMessage);
		ExternalInterface.RegisterResetOnboardMessages(_ResetOnboardMessages);
	}
	#endregion

	/// <summary>
	/// Ignored while another message is up or when this one was already shown.
	/// </summary>
	void _ShowOnboardMessage(string name)
	{
		if (currentMessage != null || shownMessages.Contains(name.AcroToUpper()))
		{
			return;
		}
		shownMessages.Add(name.AcroToUpper());

		UnityEngine.Object resource = Resources.Load("Prefabs/Onboarding/" + name);
		if (resource == null)
		{
			Debug.Log("can't find onboard message Prefabs/Onboarding/" + name);
			return;
		}
		currentMessage = UnityEngine.Object.Instantiate(resource) as GameObject;
		currentMessage.AddComponent<OnboardMessageCloser>().Open(this);
		Globals.APP.isOnboardingActive = true;
		theGame.LockGame(true);
	}

	void _HideOnboardMessage()
	{
		UnityEngine.Object.Destroy(currentMessage);
		currentMessage = null;
		Globals.APP.isOnboardingActive = false;
		theGame.LockGame(false);
	}

	/// <summary>
	/// Called for a new game and a deleted save: every message may be shown again.
	/// </summary>
	void _ResetOnboardMessages()
	{
		shownMessages.Clear();
	}

	/// <summary>
	/// Put on the shown message; the first click after the frame it opened in closes it.
	/// </summary>
	class OnboardMessageCloser : MonoBehaviour
	{
		OnboardMan	owner;
		float		openTime;

		public void Open(OnboardMan onboardMan)
		{
			owner = onboardMan;
			openTime = Time.time;
		}

		void Update()
		{
			if (Input.GetMouseButtonDown(0) && Time.time > openTime)
			{
				owner._HideOnboardMessage();
			}
		}
	}
}
