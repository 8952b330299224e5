/*
 * Reads two signed 16-bit values as X then Y.
 */
using System.IO;

namespace Headers {
	sealed class CoordinatePair {

		public int X;
		public int Y;

		public CoordinatePair(BinaryReader content) {

			this.X = content.ReadInt16();
			this.Y = content.ReadInt16(); 
		
		}
	}
}
