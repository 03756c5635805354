using System;
using System.Windows.Media;

namespace Metaphysis.Frontend.MainApplication.Helpers
{
	#region Hue Luminance Saturation (HLS) color space converstion routines
	/// <summary>
	/// Color conversion methods
	/// </summary>
	internal static class HLSColor
	{
		/// <summary>
		/// Convert an RGB color to HLS
		/// </summary>
		/// <param name="input">Input color</param>
		/// <param name="hue">Output Hue value</param>
		/// <param name="luminance">Output Luminance</param>
		/// <param name="saturation">Output Saturation</param>
		public static void HLSFromRGBColor(Color input, out double hue, out double luminance, out double saturation)
		{
			byte r = input.R;
			byte g = input.G;
			byte b = input.B;

			byte minVal = Math.Min(r, Math.Min(g, b));
			byte maxVal = Math.Max(r, Math.Max(g, b));
			double sum = maxVal - minVal;
			double diff = maxVal + minVal;

			luminance = (diff) / (255 * 2);

			// Greys return early, which also keeps the deltas from dividing by zero.
			if (maxVal == minVal)
			{
				saturation = 0.0;
				hue = 0.0;
				return;
			}

			double rDelta = (maxVal - r)/sum;
			double gDelta = (maxVal - g)/sum;
			double bDelta = (maxVal - b)/sum;

			if (luminance <= 0.5)
				saturation = sum / diff;
			else
				saturation = sum / (255 * 2 - diff);

			hue = 0.0;
			// These are separate ifs, so when channels tie for the maximum, blue wins over green
			// and green wins over red.
			if (r == maxVal)
				hue = 60.0 * (6.0 + bDelta - gDelta);
			if (g == maxVal)
				hue = 60.0 * (2.0 + rDelta - bDelta);
			if (b == maxVal)
				hue = 60.0 * (4.0 + gDelta - rDelta);
			if (hue > 360)
				hue = hue - 360;
		}

		/// <summary>
		/// Convert hue/lum/sat values back to a regular RGB color
		/// </summary>
		/// <param name="output">Output color</param>
		/// <param name="hue">Input Hue value</param>
		/// <param name="luminance">Input Luminance</param>
		/// <param name="saturation">Input Saturation</param>
		public static void RGBColorFromHLS(out Color output, double hue, double luminance, double saturation)
		{
			byte r, g, b;

			// The byte cast truncates: luminance 0.5 gives 127.
			if (saturation == 0.0)
			{
				r = (byte)(luminance * 255.0);
				g = r;
				b = r;
			}
			else
			{
				double rm1, rm2;

				if (luminance <= 0.5)
					rm2 = luminance + luminance * saturation;
				else
					rm2 = luminance + saturation - luminance * saturation;

				// rm1 and rm2 are the low and high channel levels. The channels are sampled 120
				// degrees apart.
				rm1 = 2.0 * luminance - rm2;
				r = GetColorByte(rm1, rm2, hue + 120.0);
				g = GetColorByte(rm1, rm2, hue);
				b = GetColorByte(rm1, rm2, hue - 120.0);
			}

			output = Color.FromArgb(255, r, g, b);
		}

		/// <summary>
		/// Add a value to the Hue on a color
		/// </summary>
		/// <param name="color">Modified color</param>
		/// <param name="delta">Delta to change by (0.0 - 1.0)</param>
		public static void AddHue(ref Color color, double delta)
		{
			double hue;
			double lum;
			double sat;
			HLSFromRGBColor(color, out hue, out lum, out sat);

			// Delta is a fraction of a full turn: 0.25 adds 90 degrees. The hue is wrapped only
			// once.
			hue += delta * 360.0;
			if (hue < 0.0)
			{
				hue = 360 + hue;
			}
			else if (hue > 360.0)
			{
				hue = hue - 360.0;
			}

			RGBColorFromHLS(out color, hue, lum, sat);
		}
		/// <summary>
		/// Add a value to the Saturation on a color
		/// </summary>
		/// <param name="color">Modified color</param>
		/// <param name="delta">Delta to change by (0.0 - 1.0)</param>
		public static void AddSat(ref Color color, double delta)
		{
			double hue;
			double lum;
			double sat;
			HLSFromRGBColor(color, out hue, out lum, out sat);

			sat += delta;
			// Saturation is clamped to 0–1.
			if (sat < 0.0)
				sat = 0.0;
			else if (sat > 1.0)
				sat = 1.0;

			RGBColorFromHLS(out color, hue, lum, sat);
		}

		/// <summary>
		/// Add a value to the Luminance on a color
		/// </summary>
		/// <param name="color">Modified color</param>
		/// <param name="delta">Delta to change by (0.0 - 1.0)</param>
		public static void AddLum(ref Color color, double delta)
		{
			double hue;
			double lum;
			double sat;
			HLSFromRGBColor(color, out hue, out lum, out sat);

			lum += delta;
			// Luminance is clamped to 0–1.
			if (lum < 0)
				lum = 0.0;
			else if (lum > 1.0)
				lum = 1.0;

			RGBColorFromHLS(out color, hue, lum, sat);
		}

		/// <summary>
		/// Generate a color from a hue ranging from 0 - 360
		/// </summary>
		private static byte GetColorByte(double rm1, double rm2, double rh)
		{
			// Wraps by at most one turn.
			if (rh > 360.0)
				rh -= 360.0;
			else if (rh < 0.0)
				rh += 360.0;

			// The level ramps from rm1 up to rm2 over 0–60 degrees, stays at rm2 until 180, ramps
			// back down by 240 and stays at rm1 beyond that. With rm1 0 and rm2 1, a hue of 30
			// gives 0.5.
			if (rh < 60.0)
				rm1 = rm1 + (rm2 - rm1) * rh / 60.0;
			else if (rh < 180.0)
				rm1 = rm2;
			else if (rh < 240.0)
				rm1 = rm1 + (rm2 - rm1) * (240.0 - rh) / 60.0;

			// Truncates, so a level of 0.5 gives 127.
			return (byte)(rm1 * 255);
		}
	}
	#endregion
}
