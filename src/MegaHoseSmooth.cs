/// <summary>
/// Hose smoothing choices, plus a second enum for round, rectangle or D-shaped sections.
/// </summary>
public enum MegaHoseSmooth
{
	SMOOTHALL,
	SMOOTHNONE,
	SMOOTHSIDES,
	SMOOTHSEGS,
}

public enum MegaHoseType
{
	Round,
	Rectangle,
	DSection,
}
