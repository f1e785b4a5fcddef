/*
 * Turns markup text into plain text plus per-character style arrays. The constructor sizes every
 * buffer to the raw length plus one and runs Process. Process scans the raw text once, consuming
 * recognised tags, copying printable characters and skipping the rest. A style tag writes a
 * keyframe, a value with bit 0x80 set, at the index of the next output character, and
 * FillOutArrays copies each keyframe forward to the characters after it. Accessors clamp the index
 * and mask off the keyframe bit; the raw text is dropped once parsing ends.
 */
using UnityEngine;
using System;

namespace LORMETRO.Text {
	/////////////////////////////////////////////////////////////////////////////
	/////////////////////////////////////////////////////////////////////////////
	public class MarkupParser {


		///////////////////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////// INTERAL MADNESS ////
		///////////////////////////////////////////////////////////////////////////
		private char[] destText;
		/// <summary>
		/// Count of characters written to destText; a tag read now writes its keyframe at this
		/// index.
		/// </summary>
		private int destLen;


		/// <summary>
		/// One vertical alignment for the whole text; the last vertical tag read wins.
		/// </summary>
		private VertAlign vertAlign;
		/// <summary>
		/// One slot per output character: the low seven bits hold the value, and bit 0x80 marks a
		/// slot a tag set.
		/// </summary>
		private uint[] fonts;
		private uint[] colors;
		private uint[] bolds;
		private uint[] bg_boxes;
		private uint[] italics;
		private uint[] hAligns;

		private int rawTextIdx;
		private int rawTextLen;
		private string rawText;

		private const uint keyframeMask = 0x80;
		private const uint dataMask = 0x7F;


		///////////////////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////////////// INIT MADNESS
		///////////////////////////////////////////////////////////////////////////
		public MarkupParser( string argRawText ) {
			rawText = argRawText;
			rawTextLen = rawText.Length;
			// The extra slot holds the '\0' terminator and lets a tag after the last character
			// write at index destLen, which never exceeds the raw length.
			int bufLen = rawTextLen + 1;

			destText = new char[ bufLen ];
			destLen = 0;

			fonts = new uint[ bufLen ];
			colors = new uint[ bufLen ];
			bolds = new uint[ bufLen ];
			italics = new uint[ bufLen ];
			hAligns = new uint[ bufLen ];
			bg_boxes = new uint[ bufLen ];

			Process();

			// Accessors read only the output arrays, so the raw text is released after parsing.
			rawTextLen = 0;
			rawText = null;
		}

		private MarkupParser( MarkupParser rhs ) {
		}

		
		///////////////////////////////////////////////////////////////////////////
		////////////////////////////////////////////////////////////// OUtput ACCESS
		///////////////////////////////////////////////////////////////////////////
		public string OutText() {
			// The string spans the whole buffer, so it includes the '\0' at destLen and any zero
			// slots after it; OutTextLen gives the real length.
			return new string( destText );
		}
		public int OutTextLen() {
			return destLen;
		}

		public VertAlign VertAlign() {
			return vertAlign;
		}
		public uint FontAt( int idx ) {
			// Clamp keeps the index inside the output, and the mask strips the keyframe bit that
			// tag positions keep.
			return fonts[ Clamp( idx ) ] & dataMask;
		}
		public uint ColorAt( int idx ) {
			return colors[ Clamp( idx ) ] & dataMask;
		}
		public bool BoldAt( int idx ) {
			return (bolds[ Clamp( idx ) ] & dataMask) != 0;//not safe
		}
		public bool ItalicAt( int idx ) {
			return (italics[ Clamp( idx ) ] & dataMask) != 0;//not safe
		}
		public bool BackgroundBoxAt( int idx ) {
			return (bg_boxes[ Clamp( idx ) ] & dataMask) != 0;//not safe
		}
		/// <summary>
		/// Values 0, 1 and 2 map to left, center and right; anything else falls back to left.
		/// </summary>
		public HorzAlign HorzAlignAt( int idx ) {
			uint val = hAligns[ Clamp( idx ) ] & dataMask;
			if( val == 0 )
				return HorzAlign.Left;
			else if( val == 1 )
				return HorzAlign.Center;
			else if( val == 2 )
				return HorzAlign.Right;

			return HorzAlign.Left;
		}


		///////////////////////////////////////////////////////////////////////////
		/////////////////////////////////////////////////////////////////// Process
		///////////////////////////////////////////////////////////////////////////
		private void Process() {

			//defaults
			fonts[ 0 ] = (8 + 124) | keyframeMask;			
			// Defaults are keyframes at index 0 so the fill pass has a starting value, and a tag
			// before the first character replaces them; the font default reads back as (8 + 124) &
			// 0x7F = 4.
			colors[ 0 ] = 0 | keyframeMask;			
			bolds[ 0 ] = 0 | keyframeMask;			
			italics[ 0 ] = 0 | keyframeMask;			
			hAligns[ 0 ] = 0 | keyframeMask;			
			vertAlign = LORMETRO.Text.VertAlign.Top;

			rawTextIdx = 0;
			// Each pass advances rawTextIdx by at least one: a tag by its length, a kept character
			// by one, and SkipUnwanted drops one character.
			while( rawTextIdx < rawTextLen ) {
				
				//if this fails, try this
				if( !ReadMarkup() ) {

					//if this fails, we try this
					if( !ReadRegular() ) {

						//if this fails, god doesn't like your tags
						SkipUnwanted();
					}
				}
			}
			destText[ destLen ] = '\0';

			FillOutArrays();
		}
	

		///////////////////////////////////////////////////////////// PROCESS TAGS
		private bool ReadMarkup() {
			// A '<' that starts none of these tags returns false and, being a symbol, is copied by
			// ReadRegular, so "<x>" appears literally in the output.
			if( rawText[ rawTextIdx ] != '<' )
				return false;
			
			if( ConsumeItalicTag() )			return true;
			if( ConsumeEndItalicTag() )			return true;
			if( ConsumeBoldTag() )				return true;
			if( ConsumeEndBoldTag() )			return true;
			if( ConsumeFontTag() )				return true;
			if( ConsumeColorTag() )				return true;
			if( ConsumeVertAlignTopTag() )		return true;
			if( ConsumeVertAlignCenterTag() )	return true;
			if( ConsumeVertAlignBottomTag() )	return true;
			if( ConsumeHorzAlignLeftTag() )		return true;
			if( ConsumeHorzAlignCenterTag() )	return true;
			if( ConsumeHorzAlignRightTag() )	return true;
			if( ConsumeNewlineTag() )			return true;
			if( ConsumeBackgroundBoxTag() )		return true;

			return false;
		}

		private bool ReadRegular() {
			char c = rawText[ rawTextIdx ];
			// Letters, digits, punctuation, symbols, space, tab and '\n' are kept; other
			// characters, such as '\r', return false and get skipped.
			if(	!Char.IsPunctuation( c ) &&
				!Char.IsSymbol( c ) &&
				!Char.IsLetterOrDigit( c ) &&
				c != '\n' && c != '\t' && c != ' ' )
				return false;

			destText[ destLen ] = c;
			rawTextIdx++;
			destLen++;
			return true;
		}

		private void SkipUnwanted() {
			rawTextIdx++;
		}



		/// <summary>
		/// Carries the last keyframe's value left to right into unmarked slots from index 1 up to
		/// len. For "ab&lt;b&gt;cd", bolds[2] is 0x81, so slot 1 gets 0 and slot 3 gets 1.
		/// </summary>
		private void FillOutArray( uint[] arr, int len ) {
			uint prevData = arr[ 0 ] & dataMask;
			for( int i = 1; i < len; i++ ) {
				if( (arr[ i ] & keyframeMask) == 0 )
					arr[ i ] = prevData;
				else
					prevData = arr[ i ] & dataMask;
			}
		}
		private void FillOutArrays() {
			FillOutArray( fonts, destLen );
			FillOutArray( colors, destLen );
			FillOutArray( bolds, destLen );
			FillOutArray( italics, destLen );
			FillOutArray( hAligns, destLen );
		}



		///////////////////////////////////////////////////////// CONSUME MADNESS

		private bool ConsumeItalicTag() {
			int tagLen = 3;
			if( SafeCheck( "<i>" ) ) {
				// Marks the next character to be output, so the style starts with it; another tag
				// read before that character replaces this one.
				italics[ destLen ] = 0x01 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeEndItalicTag() {
			int tagLen = 4;
			if( SafeCheck( "</i>" ) ) {
				italics[ destLen ] = 0x00 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeBoldTag() {
			int tagLen = 3;
			if( SafeCheck( "<b>" ) ) {
				bolds[ destLen ] = 0x01 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeBackgroundBoxTag() {
			int tagLen = 8;
			if( SafeCheck( "<bg-box>" ) ) {
				bg_boxes[ destLen ] = 0x01 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeEndBoldTag() {
			int tagLen = 4;
			if( SafeCheck( "</b>" ) ) {
				bolds[ destLen ] = 0x00 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeFontTag() {
			int tagLen = 2;
			uint fontnum = 0;
 			// Matches "<f" plus digits plus '>', so "<f12>" sets font 12 from the next character
 			// on; the clamp to 127 keeps the value out of the keyframe bit.
 			if( CheckNumberedTag( "<f", tagLen, ref fontnum ) ) {
				fontnum = (uint)Mathf.Clamp( (int)fontnum, 0, (int)dataMask );
				fonts[ destLen ] = fontnum | keyframeMask;
				return true;
			}
			return false;
		}

		private bool ConsumeColorTag() {
			int tagLen = 2;
			uint colornum = 0;
			if( CheckNumberedTag( "<c", tagLen, ref colornum ) ) {
				// Same range clamp as fonts, done in float; "<c200>" stores 127.
				colornum = (uint)Mathf.Clamp( (float)colornum, 0.0f, dataMask );
				colors[ destLen ] = colornum | keyframeMask;
				return true;
			}
			return false;
		}

		private bool ConsumeVertAlignTopTag() {
			int tagLen = 4;
			if( SafeCheck( "<vt>" ) ) {
				vertAlign = LORMETRO.Text.VertAlign.Top;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeVertAlignCenterTag() {
			int tagLen = 4;
			if( SafeCheck( "<vc>" ) ) {
				vertAlign = LORMETRO.Text.VertAlign.Center;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeVertAlignBottomTag() {
			int tagLen = 4;
			if( SafeCheck( "<vb>" ) ) {
				vertAlign = LORMETRO.Text.VertAlign.Bottom;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeHorzAlignLeftTag() {
			int tagLen = 4;
			if( SafeCheck( "<hl>" ) ) {
				hAligns[ destLen ] = 0x00 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeHorzAlignCenterTag() {
			int tagLen = 4;
			if( SafeCheck( "<hc>" ) ) {
				hAligns[ destLen ] = 0x01 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeHorzAlignRightTag() {
			int tagLen = 4;
			if( SafeCheck( "<hr>" ) ) {
				hAligns[ destLen ] = 0x02 | keyframeMask;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}

		private bool ConsumeNewlineTag() {
			int tagLen = 3;
			if( SafeCheck( "<n>" ) ) {
				// Emits a real newline character instead of changing a style.
				destText[ destLen ] = '\n';
				destLen++;
				rawTextIdx += tagLen;
				return true;
			}
			return false;
		}


		///////////////////////////////////////////////////////////// HELPFUL MADNESS

		private bool SafeCheck( string tag ) {
			// Compares against a lowercased copy, so "<B>" matches "<b>"; it returns false if the
			// tag would run past the end.
			string lowerRaw = rawText.ToLower();
			int tagLen = tag.Length;
			int n = 0, i = rawTextIdx;
			for(;n < tagLen; n++, i++ ) {
				if( i >= rawTextLen || tag[ n ] != lowerRaw[ i ] )
					return false;
			}
			return true;
		}

		/// <summary>
		/// Counts consecutive decimal digits from idx by parsing each character alone; it returns 0
		/// at the end of the text or on a non-digit.
		/// </summary>
		private int DigitsAt( int idx ) {
			for( int i = idx; i < rawTextLen; i++ ) {
				int digit;
				if( !Int32.TryParse( rawText[ i ].ToString(), out digit ) )
					return i - idx;//break early
			}
			return rawTextLen - idx;//end
		}

		/// <summary>
		/// Past the end it returns '\0', so a numbered tag cut off by the end of the text fails the
		/// '&gt;' test.
		/// </summary>
		private char SafeRawGet( int idx ) {
			return idx < rawTextLen ? rawText[ idx ] : '\0';
		}

		/// <summary>
		/// For "&lt;c7&gt;": tagLen 2, one digit, '&gt;' at offset 3, number 7, advance 4.
		/// "&lt;c&gt;" and "&lt;c7" fail and leave rawTextIdx unchanged. Digits that overflow uint
		/// leave number at 0 but are still consumed.
		/// </summary>
		private bool CheckNumberedTag( string tag, int tagLen, ref uint number ) {
			if( !SafeCheck( tag ) )
				return false;
			
			int numDigits = DigitsAt( rawTextIdx + tagLen );
			if( numDigits == 0 ) 
				return false;
			
			if( SafeRawGet( rawTextIdx + tagLen + numDigits ) != '>' )
				return false;

			UInt32.TryParse( rawText.Substring( rawTextIdx + tagLen, numDigits ), out number );
			rawTextIdx += tagLen + numDigits + 1;

			return true;
		}

		/// <summary>
		/// Keeps the index within 0..destLen-1; with empty output, Min gives -1 and Max lifts it to
		/// 0.
		/// </summary>
		private int Clamp( int arg ) {
			arg = Mathf.Min( arg, destLen - 1 );
			return Mathf.Max( arg, 0 );
		}
	}
}
