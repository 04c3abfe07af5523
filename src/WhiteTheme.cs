/*
 * Light color scheme: it sets every subclass-owned Theme color, using black elements on a plain
 * white background, a pale gray grid and a blue selection.
 */
using CrossGraphics;

namespace Circuit
{
	public class WhiteTheme : Theme
	{
		public WhiteTheme ()
		{
			ElementColor = Colors.Black;
			ElementFillColor = Colors.White.WithAlpha (212);
			ElementSecondaryColor = new Color (51, 51, 51);
			ElementTextColor = Colors.Black;
			TextColor = Colors.Black;
			CircuitNameColor = new Color (124, 129, 146);
			SelectColor = new Color (52, 120, 184);
			// Indirect selection reuses the selection blue at one third of its alpha.
			SelectIndirectColor = SelectColor.WithAlpha (SelectColor.Alpha / 3);
			SelectTextColor = new Color (255, 255, 255);
			BackgroundTexture = "";
			BackgroundColor = Colors.White;
			// This must follow ElementFillColor, since text labels reuse the translucent white
			// element fill.
			TextBackgroundColor = ElementFillColor;
			GridLightLineColor = new Color (235, 237, 244);
			GridDarkLineColor = new Color (134, 139, 156);
			LedLitColor = new Color (0, 212, 0);
			LedDimColor = new Color (200, 212, 200);
			PanelBackgroundColor = new Color (210, 212, 219);
			ToolbarBackgroundColor = Colors.White;
		}
		
		public override string Name {
			get {
				return "White";
			}
		}
	}
}
