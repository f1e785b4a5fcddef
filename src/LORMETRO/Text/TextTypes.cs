/*
 * Small data types used by the text layout code: index spans for words, paragraphs and lines; a
 * character-pair key; a group of character indices that share one font style; and FaceData.
 * FaceData wraps a GUIStyle for one font, size and style and caches per-pair widths keyed by
 * KernPair.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LORMETRO.Text {
	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class FontData {
		public FontData() {
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class WordTag {
		/// <summary>
		/// Span in the parsed output text: index of the first character and number of characters.
		/// </summary>
		public int startIdx;
		public int len;
		public WordType type;

		public WordTag( int argStartIdx, int argLen, WordType argType ) {
			startIdx = argStartIdx;
			len = argLen;
			type = argType;
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class ParagraphTag {
		public int startIdx;
		public int len;
		public HorzAlign hAlign;

		public ParagraphTag( int argStartIdx, int argLen, HorzAlign argType ) {
			startIdx = argStartIdx;
			len = argLen;
			hAlign = argType;
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class LineTag {
		public int startIdx;
		public int len;
		public HorzAlign hAlign;

		public LineTag( int argStartIdx, int argLen, HorzAlign argType ) {
			startIdx = argStartIdx;
			len = argLen;
			hAlign = argType;
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class KernPair {
		public char first;
		public char second;

		public KernPair() {
			first = '\0';
			second = '\0';
		}
		public KernPair( char f, char s ) {
			first = f;
			second = s;
		}
		public KernPair( int f, int s ) {
			first = (char)f;
			second = (char)s;
		}

		/// <summary>
		/// Orders pairs by first character, then by second.
		/// </summary>
		public static bool operator <( KernPair lhs, KernPair rhs ) {
			return lhs.first < rhs.first || (lhs.first == rhs.first && lhs.second < rhs.second);
		}
		public static bool operator >( KernPair lhs, KernPair rhs ) {
			return !(lhs < rhs);
		}

		/// <summary>
		/// Value equality, together with GetHashCode, lets FaceData.kerns find a pair that is built
		/// new for each lookup.
		/// </summary>
		public override bool Equals( object obj ) {
			KernPair other = obj as KernPair;
			return (object)other != null && other.first == first && other.second == second;
		}
		public override int GetHashCode() {
			// Both chars are 16-bit, so first fills the high half and second the low half;
			// ('A','V') gives 0x00410056, and distinct pairs get distinct hashes.
			return (first << 16) | second;
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class CharBatch {
		public int fontNum;
		public bool bold;
		public bool italic;
		/// <summary>
		/// Indices of characters drawn with this font number and bold/italic combination.
		/// </summary>
		public List<int> charIdxs = new List<int>();

		public CharBatch( int argFontNum, bool argBold, bool argItalic ) {
			fontNum = argFontNum;
			bold = argBold;
			italic = argItalic;
		}
	}


	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class FaceData {
		public GUIStyle style;
		public Font font;
		public float height;
		public Dictionary<KernPair, float> kerns = new Dictionary<KernPair, float>();

		public FaceData( Font _font, Color color, int size, bool bold, bool italic ) {
			font = _font;
			style = new GUIStyle();
			style.font = font;
			// Zero margin and padding keep CalcSize from adding space around a measured character.
			style.margin = new RectOffset();
			style.padding = new RectOffset();

			if( bold && italic )
				style.fontStyle = FontStyle.BoldAndItalic;
			else if( bold )
				style.fontStyle = FontStyle.Bold;
			else if( italic )
				style.fontStyle = FontStyle.Italic;
			else
				style.fontStyle = FontStyle.Normal;

			SetColor( color );
			style.fontSize = size;
			// Height is the font size value itself, not a measured glyph height.
			height = style.fontSize;
		}

		/// <summary>
		/// Measured once per pair and then cached; the stored value is the rendered width of c1
		/// alone, so c2 only tells cache entries apart.
		/// </summary>
		public float Kern( char c1, char c2 ) {
			KernPair pair = new KernPair( c1, c2 );
			if( !kerns.ContainsKey( pair ) )
				kerns[ pair ] = style.CalcSize( new GUIContent( c1.ToString() ) ).x;
			return kerns[ pair ];
		}

		public Color GetColor() {
			return style.normal.textColor;
		}

		/// <summary>
		/// Sets the same color for all four states so the text does not change color on hover,
		/// focus or press.
		/// </summary>
		public void SetColor( Color color ) {
			style.normal.textColor = color;
			style.hover.textColor = color;
			style.focused.textColor = color;
			style.active.textColor = color;
		}
	}
}
