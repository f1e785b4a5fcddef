/// <summary>
/// Ways to combine a painted value: add, subtract, set or multiply.
/// </summary>
public enum MegaPaintMode
{
	Add,
	Subtract,
	Set,
	Multiply,
}
