/*
 * Creates an effect prefab under this object and replays its particle systems at intervals. Start
 * creates the prefab and picks the first interval. While isActive is set, Update advances a timer,
 * and once the timer reaches the interval it calls PlayOnce and picks a new one. The new interval
 * is random within randomRateRange or equals manualRate. PlayOnce also arms a two-second countdown
 * that shows an onboarding message once.
 */
using System;
using UnityEngine;

public class VfxInteractionScript : MonoBehaviour 
{
	private GameObject			go;
	public bool					useManualRate;
	private bool				last_useManualRate;
	public float				manualRate				= 1.0f;
	private float				last_manualRate			= 1.0f;
	public Vector2				randomRateRange			= new Vector2(15.0f, 60.0f);
	private float				Rate 					= 1.0f;
	private float				timer;
	public bool					isActive;

	// Onboarding	
	private float				obTimer;
	private bool				obActive;
	private float				obDelay;

	
	void Start() 
	{
		UnityEngine.Object	asset	= Resources.Load( "Prefabs/VFX/vfx_interaction" );
	
		go = Instantiate( asset ) as GameObject;
		go.transform.parent = transform;
		go.transform.localPosition = Vector3.zero;
		go.transform.localRotation = Quaternion.identity;
		go.transform.localScale = new Vector3(1,1,0);

		//set the initial values
		SetRandomRange();
		
		isActive = true;
	}
	
	/// <summary>
	/// Restarts the countdown and picks the next interval; the random choice uses Unity's float
	/// Random.Range between x and y.
	/// </summary>
	public void SetRandomRange()
	{
		timer = 0.0f;

		if(!useManualRate)
		{
			// set a random range
			Rate = UnityEngine.Random.Range(randomRateRange.x, randomRateRange.y);	
		}
		else
		{
			// use the manual rate
			Rate = manualRate;	
		}
	}
	
	public void Play()
	{
		// Resumes ticking from zero with the interval that was already chosen.
		timer = 0;
		isActive = true;
	}
	
	public void PlayOnce()
	{
		timer = 0;
		
		ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>();
		foreach(ParticleSystem p in particles)
		{
			p.particleSystem.Play();
		}
		
		TriggerOnboarding(2.0f);
	}
	
	public void Stop()
	{
		// Only the first ParticleSystem found in the hierarchy is checked and stopped.
		if(go.GetComponentInChildren<ParticleSystem>().isPlaying == true)
		{
			go.GetComponentInChildren<ParticleSystem>().Stop();
		}
		
		isActive = false;
		timer = 0;
	}
			
	void Update()
	{
		// Editing manualRate forces manual mode and restarts the interval; last_manualRate starts
		// at 1 to match the default.
		if( last_manualRate != manualRate )
		{
			useManualRate = true;
			
			SetRandomRange();
			timer = 0.0f;
			last_manualRate = manualRate;
		}

		// This also fires on the frame when the block above turns manual mode on, which repeats
		// SetRandomRange with the same result.
		if ( last_useManualRate != useManualRate )
		{
			// user changed the bool from the inspector
			
			SetRandomRange();
			timer = 0.0f;
			last_useManualRate = useManualRate;
		}
		
		if ( isActive == true )
		{
			timer += Time.deltaTime;
			
			// Timer is rounded up to whole seconds: with a Rate of 15 this fires once the timer
			// passes 14.
			if(Mathf.Ceil(timer) >= Rate)
			{
				PlayOnce();
				SetRandomRange();
				timer = 0.0f;
			}
			
			// check for onboarding
			if ( obActive == true )
			{
				obTimer += Time.deltaTime;
				
				// Same rounding as above: with a delay of 2, the message appears after just over 1
				// second. It only counts while isActive is set.
				if ( Mathf.Ceil( obTimer ) >= obDelay )
				{
					ExternalInterface.ShowOnboardMessage("OB_SPARK");
					obTimer = 0;
					obActive = false;
				}
			}
		}
	}
	
	void TriggerOnboarding( float delay )
	{
		obDelay = delay;
		obActive = true;
	}
}
