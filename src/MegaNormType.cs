/// <summary>
/// Three modes to choose from: Normals, Vertices or Average.
/// </summary>
public enum MegaNormType
{
	Normals,
	Vertices,
	Average,
}
