/*
 * Draws an AND gate outline on top of the GateElm geometry and computes the output as the
 * conjunction of all inputs.
 */
using System;

namespace Circuit.Elements {
    public class AndGateElm : GateElm {
        public AndGateElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) :
            base(sim, xa, ya, xb, yb, f, st)
        {
        }

        public override string DescriptionText { get { return "Logic gate which implements logical conjunction."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/And_gate"; } }

        public override void UpdatePoints()
        {
            base.UpdatePoints();
            // The outline has 23 points. Points 0 and 22 sit beside lead1, offset hs2 to either
            // side. The loop fills 1 to 10 and 21 down to 12 along a quarter-circle profile from
            // halfway to the tip. Point 11 is the tip at lead2. Example: when i is 6, g is 0.6 and
            // gg is 0.8, so the point lies 0.8 of the way along with an offset of 0.8 times hs2.
            var ps1 = newPointArray(23);
            interpPoint2(lead1, lead2, ps1[0], ps1[22], 0, hs2);
            var i = 0;
            for (; i != 10; i++)
            {
                var g = i * .1;
                var gg = Math.Sqrt(1 - g * g);
                interpPoint2(lead1, lead2, ps1[i + 1], ps1[21 - i], .5 + g/2, gg*hs2);
            }
            ps1[11] = new CircuitPoint(lead2);
            // For the inverting variant, the bubble is placed past the body and lead2 is moved out
            // beyond it. Point 11 was copied from lead2 earlier, so the body's tip stays where it
            // was.
            if (isInverting())
            {
                pcircle = interpPoint(point1, point2, .5 + (ww + 6)/dn);
                lead2 = interpPoint(point1, point2, .5 + (ww + 12)/dn);
            }
            gatePoly = createPolygon(ps1);
        }

        protected override string getGateName()
        {
            return "AND Gate";
        }

        protected override bool calcFunction()
        {
            // The result starts true, so zero inputs give true, and any single false input makes
            // it false.
            var f = true;
            int i;
            for (i = 0; i != inputCount; i++)
                f &= getInput(i);
            return f;
        }

        public override int GetTypeId()
        {
            return 150;
        }
    }
}
