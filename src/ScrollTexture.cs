/*
 * Scrolls the renderer's main texture every frame. Its offset grows by scrollSpeed/100 per second
 * and wraps into [0,1) on both axes.
 */
using UnityEngine;

public class ScrollTexture : MonoBehaviour
{
	public Vector2 scrollSpeed;
	private Vector2 offset = new Vector2 ( 0.0f, 0.0f );
 
	private void Update ()
	{
		offset += scrollSpeed * Time.deltaTime / 100;
 
		offset.x = Mathf.Repeat ( offset.x, 1 );
		offset.y = Mathf.Repeat ( offset.y, 1 );
 
		renderer.material.mainTextureOffset = offset;
	}
}
