/*
 * Dark color scheme for the simulator: it sets every color the Theme base leaves to subclasses,
 * with light gray elements on a black background, translucent black fills and a blue selection.
 */
using CrossGraphics;

namespace Circuit
{
	public class BlackTheme : Theme
	{
		public BlackTheme ()
		{
			ElementColor = new Color (212, 212, 212);
			ElementSecondaryColor = Colors.White;
			ElementTextColor = Colors.White;
			ElementFillColor = Colors.Black.WithAlpha (0x6A);
			TextColor = Colors.White;
			CircuitNameColor = new Color (212, 212, 212);
			SelectColor = new Color (52, 120, 184);
			// Indirect selection uses the selection blue at one third of its alpha, so it reads as
			// a fainter version of the same hue.
			SelectIndirectColor = SelectColor.WithAlpha (SelectColor.Alpha / 3);
			SelectTextColor = new Color (255, 255, 255);
			BackgroundTexture = "";
			BackgroundColor = Colors.Black;
			// This must come after ElementFillColor is assigned, because text labels reuse that
			// same translucent black fill.
			TextBackgroundColor = ElementFillColor;
			GridLightLineColor = new Color (48, 48, 48);
			GridDarkLineColor = new Color (64, 64, 64);
			LedLitColor = new Color (0, 212, 0);
			LedDimColor = new Color (32, 64, 32);
			PanelBackgroundColor = new Color (16, 16, 16);
			ToolbarBackgroundColor = Colors.Black;
		}
		
		public override string Name {
			get {
				return "Black";
			}
		}
	}
}
