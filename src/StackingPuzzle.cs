/*
 * Runs the stacking puzzle: spawner buttons call the Spawn methods, which instantiate a limited
 * number of each shape and track them in currentObjects, and the Remove methods give a slot back
 * and destroy the piece. One piece at a time can be selected; while one is selected no new shape
 * spawns, and the drop, left and right handlers forward to it. StartWinTimer begins a one-second
 * countdown that Update turns into isPuzzleComplete, a sound and sleeping bodies unless
 * StopWinTimer cancels it first. The junior or senior mode set by SetIsSenior picks the shape
 * limits and whether the posts show.
 */
using UnityEngine;
using System.Collections.Generic;

public class StackingPuzzle : MonoBehaviour 
{
	
	public GameObject leftPost;
	
	public GameObject rightPost;
	
	public GameObject objectButtons;
	
	public StackableObject board;
	
	public StackableObject rectBox;
	
	public StackableObject squareBox;
	
	public StackableObject circle;
	
	public StackableObject triangle;
	
	public bool isPuzzleComplete;
	
	/// <summary>
	/// Selected piece; null when none is selected, which is the only state in which spawning is
	/// allowed.
	/// </summary>
	private StackablePhysicsObject currentObject;
	
	private bool isSenior;
	
	/// <summary>
	/// Seconds left before the stack counts as complete; zero means no countdown is running.
	/// </summary>
	private float winTimer;
	
	private Camera stackingCamera;
	
	private string[] lowCollisionSounds = new string[] { "StackCollideLow1_SFX", "StackCollideLow2_SFX", "StackCollideLow3_SFX" };
	
	private string mediumCollisionSound = "StackCollideMedium_SFX";
	
	private string highCollisionSound = "StackCollideHigh_SFX";
	
	
	/// <summary>
	/// Every spawned piece still in play; Destroy and the win handling both iterate it.
	/// </summary>
	private List<StackablePhysicsObject> currentObjects = new List<StackablePhysicsObject>();
	
	public StackablePhysicsObject CurrentObject
	{
		get
		{
			return currentObject;
		}
	}
	
	private void Awake()
	{
		// Needs a GameObject named CAM_Background with a Camera, else Awake throws; the camera is
		// handed to each spawned piece.
		stackingCamera = GameObject.Find("CAM_Background").GetComponent<Camera>();
		objectButtons.SetActive(false);
		// On non-4:3 screens each shape template gets the same widening scale StackMan applies to
		// the puzzle root.
		if(!LORMETRO.Globals.APP.fourByThree)
		{
			board.physicsObject.transform.localScale = new Vector3(1.1611f, 1.1594f, 1f);
			rectBox.physicsObject.transform.localScale = new Vector3(1.1611f, 1.1594f, 1f);
			squareBox.physicsObject.transform.localScale = new Vector3(1.1611f, 1.1594f, 1f);
			circle.physicsObject.transform.localScale = new Vector3(1.1611f, 1.1594f, 1f);
			triangle.physicsObject.transform.localScale = new Vector3(1.1611f, 1.1594f, 1f);
		}
	}
	
	private void Update()
	{
		// Example: StartWinTimer sets 1; with frames of 0.02 s the countdown reaches zero after
		// about 50 frames, and the branch below runs once because winTimer is then pinned to 0.
		if(winTimer > 0)
		{
			winTimer -= Time.deltaTime;
			
			if(winTimer <= 0)
			{
				isPuzzleComplete = true;
				winTimer = 0;
				
				ExternalInterface.LoadSound("StackAllStacked_SFX",(int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN6,1,85);
				ExternalInterface.PlaySound((int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN6, true);
				
				// Putting every body to sleep stops the finished stack from being simulated
				// further.
				foreach(StackablePhysicsObject item in currentObjects)
				{
					Rigidbody2D body = item.GetComponent<Rigidbody2D>();
					body.Sleep();
				}
				
			}
		}
	}
	
	private void OnDropButtonPressed()
	{
		if(currentObject != null)
		{
			currentObject.DropButtonPressed();
		}
	}
	
	private void OnRightButtonPressed()
	{
		if(currentObject != null)
		{
			currentObject.RightButtonPressed();
		}
	}
	
	private void OnLeftButtonPressed()
	{
		if(currentObject != null)
		{
			currentObject.LeftButtonPressed();
		}
	}
	
	public void SetIsSenior(bool _isSenior)
	{
		isSenior = _isSenior;
		
		// The two posts show only in junior mode.
		leftPost.SetActive(!isSenior);
		rightPost.SetActive(!isSenior);
	}
	
	public void SelectObject(StackablePhysicsObject stackablePhysicsObject)
	{
		currentObject = stackablePhysicsObject;
	}
	
	public void DeselectObject()
	{
		currentObject = null;
		objectButtons.SetActive(false);
	}
	
	public void ShowButtons()
	{
		// Needs a selected piece; called with none it throws on currentObject.
		Vector3 buttonPosition = currentObject.gameObject.transform.position;
		
		// The depth is fixed at -1 whatever the piece's own z, so the buttons always sit on one
		// depth plane.
		buttonPosition.z = -1;
		
		objectButtons.transform.position = buttonPosition;
		
		objectButtons.SetActive(true);
	}
	
	/// <summary>
	/// The Destroy calls inside resolve to Unity's Object.Destroy, since this parameterless method
	/// cannot take a GameObject; pieces go first, then the puzzle root.
	/// </summary>
	public void Destroy()
	{
		foreach(StackablePhysicsObject item in currentObjects)
		{
			Destroy(item.gameObject);
		}
		
		Destroy(gameObject);
	}
	
	private void SpawnRectBox(StackingButton pressedButton)
	{
		// A new shape is refused while another piece is selected.
		if(currentObject == null)
		{
			SpawnStackableObject(rectBox, pressedButton);
		}
	}
	
	private void SpawnSquareBox(StackingButton pressedButton)
	{
		if(currentObject == null)
		{
			SpawnStackableObject(squareBox, pressedButton);
		}
	}
	
	private void SpawnCircle(StackingButton pressedButton)
	{
		if(currentObject == null)
		{
			SpawnStackableObject(circle, pressedButton);
		}
	}
	
	private void SpawnTriangle(StackingButton pressedButton)
	{
		if(currentObject == null)
		{
			SpawnStackableObject(triangle, pressedButton);
		}
	}
	
	private void SpawnBoard(StackingButton pressedButton)
	{
		if(currentObject == null)
		{
			SpawnStackableObject(board, pressedButton);
		}
	}
	
	private void SpawnStackableObject(StackableObject stackableObject, StackingButton pressedButton)
	{
		// Example: with maxAvailableJR 2 in junior mode and one piece out, the count becomes 2,
		// reaches the limit and the pressed button hides; no third piece can spawn until a Remove
		// frees a slot.
		int maxAvailable = (isSenior) ? stackableObject.maxAvailableSR : stackableObject.maxAvailableJR;
		
		if(stackableObject.currentObjectCount < maxAvailable)
		{
			stackableObject.currentObjectCount++;
			if(stackableObject.currentObjectCount >= maxAvailable)
			{
				pressedButton.gameObject.SetActive(false);
			}
			
			// The piece appears at the pressed button's position with no rotation.
			GameObject newStackable = Instantiate(stackableObject.physicsObject, pressedButton.transform.position, Quaternion.identity) as GameObject;
			StackablePhysicsObject stackablePhysicsObject = newStackable.GetComponent<StackablePhysicsObject>();
			stackablePhysicsObject.FakeConstructor(stackingCamera, this);
			currentObjects.Add(stackablePhysicsObject);
		}
	}
	
	private void RemoveRectBox(StackablePhysicsObject objectToRemove)
	{
		// Giving back a slot re-enables the spawner button whenever the count is under the limit
		// again, even if it was never hidden.
		rectBox.currentObjectCount--;
		
		int maxAvailable = (isSenior) ? rectBox.maxAvailableSR : rectBox.maxAvailableJR;
		
		if(rectBox.currentObjectCount < maxAvailable)
		{
			rectBox.spawnerButton.SetActive(true);
		}
		
		// Dropping the piece from the list keeps Destroy and the win handling from reaching it
		// later.
		currentObjects.Remove(objectToRemove);
		
		Destroy(objectToRemove.gameObject);
	}
	
	private void RemoveSquareBox(StackablePhysicsObject objectToRemove)
	{
		squareBox.currentObjectCount--;
		
		int maxAvailable = (isSenior) ? squareBox.maxAvailableSR : squareBox.maxAvailableJR;
		
		if(squareBox.currentObjectCount < maxAvailable)
		{
			squareBox.spawnerButton.SetActive(true);
		}
		
		currentObjects.Remove(objectToRemove);
		
		Destroy(objectToRemove.gameObject);
	}
	
	private void RemoveCircle(StackablePhysicsObject objectToRemove)
	{
		circle.currentObjectCount--;
		
		int maxAvailable = (isSenior) ? circle.maxAvailableSR : circle.maxAvailableJR;
		
		if(circle.currentObjectCount < maxAvailable)
		{
			circle.spawnerButton.SetActive(true);
		}
		
		currentObjects.Remove(objectToRemove);
		
		Destroy(objectToRemove.gameObject);
	}
	
	private void RemoveTriangle(StackablePhysicsObject objectToRemove)
	{
		triangle.currentObjectCount--;
		
		int maxAvailable = (isSenior) ? triangle.maxAvailableSR : triangle.maxAvailableJR;
		
		if(triangle.currentObjectCount < maxAvailable)
		{
			triangle.spawnerButton.SetActive(true);
		}
		
		currentObjects.Remove(objectToRemove);
		
		Destroy(objectToRemove.gameObject);
	}
	
	private void RemoveBoard(StackablePhysicsObject objectToRemove)
	{
		board.currentObjectCount--;
		
		int maxAvailable = (isSenior) ? board.maxAvailableSR : board.maxAvailableJR;
		
		if(board.currentObjectCount < maxAvailable)
		{
			board.spawnerButton.SetActive(true);
		}
		
		currentObjects.Remove(objectToRemove);
		
		Destroy(objectToRemove.gameObject);
	}
	
	private void StartWinTimer()
	{
		// Calling again restarts a fresh second; StopWinTimer zeroes it so Update skips the
		// countdown.
		winTimer = 1f;
	}
	
	private void StopWinTimer()
	{
		winTimer = 0;
	}
	
	private void PlayCollisionSound(float sqrMagnitude)
	{		
		// Thresholds are squared magnitudes: 225 is 15 squared and 25 is 5 squared. Example: a
		// magnitude of 10 gives 100, the medium sound at volume 75; below 1 no sound plays.
		if(sqrMagnitude >= 225)
		{
			ExternalInterface.LoadSound(highCollisionSound, (int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, 1, 100);
			ExternalInterface.PlaySound((int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, true);
		}
		else if(sqrMagnitude >= 25)
		{
			ExternalInterface.LoadSound(mediumCollisionSound, (int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, 1, 75);
			ExternalInterface.PlaySound((int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, true);
		}
		else if(sqrMagnitude >= 1)
		{
		    // Range with int bounds excludes the upper bound, so each of the three low sounds can
		    // be picked.
		    string pickedSound = lowCollisionSounds[UnityEngine.Random.Range(0, lowCollisionSounds.Length)];
		    
			ExternalInterface.LoadSound(pickedSound, (int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, 1, 50);
			ExternalInterface.PlaySound((int)LORMETRO.CSound.Channels.SS_SPEC_EFFECT_CHAN0, true);
		}
	}
}
