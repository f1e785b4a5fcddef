using UnityEngine;

/// <summary>
/// One spawned piece of the stacking puzzle (the prefab in StackableObject.physicsObject, with a
/// Rigidbody2D). It is held where its spawner button stands while the Left and Right buttons move
/// it; Drop hands it to the physics. Its calls into StackingPuzzle that are private go by message.
/// </summary>
public class StackablePhysicsObject : MonoBehaviour
{
	/// <summary>
	/// Which kind of piece this is: RectBox, SquareBox, Circle, Triangle or Board. It names the
	/// puzzle's Remove handler.
	/// </summary>
	public string kind;
	
	/// <summary>
	/// World units a second while Left or Right is held.
	/// </summary>
	public float moveSpeed = 2f;
	
	private Camera stackingCamera;
	
	private StackingPuzzle puzzle;
	
	private Rigidbody2D body;
	
	private bool isHeld;
	
	private bool isResting;
	
	/// <summary>
	/// Called by the puzzle right after Instantiate: the new piece is held and selected, and its
	/// buttons are shown.
	/// </summary>
	public void FakeConstructor(Camera _stackingCamera, StackingPuzzle _puzzle)
	{
		stackingCamera = _stackingCamera;
		puzzle = _puzzle;
		body = GetComponent<Rigidbody2D>();
		body.isKinematic = true;
		isHeld = true;
		
		puzzle.SelectObject(this);
		puzzle.ShowButtons();
	}
	
	public void DropButtonPressed()
	{
		isHeld = false;
		body.isKinematic = false;
		puzzle.DeselectObject();
	}
	
	public void LeftButtonPressed()
	{
		Move(-moveSpeed * Time.deltaTime);
	}
	
	public void RightButtonPressed()
	{
		Move(moveSpeed * Time.deltaTime);
	}
	
	private void Move(float dx)
	{
		if(isHeld)
		{
			Vector3 position = transform.position;
			position.x += dx;
			transform.position = position;
			// The buttons follow the piece.
			puzzle.ShowButtons();
		}
	}
	
	private void Update()
	{
		if(isHeld)
		{
			return;
		}
		
		// A piece that falls out of the camera's view is taken off the board.
		if(transform.position.y < stackingCamera.transform.position.y - stackingCamera.orthographicSize)
		{
			puzzle.gameObject.BroadcastMessage("StopWinTimer", SendMessageOptions.DontRequireReceiver);
			puzzle.gameObject.BroadcastMessage("Remove" + kind, this, SendMessageOptions.DontRequireReceiver);
			return;
		}
		
		// Any movement cancels a pending win. Coming to rest starts the win timer once every
		// piece is out, i.e. no spawner button is left showing.
		bool resting = body.IsSleeping();
		if(resting != isResting)
		{
			isResting = resting;
			if(!resting)
			{
				puzzle.gameObject.BroadcastMessage("StopWinTimer", SendMessageOptions.DontRequireReceiver);
			}
			else if(AllPiecesOut())
			{
				puzzle.gameObject.BroadcastMessage("StartWinTimer", SendMessageOptions.DontRequireReceiver);
			}
		}
	}
	
	private bool AllPiecesOut()
	{
		return !puzzle.board.spawnerButton.active
			&& !puzzle.rectBox.spawnerButton.active
			&& !puzzle.squareBox.spawnerButton.active
			&& !puzzle.circle.spawnerButton.active
			&& !puzzle.triangle.spawnerButton.active
			&& puzzle.CurrentObject == null;
	}
	
	private void OnCollisionEnter2D(Collision2D collision)
	{
		puzzle.gameObject.BroadcastMessage("PlayCollisionSound", collision.relativeVelocity.sqrMagnitude, SendMessageOptions.DontRequireReceiver);
	}
}
