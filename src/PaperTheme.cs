/*
 * Light color scheme on a textured background: it sets every subclass-owned Theme color, using
 * black elements, a teal grid and selection, and a cream background.
 */
using CrossGraphics;

namespace Circuit
{
	public class PaperTheme : Theme
	{
		public PaperTheme ()
		{
			ElementColor = Colors.Black;
			ElementFillColor = Colors.White.WithAlpha (212);
			ElementSecondaryColor = Colors.Black;
			ElementTextColor =  Colors.Black;
			TextColor = Colors.Black;
			CircuitNameColor = new Color (83, 155, 163);
			SelectColor = new Color (59, 191, 191);
			// Indirect selection reuses the teal at one third of its alpha.
			SelectIndirectColor = SelectColor.WithAlpha (SelectColor.Alpha / 3);
			SelectTextColor = new Color (255, 255, 255);
			BackgroundTexture = "Paper";
			BackgroundColor = new Color (252, 253, 232);
			// Text labels sit on the cream background at alpha 212, not on the element fill as in
			// the other themes.
			TextBackgroundColor = BackgroundColor.WithAlpha (212);
			GridLightLineColor = new Color (205, 224, 217);
			GridDarkLineColor = new Color (83, 155, 163);
			LedLitColor = new Color (0, 212, 0);
			LedDimColor = new Color (200, 212, 200);
			PanelBackgroundColor = new Color (205, 224, 217);
			ToolbarBackgroundColor = Colors.White;
		}
		
		public override string Name {
			get {
				return "Paper";
			}
		}
	}
}
