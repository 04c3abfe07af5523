/*
 * Detects level crossings in a stream of samples: each Sample compares the value with Level
 * against the previous sample and sets IsTriggered on the chosen edge; Reset clears history so the
 * next sample never triggers.
 */
namespace Circuit
{
	public class ScopeTrigger
	{
		int _numSamples;
		bool _below;

		public ScopeTrigger()
		{
			Reset();
		}

		public double Level { get; set; }
		public ScopeTriggerEvent Event { get; set; }
		public bool IsTriggered { get; private set; }

		public void Reset()
		{
			_numSamples = 0;
			_below = false;
		}

		public void Sample(double val)
		{
			++_numSamples;
			// A value equal to Level counts as not below, so reaching Level exactly from below is
			// a rising edge.
			var below = val < Level;
			if (_numSamples > 1)  {
				switch (Event) {
					case ScopeTriggerEvent.RisingEdge:
						IsTriggered = !below && _below;
						break;
					case ScopeTriggerEvent.FallingEdge:
						IsTriggered = below && !_below;
						break;
					default:
						IsTriggered = false;
						break;
				}
			} else {
				IsTriggered = false;
			}
			_below = below;
		}
	}
}
