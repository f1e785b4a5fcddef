/// <summary>
/// Rubber presets: custom, soft or hard rubber, jelly, and soft latex.
/// </summary>
public enum MegaRubberType
{
	Custom,
	SoftRubber,
	HardRubber,
	Jelly,
	SoftLatex,
}
