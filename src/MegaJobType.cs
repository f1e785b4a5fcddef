/// <summary>
/// Job kinds: modifier work, or normal and tangent calculation for faces or vertices.
/// </summary>
public enum MegaJobType
{
	Modifier,
	FaceNormalCalc,
	VertexNormalCalc,
	FaceTangentCalc,
	VertexTangentCalc,
}
