/*
 * Turns the marked-up text from MarkupParser into positioned words in three stages.
 * DelimiterParser splits the output text into word and whitespace tags and groups them into
 * paragraphs at newlines. LineSizeParser walks those tags with the per-word widths, advances and
 * heights from WordSizeParser and breaks paragraphs into lines that fit the destination width.
 * LayoutParser places each line inside dest by vertical and horizontal alignment and records where
 * each word starts, plus the overall bounds. Each parser does all its work in its constructor, and
 * word index i means the same word in every list, so ParagraphTag and LineTag start and length
 * count word tags.
 */
using System;
using System.Collections.Generic; // List::

namespace LORMETRO.Text
{
    public class DelimiterParser
    {
        /// <summary>
        /// Moves idx forward over one kind of run; Consume measures how far it went.
        /// </summary>
        private delegate void AdvanceDel();
        
        List<WordTag> wordTags = new List<WordTag>();
        List<ParagraphTag> paragraphTags = new List<ParagraphTag>();
        MarkupParser markupParser = null;
        /// <summary>
        /// Current character position in the markup's output text, shared by every advance step.
        /// </summary>
        private int idx = 0;

        /// <summary>
        /// The markup is needed only while delimiters are found, so the reference is dropped
        /// afterwards.
        /// </summary>
        public DelimiterParser(MarkupParser markup)
        {
            markupParser = markup;
            idx = 0;
            FindDelimiters();
            markupParser = null;
        }
        public List<WordTag> WordTags() { return wordTags; }
        public List<ParagraphTag> ParagraphTags() { return paragraphTags; }

        /// <summary>
        /// Tries a word, then whitespace, then a newline at idx. A character matching none is
        /// logged and skipped, so the loop still advances. For example, "Hi there\nok" gives tags
        /// Hi, space, there, and the newline closes paragraph 0 with length 3 and opens a new one
        /// at word 3 for ok.
        /// </summary>
        private void FindDelimiters()
        {
            paragraphTags.Add(new ParagraphTag(0, 0, markupParser.HorzAlignAt(0)));
            while (idx < markupParser.OutTextLen())
            {
                if (Consume(AdvanceWord, WordType.Word))
                { }
                else if (Consume(AdvanceWhitespace, WordType.Whitespace))
                { continue; } // NO increment
                else if (ConsumeNewline())
                { continue; } // NO increment
                else
                {
                    Systems.Lever.Log.Error("DelimiterParser::FindDelimiters",
                        "Char number %i not part of a word or whitespace");
                    idx++;
                }
            }

            // The last paragraph is still open, so its length is set from the remaining word
            // count.
            var lastParagraph = paragraphTags[paragraphTags.Count - 1];
            lastParagraph.len = wordTags.Count - lastParagraph.startIdx;
        }

        /// <summary>
        /// The newline produces no word tag; the new paragraph's alignment is read at the character
        /// after it.
        /// </summary>
        private bool ConsumeNewline()
        {
            var text = markupParser.OutText();
            if (text[idx] == '\n')
            {
                int nWords = wordTags.Count;

                var prevParagraph = paragraphTags[paragraphTags.Count - 1];
                prevParagraph.len = nWords - prevParagraph.startIdx;

                idx++;
                paragraphTags.Add(new ParagraphTag(
                    nWords, // start
                    0, // no length yet
                    markupParser.HorzAlignAt(idx)
                ));

                return true;
            }
            return false;
        }
        /// <summary>
        /// Records a tag only if advance moved idx, so a zero-length run lets the caller try the
        /// next kind.
        /// </summary>
        private bool Consume(AdvanceDel advance, WordType type)
        {
            int start = idx;
            advance();
            int len = idx - start;
            if (len > 0)
            {
                wordTags.Add(new WordTag(start, len, type));
                return true;
            }
            return false;
        }
        private void AdvanceWord()
        {
            while(idx < markupParser.OutTextLen())
            {
                char c = markupParser.OutText()[idx];

                // Letters, digits, punctuation and symbols make up words; a space, tab or newline
                // ends them.
                if (!Char.IsLetterOrDigit(c) &&
                    !Char.IsPunctuation(c) &&
                    !Char.IsSymbol(c))
                    break;

                // A hyphen ends the word and stays in it, so "well-known" becomes "well-" and
                // "known", and a line can break after the hyphen.
                if (c == '-')
                { idx++; break; }

                idx++;
            }
        }
        /// <summary>
        /// Only spaces and tabs count, so a newline stops the run and is left for ConsumeNewline.
        /// </summary>
        private void AdvanceWhitespace()
        {
            for (; idx < markupParser.OutTextLen(); idx++)
                switch (markupParser.OutText()[idx])
                {
                    case '\t':
                    case ' ':
                        continue;
                    default:
                        return;
                }
        }
    }

    public class LayoutParser
    {
        private DelimiterParser _delimiter = null;
        private MarkupParser _markup = null;
        private WordSizeParser _wordSize = null;
        private LineSizeParser _lineSize = null;

        private NancyRect _dest;
        private NancyRect _bounds;
        private List<NancyVector> _wordStarts = new List<NancyVector>();

        public LayoutParser(MarkupParser markup, DelimiterParser delimiter, WordSizeParser wordSize, NancyRect dest)
        {
            _markup = markup;
            _delimiter = delimiter;
            _wordSize = wordSize;
            _dest = dest;

            // The line breaker wraps at dest's width; a width of 0 means no wrapping.
            _lineSize = new LineSizeParser(_delimiter, _wordSize, NancyRect.Width(_dest));
            Process();
        }
        public NancyRect Bounds() { return _bounds; }
        public List<NancyVector> WordStarts() { return _wordStarts; }
        public List<LineTag> Lines() { return _lineSize.Lines(); }
        public List<float> LineWidths() { return _lineSize.Widths(); }
        public List<float> LineHeights() { return _lineSize.Heights(); }

        private void Process()
        {
            // A dest with zero height forces top alignment, and zero width turns off wrapping and
            // forces every line to the left edge.
            VertAlign vAlign = NancyRect.Height(_dest) == 0 ? VertAlign.Top : _markup.VertAlign();
            bool noWrap = NancyRect.Width(_dest) == 0;
            float destWidth = noWrap ? float.MaxValue : NancyRect.Width(_dest);

            var lineHeights = _lineSize.Heights();
            float totalHeight = 0f;
            //  H* Determine the height*
            foreach(var lineHeight in lineHeights)
                totalHeight += lineHeight;
            
            //  V* Determine intial cursor position*
            NancyVector cursor = new NancyVector(0f, 0f);
            // For Center, dest top 0 and bottom 100 with text height 30 give a start y of 50 − 15
            // = 35; Bottom starts the text height above the bottom edge.
            if (vAlign == VertAlign.Top)
                cursor.y = _dest.top;
            else if (vAlign == VertAlign.Center)
            {
                var center = NancyRect.Center(_dest);
                cursor.y = (float)Math.Round(center.y - .5f * totalHeight);
            }
            else if (vAlign == VertAlign.Bottom)
                cursor.y = _dest.bottom - totalHeight;
            else
                cursor.y = _dest.top;

            // *H Determine the horizontal position*
            var lines = _lineSize.Lines();
            // Left starts at Int32.MaxValue and right at Int32.MinValue so that the first line's
            // Min and Max replace them; top and bottom span the text height.
            _bounds = NancyRect.LTRB(Int32.MaxValue, (int)cursor.y, Int32.MinValue, (int)(cursor.y + totalHeight));
            HorzAlign firstHAlign;
            // With no lines, the bounds collapse to a zero-width rectangle at the x the first
            // character's alignment would use.
            if (lines.Count == 0)
            {
                firstHAlign = _markup.HorzAlignAt(0);
                if (firstHAlign == HorzAlign.Left || noWrap)
                    _bounds.left = _bounds.right = _dest.left;
                else if (firstHAlign == HorzAlign.Center)
                    _bounds.left = _bounds.right = (int)NancyRect.Center(_dest).x;
                else if (firstHAlign == HorzAlign.Right)
                    _bounds.left = _bounds.right = _dest.right;
                else
                    _bounds.left = _bounds.right = _dest.left;
            }
            var lineWidths = _lineSize.Widths();
            var advances = _wordSize.Advances();
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                HorzAlign hAlign = line.hAlign;
                // For Center, a dest centre x of 200 and a line width of 80 start the line at 160;
                // Right ends the line on dest.right.
                if (hAlign == HorzAlign.Left || noWrap)
                    cursor.x = _dest.left;
                else if (hAlign == HorzAlign.Center)
                    cursor.x = (float)Math.Round(NancyRect.Center(_dest).x - .5f * lineWidths[i]);
                else if (hAlign == HorzAlign.Right)
                    cursor.x = _dest.right - lineWidths[i];
                else
                    cursor.x = _dest.left;
                _bounds.left = Math.Min(_bounds.left, (int)cursor.x);
                _bounds.right = Math.Max(_bounds.right, (int)(cursor.x + lineWidths[i]));
                // Each word's start is recorded, then the cursor moves by the word's advance
                // rather than its width, so word starts line up with the advances the line breaker
                // summed.
                for (int word = line.startIdx; word < line.startIdx + line.len; word++)
                {
                    _wordStarts.Add(cursor);
                    cursor.x += advances[word];
                }
                cursor.y += lineHeights[i];
            }
        }
    }

    public class LineSizeParser
    {
        private List<LineTag> _lines = new List<LineTag>();
        private List<float> _widths = new List<float>();
        private List<float> _heights = new List<float>();

        private DelimiterParser _delimiter = null;
        private WordSizeParser _wordSize = null;

        /// <summary>
        /// Wrap width; zero or less is treated as unlimited.
        /// </summary>
        private float _width = 0f;
        private int _line = 0;
        private float _maxLineHeight = 0f;
        /// <summary>
        /// Used for lines whose words all have zero height, such as empty paragraphs, so they take
        /// the last non-zero line height.
        /// </summary>
        private float _lastLineHeight = 0f;
        /// <summary>
        /// _lineAdvance is where the next word starts; _lineWidth ends at the full width of the
        /// last word added.
        /// </summary>
        private float _lineWidth = 0f, _lineAdvance = 0f;
        private int _curParagraphIdx = 0;
        private int _curWordIdx = 0, _startWordIdx = 0;

        public LineSizeParser(DelimiterParser delimiter, WordSizeParser wordSize, int width)
        {
            _delimiter = delimiter;
            _wordSize=wordSize;
            _width = width;
            Process();
        }
        public List<LineTag> Lines()  { return _lines; }
        public List<float> Widths() { return _widths; }
        public List<float> Heights() { return _heights; }

        private void Process()
        {
            List<ParagraphTag> paragraphs = _delimiter.ParagraphTags();
            List<float> widths = _wordSize.Widths();
            List<WordTag> words = _delimiter.WordTags();

            float destWidth = _width <= 0f ? float.MaxValue : _width;

            _line = 0;
            _maxLineHeight = 0f;
            _lastLineHeight = 0f;
            _lineWidth = 0f;
            _lineAdvance = 0f;

            for (_curParagraphIdx = 0; _curParagraphIdx < paragraphs.Count; _curParagraphIdx++)
            {
                var paragraph = paragraphs[_curParagraphIdx];
                _startWordIdx = paragraph.startIdx;
                for (_curWordIdx = paragraph.startIdx; _curWordIdx < paragraph.startIdx + paragraph.len; )
                {
                    // Uses >=, so a word that would end exactly at the width also overflows. For
                    // example, with a width of 100, "aa" (50) and a space (10) fit, and "bb" (50)
                    // reaches 110 and starts a new line.
                    bool overflows = _lineAdvance + widths[_curWordIdx] >= destWidth;
                    bool isFirstWordOfLine = _startWordIdx == _curWordIdx;
                    bool isWhitespace = words[_curWordIdx].type == WordType.Whitespace;
                    if (overflows)
                    {
                        // Overflowing whitespace stays at the end of the current line, so no line
                        // starts with a space. An overflowing first word is kept rather than
                        // leaving an empty line.
                        if (isWhitespace || isFirstWordOfLine)
                            AdvanceWord();
                        else
                        {
                            StoreLine();
                            AdvanceWord();
                        }
                    }
                    else
                        AdvanceWord();
                }
                // Every paragraph ends with a stored line, so an empty paragraph yields a
                // zero-length line.
                StoreLine();
            }
            // Trailing zero-length lines are removed together with their width and height entries,
            // keeping the three lists the same length, so trailing newlines add no height.
            while (_lines.Count > 0)
            {
                var line = _lines[_lines.Count-1];
                if (line.len > 0)
                    break;
                _lines.RemoveAt(_lines.Count -1);
                _widths.RemoveAt(_widths.Count-1);
                _heights.RemoveAt(_heights.Count-1);
            }
        }
        private void AdvanceWord()
        {
            // The line height is the tallest word on the line.
            _maxLineHeight = Math.Max(_maxLineHeight, _wordSize.Heights()[_curWordIdx]);
            _lineWidth = _lineAdvance + _wordSize.Widths()[_curWordIdx];
            _lineAdvance += _wordSize.Advances()[_curWordIdx];
            _curWordIdx++;
        }
        private void StoreLine()
        {
            // The stored line takes its paragraph's alignment, and the next line starts at the
            // current word with its width, advance and height reset.
            _lines.Add(new LineTag(_startWordIdx, _curWordIdx - _startWordIdx, _delimiter.ParagraphTags()[_curParagraphIdx].hAlign));
            _widths.Add(_lineWidth);
            if (_maxLineHeight == 0f)
                _heights.Add(_lastLineHeight);
            else
            {
                _heights.Add(_maxLineHeight);
                _lastLineHeight = _maxLineHeight;
            }
            _startWordIdx = _curWordIdx;
            _maxLineHeight = 0f;
            _line++;
            _lineWidth = 0f;
            _lineAdvance = 0f;
        }
    }
}
