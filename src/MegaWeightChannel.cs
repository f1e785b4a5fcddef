/// <summary>
/// Weight channel: red, green, blue, alpha, or None for no channel.
/// </summary>
public enum MegaWeightChannel
{
	Red,
	Green,
	Blue,
	Alpha,
	None,
}
