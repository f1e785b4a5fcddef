using System;
using LORMETRO;

/// <summary>
/// Bridges the external interface to a single StackingPuzzle instance; only the most recently
/// created puzzle is tracked.
/// </summary>
public class StackMan
{
	// The actual puzzle object
	StackingPuzzle stackingPuzzle;
	
	#region Constructor
	
	
	public StackMan()
	{
		_InitExternalInterface();		
	}
	
	/// <summary>
	/// Register delegates
	/// </summary>
	void _InitExternalInterface()
	{
		ExternalInterface.RegisterIsStackingPuzzleComplete(_IsStackingPuzzleComplete);
		ExternalInterface.RegisterCreateStackingPuzzle(_CreateStackingPuzzle);
		ExternalInterface.RegisterDestroyStackingPuzzle(_DestroyStackingPuzzle);
	}
	#endregion
	
	void _CreateStackingPuzzle (bool isSenior)
	{
		//load and instantiate the puzzle prefab
		UnityEngine.Object resource = UnityEngine.Resources.Load("Prefabs/Stacking/StackingPuzzle", typeof(UnityEngine.GameObject));
		// Instantiate is given no position, so the prefab's own position is kept unless the
		// wide-screen branch below overrides it.
		UnityEngine.GameObject puzzleObject = UnityEngine.Object.Instantiate(resource) as UnityEngine.GameObject;
		
		//if we are wide screen, move the puzzle over a bit.
		if(!Globals.APP.fourByThree){
		    if(Globals.APP.uiFrameRight)
			    puzzleObject.transform.position = new UnityEngine.Vector3(99.58f,-0.935f,198.5f);
		    else
				puzzleObject.transform.position = new UnityEngine.Vector3(100.462f,-0.935f,198.5f);
			// also need to scale, to accommodate wider aspect ratio
			puzzleObject.transform.localScale = new UnityEngine.Vector3(1.1611f, 1.1594f, 1f);
		}
		
		//get component for later reference
		stackingPuzzle = puzzleObject.GetComponent<StackingPuzzle>();
		// SetIsSenior runs right after Instantiate, so the posts follow difficulty before the
		// first frame.
		if(stackingPuzzle != null)
		{
			stackingPuzzle.SetIsSenior(isSenior);
		}
	}
	
	void _DestroyStackingPuzzle ()
	{
		if(stackingPuzzle != null)
		{
			// The reference is not cleared, so a later completion query can still read the
			// destroyed component.
			stackingPuzzle.Destroy();
		}
	}
	
	
	/// <summary>
	/// Reports false when no puzzle has been created yet.
	/// </summary>
	bool _IsStackingPuzzleComplete ()
	{
		if(stackingPuzzle != null)
		{
			return stackingPuzzle.isPuzzleComplete;
		}
		else
		{
			return false;
		}
	}

}
