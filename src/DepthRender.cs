using UnityEngine;

/// <summary>
/// 2D rendering is only needed for the GUI, 3D elements need to render in front of the 2D GUI.
/// DepthRender handles the  next render z position.
/// </summary>
internal static class DepthRender
{
	const float GAP = -1.0f;
	const float cursorDepth = -600f;
	// start gap between render of 3d model and 2D, which gets push further but at least needs to have _some_ gap
	const float BEFORE_MODEL_DEPTH = 200f;
	const float AFTER_MODEL_DEPTH = -200f;

	private static float m_nextDepth = 0.0f;

	static float menuDepth = -700f;
	static float awardsDepth = -800f;

	/// <summary>
	/// Call once per frame before any GetNextRenderZ call so the depth counters start from their
	/// base values.
	/// </summary>
	public static void PreUpdate()
	{
		menuDepth = -700f;
		awardsDepth = -800f;
		m_nextDepth = BEFORE_MODEL_DEPTH;
	}

	public static float GetNextRenderZ(bool is3DModel, bool isCursor, bool isMenu, bool isAwardsMenu)
	{
		// The shared depth moves by -1 on every call, including cursor and menu calls. After a 3D
		// model, later 2D items get -201, -202 and so on.
		m_nextDepth += GAP;
 
		if (is3DModel == true)
		{
			m_nextDepth = AFTER_MODEL_DEPTH;
			return 0f;
		}

		if (isCursor == true)
		{
			return cursorDepth;
		}
		
		if(isMenu == true)
		{
			menuDepth += GAP;
			return menuDepth;
		}

		if(isAwardsMenu == true)
		{
			awardsDepth += GAP;
			return awardsDepth;
		}

		return m_nextDepth;
	}
}
