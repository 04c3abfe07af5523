/*
 * Abstract base for color schemes. Its constructor sets the colors shared by all themes: reticles,
 * wiring lines, errors and gauges. Each subclass constructor runs after it and sets the remaining
 * colors and the texture through the protected setters. Outside the hierarchy the properties are
 * read-only, and Name identifies the scheme.
 */
using CrossGraphics;

namespace Circuit
{
	public abstract class Theme
	{
		public Theme ()
		{
			// The reticle colors repeat the wiring colors at alpha 64. Amber marks a bad spot and
			// green marks a spot on a node, matching the solid wiring line colors.
			ReticleBadColor = new Color (251, 207, 85, 64);
			ReticleOnNodeColor = new Color (53, 120, 37, 64);
			WiringLineColor = new Color (251, 207, 85);
			WiringOnNodeColor = new Color (53, 120, 37);
			ErrorColor = Colors.Red.WithAlpha (192);
			ErrorTextColor = Colors.White;
			GaugeBackgroundColor = Colors.DarkGray;
			GaugeLabelColor = Colors.LightGray;
			GaugeValueColor = Colors.White;
		}

		/// <summary>
		/// Display name of the scheme; each subclass returns a fixed string.
		/// </summary>
		public abstract string Name { get; }
		/// <summary>
		/// The base constructor assigns none of the colors from here through SelectTextColor, so
		/// each subclass constructor sets them.
		/// </summary>
		public Color ElementColor { get; protected set; }
		public Color ElementFillColor { get; protected set; }
		public Color ElementSecondaryColor { get; protected set; }
		public Color ElementTextColor { get; protected set; }
		public Color CircuitNameColor { get; protected set; }
		public Color TextColor { get; protected set; }
		public string BackgroundTexture { get; protected set; }
		public Color BackgroundColor { get; protected set; }
		public Color TextBackgroundColor { get; protected set; }
		public Color PanelBackgroundColor { get; protected set; }
		public Color ToolbarBackgroundColor { get; protected set; }
		public Color GridLightLineColor { get; protected set; }
		public Color GridDarkLineColor { get; protected set; }
		public Color LedLitColor { get; protected set; }
		public Color LedDimColor { get; protected set; }
		public Color SelectColor { get; protected set; }
		public Color SelectIndirectColor { get; protected set; }
		public Color SelectTextColor { get; protected set; }
		public Color ReticleBadColor { get; protected set; }
		public Color ReticleOnNodeColor { get; protected set; }
		public Color WiringLineColor { get; protected set; }
		public Color WiringOnNodeColor { get; protected set; }
		public Color ErrorColor { get; protected set; }
		public Color ErrorTextColor { get; protected set; }
		public Color GaugeBackgroundColor { get; protected set; }
		public Color GaugeLabelColor { get; protected set; }
		public Color GaugeValueColor { get; protected set; }
	}
}
