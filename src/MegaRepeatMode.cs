/// <summary>
/// What happens past the end: loop, clamp or ping-pong.
/// </summary>
public enum MegaRepeatMode
{
	Loop,
	Clamp,
	PingPong,
}
