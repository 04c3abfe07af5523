using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Circuit;
using CrossGraphics;
using Xunit;

namespace Circuit.Tests
{
	/// <summary>
	/// Circuits read from dump text as the program reads them, and stepped as it steps them.
	/// </summary>
	static class Circuits
	{
		public static CirSim Load (string dump, List<string> errors = null)
		{
			var sim = new CirSim (new NoCircuitRepo ());
			if (errors != null)
				sim.Error += (s, e) => errors.Add (e.Message);
			sim.ReadDump (dump, false);
			return sim;
		}

		/// <summary>
		/// The posts of an element as the program places them.
		/// </summary>
		public static CircuitPoint[] Posts (string line)
		{
			var e = Load (line).GetAllElements () [0];
			return Enumerable.Range (0, e.getPostCount ()).Select (e.getPost).ToArray ();
		}

		/// <summary>
		/// Steps until the last solved step is the one at time t.
		/// </summary>
		public static void RunTo (CirSim sim, double t)
		{
			while (sim.SimTime <= t)
				sim.Update (true);
		}

		public static T Get<T> (CirSim sim) where T : CircuitElm
		{
			return sim.GetAllElements ().OfType<T> ().Single ();
		}

		/// <summary>
		/// The element of a one-line dump writes the same line back and draws shapes.
		/// </summary>
		public static void AssertDumpsBackAndDraws (string line)
		{
			var elm = Load (line + "\n").GetAllElements ().Single ();
			Assert.Equal (line, elm.dump ());
			var text = new StringWriter ();
			var g = new SvgGraphics (text, new RectangleF (0, 0, 400, 400));
			g.BeginDrawing ();
			elm.Draw (g, 0, false, false, false);
			g.EndDrawing ();
			Assert.Matches ("<(path|line|text|circle|ellipse)", text.ToString ());
		}

		public static string Wire (CircuitPoint a, CircuitPoint b)
		{
			return $"w {a.X} {a.Y} {b.X} {b.Y} 0\n";
		}
	}
}
