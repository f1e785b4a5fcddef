/*
 * Alignment options for horizontal and vertical text, plus the word and whitespace token kinds.
 */
namespace LORMETRO.Text
{
	public enum HorzAlign
	{
		Left,
		Center,
		Right,
	}

	public enum VertAlign
	{
		Top,
		Center,
		Bottom,
	}

	public enum WordType
	{
		Whitespace,
		Word,
	}
}
