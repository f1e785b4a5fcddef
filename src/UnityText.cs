/*
 * Draws text for an external renderer through Unity's immediate-mode GUI. Start registers three
 * callbacks with ExternalInterface. Font and color definitions fill static tables keyed by number,
 * and each text request is queued with the current Time.time and clip rect. OnGUI draws the queue
 * when rendering is allowed, then drops requests once Time.time has passed their stamp, so text
 * must be resubmitted to stay visible. RenderLines turns each laid-out line into a label, using
 * FindFont to build or reuse a style for each font, weight, slant and color.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LORMETRO;
using static LORMETRO.Lever;
using static LORMETRO.Lever.CAR;
using TextData = LORMETRO.Lever.CAutotext.TextData;
using LORMETRO.Text;

public class UnityText : MonoBehaviour {
	public Font arial;
	public Font courier;
    public Font tahoma;
    public Font lucida;

    void Start()
    {
        Register();
    }

    void Register()
    {
        ExternalInterface.RegisterRenderText(RenderTextDelegate);
        ExternalInterface.RegisterAddFont(AddFontDelegate);
        ExternalInterface.RegisterAddFontColor(AddFontColorDelegate);
    }

    /// <summary>
    /// Reference resolution that Render divides the screen size by; a 1920 by 1080 screen gives
    /// scales 1.875 and 1.40625.
    /// </summary>
    public static Vector2 baseScreenSize = new Vector2(1024, 768);
    public static TextData FindText(string text) {
        // First maps the text to a key with LookupKey, then tries the text itself with
        // LookupParsedData. Unknown text is registered under a MISSING- name built from its hash
        // code and looked up again, which relies on that definition being found on the second
        // pass. Null or empty text returns null.
        if (!String.IsNullOrEmpty(text)) {
            string key = CAutotext.LookupKey(text);
            if (!String.IsNullOrEmpty(key))
                return CAutotext.LookupParsedData(key);

            TextData data = CAutotext.LookupParsedData(text);
            if (data != null) return data;

            CAutotext.AddDefinition("MISSING-"+text.GetHashCode(), text);
            return FindText(text);
        }
        return null;
    }

    bool allowRendering = true;
    public bool AllowRendering {get{return allowRendering;} set{allowRendering = value;}}
    /// <summary>
    /// Multiplier applied to every registered font size in AddFont; at 1.0 sizes pass through
    /// unchanged.
    /// </summary>
    float fontScale = 1.0f;


    /// <summary>
    /// Pending requests, filled by RenderTextDelegate and pruned in OnGUI.
    /// </summary>
    private List<RenderRequest> to_print = new List<RenderRequest>();

	void OnGUI() {
		if (allowRendering) {
			// Unity may call OnGUI several times a frame, once per GUI event, and each call draws
			// every queued request again.
			foreach (RenderRequest rr in to_print) {
				Render (rr);
			}
		}
        // Pruning runs even when rendering is disabled, so hidden text is still discarded once the
        // clock passes its stamp.
        to_print.RemoveAll((RenderRequest req) => req.time < Time.time);
	}

    private void RenderTextDelegate( TextHub data
                                   , NancyVector transform
                                   , int overrideColor
                                   , NancyColor modColor )
    {
		if (string.IsNullOrEmpty(data.Text())) return;
        var root_transform = new Vector2(transform.x, transform.y);

        var clip_stack = Transformer.ClipStack;
        NancyRect clip;
        // Only the first entry of Transformer's clip stack is used. With no entry the request gets
        // an empty rect, which RenderLines treats as no clipping.
        if (clip_stack.Count > 0) {
            clip = clip_stack[0];
        } else {
            clip = NancyRect.Empty();
        }

        to_print.Add(new RenderRequest
                     { text = data, transform = root_transform, time = Time.time, clip = clip
                     , override_color = overrideColor, mod_color = modColor});
    }

    void AddFont ( System.Int32 number, Font font, System.Int32 size) {
        // The first registration of a number wins, and later ones are ignored. The size is scaled
        // and truncated, so 13 at a scale of 1.5 becomes 19.
        if (!font_details.ContainsKey((uint)number)) {
            FontDetails deets;
            deets.font = font;
            deets.size = (int)(size * fontScale);
            font_details.Add((uint)number, deets);
        }
    }

    void AddFontDelegate ( System.Int32 number, System.String name) {
        // Maps a font name to one of the four inspector-assigned fonts and a point size. The Arial
        // sizes are smaller than the number in the name; Arial18 uses 13. Unknown names are logged
        // and not registered.
        switch (name) {
			case "Arial12": AddFont (number, arial, 7); break;
			case "Arial18": AddFont (number, arial, 13); break;
			case "Arial20": AddFont (number, arial, 15); break;
			case "Arial23": AddFont (number, arial, 18); break;
			case "Arial32": AddFont (number, arial, 27); break;
			case "CourierNew14": AddFont (number, courier, 14); break;
			case "CourierNew16": AddFont (number, courier, 16); break;
			case "CourierNew22": AddFont (number, courier, 22); break;
			case "CourierNew36": AddFont (number, courier, 36); break;
			case "LucidaHand_20": AddFont (number, lucida, 20); break;
			case "Lucida48": AddFont (number, lucida, 48); break;
			case "Tahoma12": AddFont (number, tahoma, 12); break;
			case "Tahoma14": AddFont (number, tahoma, 14); break;
			case "Tahoma16": AddFont (number, tahoma, 16); break;
			case "Tahoma20": AddFont (number, tahoma, 20); break;
			case "Tahoma22": AddFont (number, tahoma, 22); break;
			case "Tahoma13": AddFont (number, tahoma, 13); break;
            case "Tahoma18": AddFont ( number, tahoma, 18); break;
            default:
				Debug.LogError("Received unknown font: " + name);
				break;
		}
    }

    /// <summary>
    /// Colors, unlike fonts, are overwritten when registered again. Styles already cached in fonts
    /// keep the color they were built with.
    /// </summary>
    void AddFontColorDelegate ( Int32 idx, NancyColor color) {
        Color set_color = ConvertNancyColor(color);
        if (!colors.ContainsKey((uint)idx)) {
            colors.Add((uint)idx, set_color);
        } else {
            colors[(uint)idx] = set_color;
        }
    }

    /// <summary>
    /// Static, so these tables are shared by every UnityText instance and by the static FindFont
    /// and RenderLines.
    /// </summary>
    private static Dictionary<uint, Color> colors = new Dictionary<uint, Color>();

    private static Dictionary<uint, FontDetails> font_details = new Dictionary<uint, FontDetails>();

    private struct FontDetails {
        public Font font;
        public int size;
    }

    /// <summary>
    /// Cache of built styles. FaceTag is a struct, so keys compare by all four fields.
    /// </summary>
    private static Dictionary<FaceTag, FaceData> fonts = new Dictionary<FaceTag, FaceData>();

    /* Fetches a font from the cache, or if the font isn't in the cache,
     * creates it and exports it for use via Unity. */
    public static FaceData FindFont(uint number, bool bold, bool italic) {
        // Uses color index 0, so color 0 must be registered before this builds a style that isn't
        // cached yet.
        return FindFont(number, bold, italic, 0u);
    }

    public static FaceData FindFont(uint number, bool bold, bool italic, uint color)
    {
        FaceTag buildKey = new FaceTag();
        buildKey.bold = bold;
        buildKey.font_id = number;
        buildKey.italic = italic;
        buildKey.color_id = color;

        if (!fonts.ContainsKey(buildKey)) {
            
            // The constructed key doesn't exist in the cache
            if (!font_details.ContainsKey(number)) {
                // The font requested doesn't exist, just fetch a random one,
                // but fetch a proper color
                var keys = new List<uint>(font_details.Keys);
                // Unknown font numbers fall back to the first key the dictionary enumerates. The
                // style is cached under that font's key, not the requested one, so the fallback
                // repeats on every call. With no fonts registered, keys[0] throws
                // ArgumentOutOfRangeException.
                return FindFont(keys[0], bold, italic, color);
            }

            // Fetch the raw font details we use to create a font.
            FontDetails deets = font_details[number];
            // Generate data from the raw information
            FaceData fd = new FaceData(deets.font, colors[color], deets.size, bold, italic);
            // Cache this for any furture reference
            fonts.Add(buildKey, fd);
        }

        return fonts[buildKey];
    }

    private struct RenderRequest {
        /// <summary>
        /// -1 means use the markup color; any other value is used directly as the color index.
        /// </summary>
        public int override_color;
        /// <summary>
        /// Time.time when the request was queued; OnGUI drops the request once the clock passes it.
        /// </summary>
        public float time;
        public Vector2 transform;
        public TextHub text;
        public NancyRect clip;
        public NancyColor mod_color;
    }

    private delegate void Renderer(RenderRequest request, float left_scale, float up_scale);
    private static Renderer text_renderer = new Renderer(RenderLines);

    private struct FaceTag {
        public UInt32 font_id;
        public UInt32 color_id;
        public bool bold;
        public bool italic;
    }

    private void Render(RenderRequest request) {
        // Requests with no text hub or no parsed data are skipped.
        if (request.text == null || request.text.GetData() == null) return;
        float left_scale = Screen.width /baseScreenSize.x;
        float up_scale = Screen.height /baseScreenSize.y;

        text_renderer(request, left_scale, up_scale);
    }

    #region Conversion

    private static Color CombineColor(Color c1, Color c2)
    {
        // Per-channel product: (1, 0.5, 0.5, 1) with (0.5, 1, 1, 0.5) gives (0.5, 0.5, 0.5, 0.5).
        return new Color(c1.r * c2.r, c1.g*c2.g, c1.b*c2.b, c1.a*c2.a);
    }

    private static Color ConvertNancyColor(NancyColor color) {
		// Each channel is divided by 256 and offset by 0.004, so 128 becomes 0.504, 0 becomes
		// 0.004, and 255 about 1.0001.
		return new Color((float)(color.r/256.0 + 0.004),
                         (float)(color.g/256.0 + 0.004),
                         (float)(color.b/256.0 + 0.004),
                         (float)(color.a/256.0 + 0.004));
    }

    #endregion

	/* Render the lines for a given request */ 
	static void RenderLines(RenderRequest request, float left_scale, float up_scale) {
		// Nothing is drawn while the text's hub is paused and the awards menu is active.
		if (request.text.hub.Paused() && LORMETRO.Globals.APP.isAwardsMenuActive) return;
		
		TextData textData = request.text.GetData();
		LayoutParser layout = request.text.GetLayout();
		string line_string = textData.markup.OutText();

		List<NancyVector> word_starts = layout.WordStarts();
		List<WordTag> tags = textData.delimiter.WordTags();
		List<float> widths = layout.LineWidths();
		List<float> line_heights = layout.LineHeights();
		MarkupParser markup = textData.markup;
		
		NancyRect bounds = layout.Bounds();
        int max_width = NancyRect.Width( bounds );
		
		uint preColor = 0;
		bool box = false;
		// Starts at -1 and is incremented before any skip, so it stays aligned with the per-line
		// width and height lists.
		int lineIndex = -1;

		/* For each line */    
		foreach (LineTag line in layout.Lines()) {
			lineIndex++;
			if (line.len == 0) continue;
			
			int word_starti = line.startIdx;
			WordTag word = tags[word_starti];
			int startIdx = tags[word_starti].startIdx;
		    // line.startIdx and line.len index word tags, not characters. The span runs from the
		    // first word's start to the end of the last word: words at 10 (length 3) and 20
		    // (length 5) give 20 - 10 + 5 = 15 characters.
		    int lineLength = tags[word_starti+line.len -1].startIdx - startIdx
						+tags[word_starti+line.len -1].len ;
		
			
			
			GUIContent content = new GUIContent(line_string.Substring(startIdx, lineLength));
			// Only the characters from renderStartIdx on, renderLen of them (-1: all), are drawn, where the whole line would put them.
			int shownStart = Math.Max(startIdx, request.text.RenderStartIdx());
			int shownEnd = request.text.RenderLen() < 0 ? startIdx + lineLength : Math.Min(startIdx + lineLength, request.text.RenderStartIdx() + request.text.RenderLen());
			// A line spanning characters 10 to 25 with RenderStartIdx 0 and RenderLen 18 draws 10
			// to 18. With RenderLen 5 the end falls before 10 and the line is skipped.
			if (shownEnd <= shownStart) continue;
			UInt32 colorid = request.override_color == -1 ?
								markup.ColorAt(word.startIdx) : (UInt32)request.override_color;
			// The background box carries over to later lines while they keep the previous drawn
			// line's color, even when the markup at their start doesn't ask for it.
			box = markup.BackgroundBoxAt(word.startIdx) || (box && preColor == colorid) ;
			
            FaceData fd = FindFont(markup.FontAt(word.startIdx), markup.BoldAt(word.startIdx), markup.ItalicAt(word.startIdx), colorid);
	
            // Measured on the full line before content is narrowed, at the unscaled font size, so
            // alignment places the revealed part where the whole line would sit.
            Vector2 dims = fd.style.CalcSize(content);
            float word_x = word_starts[word_starti].x;
            float word_y = word_starts[word_starti].y;
            float x = word_x + request.transform.x;
            float y = word_y + request.transform.y;
           
            // A line is dropped unless the points at 20% and 80% of its layout height and width
            // fall inside the clip. For example, y = 100 with height 20 against top 105 gives 104
            // < 105, so the line is skipped.
            if (!NancyRect.IsEmpty(request.clip)) {
                if (y + line_heights[lineIndex]*0.2f < request.clip.top) continue;
                if (y + line_heights[lineIndex]*0.8f >= request.clip.bottom) continue;
                if (x + widths[lineIndex]*0.8f >= request.clip.right) continue;
                if (x + widths[lineIndex]*0.2f < request.clip.left) continue;
            }
			
			// On non-4:3 screens the scales are reset to a 1280 by 800 base, overwriting the
			// parameters for this and every later line.
			if(!LORMETRO.Globals.APP.fourByThree) {
				left_scale = Screen.width / 1280f;
				up_scale = Screen.height / 800f;
			}

			Rect rect = new Rect(x * left_scale, y * up_scale, dims.x * left_scale, dims.y * up_scale);

			// Each line is centered in whatever the max bounds for this text is
			if(line.hAlign == HorzAlign.Center) {
				rect.x = ( bounds.left + request.transform.x +(max_width - dims.x) * 0.5f) * left_scale;
			} else if(line.hAlign == HorzAlign.Right) {
				rect.x = ( bounds.left + request.transform.x + (max_width - dims.x )) * left_scale;
			}
			
			// Shifts right by the width of the hidden prefix, measured with the same style, so
			// revealed characters keep their place as the shown range grows.
			rect.x += fd.style.CalcSize(new GUIContent(line_string.Substring(startIdx, shownStart - startIdx))).x * left_scale;
			content = new GUIContent(line_string.Substring(shownStart, shownEnd - shownStart));

			if(!LORMETRO.Globals.APP.fourByThree) {
				// Horizontal edges are rescaled from the width scale to the height scale and
				// centered. At 1920 by 1080, up_scale 1.35 gives diff (1920 - 1728) / 2 = 96, and
				// an edge at 150 becomes 150 / 1.5 * 1.35 + 96 = 231.
				float diff = (Screen.width - 1280*up_scale)/2;
				rect.xMin /= left_scale;
				rect.xMin *= up_scale;
				rect.xMin += diff;
				rect.xMax /= left_scale;
				rect.xMax *= up_scale;
				rect.xMax += diff;
			}
			
            // The style belongs to the shared cached FaceData, so the scaled size is restored
            // after drawing; every continue in the loop comes before this change.
            var original_fontsize = fd.style.fontSize;   
            fd.style.fontSize = (int)(original_fontsize * up_scale);

			if(box) {
				// incW / 2 and incH / 2 are integer divisions, so the box reaches 5 left and 0 up
				// while growing 10 wide and 1 tall.
				int incW = 10;
                int incH = 1;

                Rect boxRect = new Rect();
                        boxRect = new Rect(rect.x - incW/2, rect.y - incH/2, rect.width + incW, rect.height + incH );
				GUI.Box( boxRect, string.Empty );
			}
			
			// The drawn color is the registered line color times the request's color. It is set on
			// the shared style only for this label, then put back. colors[colorid] throws for an
			// unregistered index, including an override index.
			if (request.mod_color != null) { 
                Color lineColor = colors[colorid];
                var modcolor = ConvertNancyColor(request.mod_color);
                Color combo = CombineColor(lineColor, modcolor);
                var previous_color = fd.GetColor();

				fd.SetColor (combo);
				GUI.Label (rect, content, fd.style);
				fd.SetColor (previous_color); 
			} else {
				GUI.Label (rect, content, fd.style);
			}
            // Updated only for lines that are drawn; this is the value the box carry-over compares
            // against.
            preColor = colorid; 
            fd.style.fontSize = original_fontsize;
		}
	}
}
