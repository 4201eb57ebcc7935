using System;

namespace SelroBex
{
	public class RandomHelper
	{
		Random random = new Random();

		// integer in [0, n)
		public int randI(int n)
		{
			return random.Next(n);
		}

		// float in [0, x)
		public float randF(float x)
		{
			return (float)(random.NextDouble() * x);
		}
	}
}
