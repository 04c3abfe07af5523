namespace Circuit.Elements
{
    /// <summary>
    /// Represents an XOR logic gate
    /// </summary>
    public class XorGateElm : OrGateElm
    {
        /// <summary>
        /// Construct a new <see cref="XorGateElm"/>
        /// </summary>
        public XorGateElm(CirSim sim, int xa, int ya, int xb, int yb, int f,
            StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
        }

        /// <summary>
        /// Get the desctiption text
        /// </summary>
        public override string DescriptionText
        {
            get
            {
                return "Logic gate which implements logical exclusive disjunction.";
            }
        }

        /// <summary>
        /// Gets the URL for wikipedia
        /// </summary>
        public override string WikipediaUrl
        {
            get { return "http://en.wikipedia.org/wiki/Xor_gate"; }
        }

        /// <summary>
        /// Get the name of the chip
        /// </summary>
        protected override string getGateName()
        {
            return "XOR Gate";
        }

        /// <summary>
        /// Do the primary logic function
        /// </summary>
        protected override bool calcFunction()
        {
            int i;
            // Chains XOR over every input, so the result is true when an odd number of inputs are
            // true. Inputs 1,1,1 give true and 1,1 give false. With no inputs the result stays
            // false.
            bool f = false;
            for (i = 0; i != inputCount; i++)
            {
                f ^= getInput(i);
            }
            return f;
        }

        /// <summary>
        /// Gets the type ID
        /// </summary>
        public override int GetTypeId()
        {
            return 154;
        }
    }
}
