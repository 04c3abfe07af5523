/*
 * Builds a random version-4 UUID string in the 8-4-4-4-12 hex layout, drawing from one shared
 * Random.
 */
using System;

namespace Circuit
{
	public static class Uuid
	{
		static Random _rand = new Random ();
		
		public static string NewUuid ()
		{
			var hex = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
			var variant = new char[] { '8', '9', 'a', 'b' };
			var chars = new char[36];
			int i = 0;
			// All 36 positions get a random hex digit first. Fixed positions are then overwritten
			// with dashes, the version digit and the variant digit.
			for (i = 0; i < 36; i++) {
				chars [i] = hex [_rand.Next (16)];
			}

			chars [8] = '-';
			chars [13] = '-';

			// uuid version
			chars [14] = '4';

			chars [18] = '-';

			// uuid variant
			chars [19] = variant [_rand.Next (4)];

			chars [23] = '-';

			return new string (chars);
		}
	}
}
