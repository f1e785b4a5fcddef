/// <summary>
/// Mesh shape kinds: fill, tube, box or ribbon.
/// </summary>
public enum MeshShapeType
{
	Fill,
	Tube,
	Box,
	Ribbon,
}
