/*
 * Draws a text string through an Event.CHub: Connect registers Render as the hub's render
 * callback. SetText stores the text and builds its parsed data, found through UnityText.FindText
 * when useAutotext is on and parsed directly otherwise. GetLayout builds the layout lazily from
 * that data and dest, and the cached layout is dropped when dest, the mod colour, the override
 * font colour or the text changes. Because Lookup reads useAutotext, SetUseAutotext must be called
 * before SetText to take effect.
 */
namespace LORMETRO
{
	public class TextHub
	{
		public Event.CHub hub;

		private bool ownsHub = true, ownsParsers = true;
		/// <summary>
		/// Holds the key passed to SetText (with useAutotext off, the text itself); textData holds its parsed data.
		/// </summary>
		private string text; // looked-up text!
		private bool useAutotext = false;
		private bool allowRender = true;
		private int renderStartIdx = 0;
		private int renderLen = -1;
		private NancyRect dest = new NancyRect();
		private double lastAlpha = -1.0;
		private int overrideFontColor = -1;
		private NancyColor modColor = null;

		private Lever.CAutotext.TextData textData = null;
		private LORMETRO.Text.LayoutParser layout = null;

		public TextHub()
		{
			renderStartIdx = 0;
			renderLen = -1;
			dest = new NancyRect();
			lastAlpha = -1.0;
			modColor = null;
			overrideFontColor = -1;

			hub = null;
			ownsHub = true;
			ownsParsers = true;
			allowRender = true;
		}

		/// <summary>
		/// The hub is destroyed only when owned; the layout and text are cleared, but the hub
		/// reference is kept.
		/// </summary>
		public void ManualDestructor()
		{
			if (ownsHub)
				hub.ManualDestructor();
			ClearLayout();
			ClearText();
		}

		public static TextHub ForHub_Create(Event.CHub hub)
		{
			return InternalCreate(hub, true);
		}
		public static TextHub ForTextAR_Create(Event.CHub hub)
		{
			return InternalCreate(hub, false);
		}
		static private TextHub InternalCreate(Event.CHub hub, bool ownsHub)
		{
			var result = new TextHub();
			result.hub = hub;
			result.ownsHub = ownsHub;
			result.Connect();
			return result;
		}
		private void Connect()
		{
			hub.SetRender(Render);
		}
		private void Disconnect()
		{
			hub.SetRender(null);
		}

		public NancyRect Bounds()
		{
			// GetData runs first so that text whose data is missing is looked up again; without
			// data the bounds are an empty rectangle.
			if (GetData() != null)
				return GetLayout().Bounds();
			return new NancyRect();
		}

		public void SetRenderStartIdx(int arg) { renderStartIdx = arg; }
		public void SetRenderLen(int arg) { renderLen = arg; }
		public void SetUseAutotext(bool arg) { useAutotext = arg; }
		public void SetAllowRender(bool arg) { allowRender = arg; }
		public void SetDest(NancyRect arg) { dest = arg; ClearLayout(); }
		public void SetText(string arg) { ClearText(); Lookup(arg); SetDest(dest); }
		
		public void SetModColor(NancyColor arg) { modColor = arg; ClearLayout(); }
		/// <summary>
		/// Setting the same value returns early and keeps the cached layout.
		/// </summary>
		public void SetOverrideFontColor(int arg) { if (overrideFontColor == arg) return; overrideFontColor = arg; ClearLayout(); }

		public Lever.CAutotext.TextData GetData()
		{
			// When a lookup produced no data for non-empty text, each call tries the lookup again.
			if (textData == null && !string.IsNullOrEmpty(text))
				Lookup(text);
			return textData;
		}
		public LORMETRO.Text.LayoutParser GetLayout()
		{
			if (textData == null) return null;
			if (layout == null)
				layout = new LORMETRO.Text.LayoutParser(textData.markup, textData.delimiter, textData.wordSize, dest);

			return layout;
		}

		void ClearLayout() { layout = null; }
		void ClearText() { text = string.Empty; textData = null; }
		void Lookup(string newText)
		{
			text = newText;
			textData = useAutotext ? UnityText.FindText(newText) : null;
			// Text that is not autotext is laid out as it is, markup included, and is not added to the autotext.
			if (!useAutotext && !string.IsNullOrEmpty(newText))
			{
				textData = new Lever.CAutotext.TextData(newText);
				textData.markup = new LORMETRO.Text.MarkupParser(newText);
				textData.delimiter = new LORMETRO.Text.DelimiterParser(textData.markup);
				textData.wordSize = new LORMETRO.Text.WordSizeParser(textData.markup, textData.delimiter);
			}
			ClearLayout();
		}

		private void Render()
		{
			if (!hub.Visible() || renderLen == 0 || !allowRender)
				return;

			var matrix = hub.Transform();
			var xyWorld = matrix.GetTRS().t;
			// The text fades with its hub: the hub's alpha (0-1) scales the colour's alpha (0-255).
			NancyColor color = ModColor() ?? NancyColor.WhiteOpaque;
			// The colour's alpha is scaled by the hub's alpha; for example, 255 with a hub alpha
			// of 0.5 gives 127.5.
			ExternalInterface.RenderText(this, xyWorld, OverrideFontColor(), new NancyColor(color.a * hub.Alpha(), color.r, color.g, color.b));
		}

		public int RenderStartIdx() { return renderStartIdx; }
		public int RenderLen() { return renderLen; }
		public NancyRect Dest() { return dest; }
		public NancyColor ModColor() { return modColor; }
		public string Text() { return text; }
		public bool UseAutotext() { return useAutotext; }
		public bool AllowRender() { return allowRender; }
		public int OverrideFontColor() { return overrideFontColor; }
	}
}
