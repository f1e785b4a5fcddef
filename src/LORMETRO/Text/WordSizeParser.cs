/*
 * Measures each word found by a DelimiterParser in the text produced by a MarkupParser. The
 * constructor runs Process, which walks the words in order. For each character it switches font
 * face when the markup's font number, bold or italic value changes, records the character's x
 * offset within its word and its word index, and advances by FaceData.Kern. Per word it outputs
 * the summed width, the tallest face height, and an advance equal to the width; the accessors
 * return the live collections.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LORMETRO.Text {
	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class WordSizeParser {

		private MarkupParser _markup;
		private DelimiterParser _delimiter;

		/// <summary>
		/// Current face state, starting at font 0, not bold, not italic and with no face loaded; it
		/// carries over from one word to the next.
		/// </summary>
		private uint _wordIdx, _fontNum;
		private bool _bold, _italic;
		private FaceData _fontFace;

		private List<float> _widths = new List<float>();
		private List<float> _heights = new List<float>();
		private List<float> _advances = new List<float>();
		/// <summary>
		/// Keyed by character index in the output text: the offset from the start of its word, and
		/// that word's index.
		/// </summary>
		private Dictionary<int,float> _letterOffsets = new Dictionary<int,float>();
		private Dictionary<int, uint> _letterWordIdxs = new Dictionary<int, uint>();

		///////////////////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////////////// INIT MADNESS
		///////////////////////////////////////////////////////////////////////////
		public WordSizeParser( MarkupParser markup, DelimiterParser delimiter ) {
			_markup = markup;
			_delimiter = delimiter;
			_fontFace = null;
			Process();
		}


		///////////////////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////////////// OUTPUT ACCESS
		///////////////////////////////////////////////////////////////////////////
		public List<float> Widths() {
			return _widths;
		}
		public List<float> Heights() {
			return _heights;
		}
		public List<float> Advances() {
			return _advances;
		}
		public Dictionary<int, float> LetterOffsets() {
			return _letterOffsets;
		}
		public Dictionary<int, uint> LetterWordIdxs() {
			return _letterWordIdxs;
		}

		///////////////////////////////////////////////////////////////////////////
		/////////////////////////////////////////////////////////////////// Process
		///////////////////////////////////////////////////////////////////////////
		private void Process() {
			string outText = _markup.OutText();
			List<WordTag> wordTags = _delimiter.WordTags();

			for( _wordIdx = 0; _wordIdx < wordTags.Count; _wordIdx++ ) {
				WordTag wordTag = wordTags[ (int)_wordIdx ];
				float width = 0;
				float height = 0;

				//
				//process a glyph at a time
				//  widths
				//  advances
				//  position offsets
				//
				int stopIdx = wordTag.startIdx + wordTag.len - 1;//safe?
				// A word of length 0 skips this loop and gets width 0 and height 0. Reading
				// outText[i + 1] at the last character works because OutText includes the '\0'
				// terminator slot.
				for( int i = wordTag.startIdx; i <= stopIdx; i++ ) {
					UpdateFontAndBatch( i );

					//output
					_letterOffsets[ i ] = width;
					_letterWordIdxs[ i ] = _wordIdx;
					// The tallest face in the word wins; glyphs in faces of height 20 and 32 give
					// 32.
					height = Mathf.Max( height, _fontFace.height );

					//move cursor
					width += _fontFace.Kern( outText[ i ], outText[ i + 1 ] );
				}

				//output
				_widths.Add( width );
				_heights.Add( height );
				// Advance is recorded equal to width, with no space between words added here.
				_advances.Add( width );
			}
		}

		//
		//hot swap fonts so we delay the need to load new font assets until we need to
		//  note that unity doesn't care if we load the font for the same size multiple times
		//
		private void UpdateFontAndBatch( int idx ) {
			// A change in font number, bold or italic drops the face; the first call loads one
			// because _fontFace starts null.
			uint newFontNum = _markup.FontAt( idx );
			if( newFontNum != _fontNum ) {
				_fontNum = newFontNum;
				_fontFace = null;
			}		
			bool bold = _markup.BoldAt( idx );
			if( bold != _bold ) {
				_bold = bold;
				_fontFace = null;
			}
			bool italic = _markup.ItalicAt( idx );
			if( italic != _italic ) {
				_italic = italic;
				_fontFace = null;
			}

			if( _fontFace == null )
				_fontFace = UnityText.FindFont( _fontNum, _bold, _italic );
		}
	}
}
