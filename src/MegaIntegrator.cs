/// <summary>
/// Integration methods
/// </summary>
public enum MegaIntegrator
{
	/// <summary>
	/// Unity stores enum fields as integers, so new members go at the end to keep saved choices.
	/// </summary>
	Euler,
	Verlet,
	VerletTimeCorrected,
	MidPoint,
}
