namespace LORMETRO
{
	public partial class Lever
	{
		public partial class CAR
		{
			/// <summary>
			/// State of the edit box; the behaviour is in EditBox.cs.
			/// </summary>
			public partial class EditBox : Base
			{
				#region State
				
				/// <summary>
				/// Optional overlay that gives the box its shape and mouse-over area; enslaved to the
				/// box.
				/// </summary>
				private Overlay baseOvl;
				
				/// <summary>
				/// Caret and selection positions run from 0 to the text length; selectionPos is
				/// NoSelection when nothing is selected.
				/// </summary>
				private int caretPos;
				private int selectionPos;
				
				private NancyColor selectionBgColor;
				private NancyColor disabledSelectionBgColor;
				private NancyColor caretColor;
				
				/// <summary>
				/// Text colours are font colour indexes for the colour tag of the formatted text, not
				/// colours. Index 0 is the one the text renderer uses when no colour is given.
				/// </summary>
				private int selectedColor;
				private int unselectedColor;
				private int disabledSelectedColor;
				private int disabledUnselectedColor;
				private const int DefaultSelectedColor = 0;
				private const int DefaultUnselectedColor = 0;
				private const int DefaultDisabledSelectedColor = 0;
				private const int DefaultDisabledUnselectedColor = 0;
				
				/// <summary>
				/// The caret blinks on and off, one state per frame of this timer.
				/// </summary>
				private FrequencyTimer blinkTimer;
				private const double CaretFPS = 2.0;
				
				/// <summary>
				/// Font index for the font tag of the formatted text; 0 is the engine's default font.
				/// </summary>
				private int fontIdx;
				private const int DefaultFontIdx = 0;
				
				private bool lastEnabled;
				
				// Child hubs: the text, the selection background beneath it, and the click area.
				private TextHub textHub;
				private Event.CHub additionalRenderHub;
				private HotspotHub hotspotHub;
				
				/// <summary>
				/// Right edge of onScreen; the text hub's own rectangle has zero width.
				/// </summary>
				private int actualRightBound;
				
				#endregion
			}
		}
	}
}
