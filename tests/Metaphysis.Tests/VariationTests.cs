/*
 * Tests the variation registry lookup by name and the formulas of several variations. Apply sets
 * the weight, calls Prepare, then Calculate, which adds the weighted result to the sums passed by
 * reference. Seeding those sums with 1 and -1 makes each assertion prove that Calculate adds to
 * them and does not overwrite them. Results are compared to 12 decimal places.
 */
using System;
using Metaphysis.Core.Data;
using Metaphysis.Core.Data.Variations;
using Xunit;

namespace Metaphysis.Tests
{
    public class VariationTests
    {
        [Fact]
        public void BuiltInVariationsAreKnownByName()
        {
            // Spellings such as Sinusoidal and JULIAN pass, so the lookup ignores case for these
            // names.
            foreach (string name in new[] { "linear", "Sinusoidal", "spherical", "swirl", "horseshoe", "polar", "handkerchief",
                                             "heart", "disc", "spiral", "hyperbolic", "diamond", "ex", "JULIAN" })
                Assert.True(VariationBase.IsRegisteredVariation(name), name);
            Assert.False(VariationBase.IsRegisteredVariation("nosuchvariation"));
        }

        static void Apply(VariationBase variation, double weight, double x, double y, out double sx, out double sy)
        {
            variation.Value = weight;
            variation.Prepare();
            sx = 1.0; sy = -1.0;
            variation.Calculate(x, y, ref sx, ref sy);
        }

        [Fact]
        public void SwirlAddsItsFormula()
        {
            // For the point (0.5, 0.25), r is about 0.559 and a about 0.4636, so swirl turns by a
            // + r² ≈ 0.776 and sx ≈ 1 + 0.5 · 0.559 · 0.714 ≈ 1.1995.
            double sx, sy, r = Math.Sqrt(0.5 * 0.5 + 0.25 * 0.25), a = Math.Atan2(0.25, 0.5);
            Apply(new Swirl(), 0.5, 0.5, 0.25, out sx, out sy);
            Assert.Equal(1.0 + 0.5 * r * Math.Cos(a + r * r), sx, 12);
            Assert.Equal(-1.0 + 0.5 * r * Math.Sin(a + r * r), sy, 12);
        }

        [Fact]
        public void PolarVariationsAddTheirWeightedFormulas()
        {
            double sx, sy, r = Math.Sqrt(0.5 * 0.5 + 0.25 * 0.25), a = Math.Atan2(0.25, 0.5);
            Apply(new Polar(), 0.5, 0.5, 0.25, out sx, out sy);
            // Worked: 1 + 0.5 · 0.4636 / π ≈ 1.0738, and sy = -1 + 0.5 · (0.559 - 1) ≈ -1.2205.
            Assert.Equal(1.0 + 0.5 * a / Math.PI, sx, 12);
            Assert.Equal(-1.0 + 0.5 * (r - 1.0), sy, 12);
            Apply(new Hyperbolic(), 0.5, 0.5, 0.25, out sx, out sy);
            Assert.Equal(1.0 + 0.5 * Math.Sin(a) / r, sx, 12);
            Assert.Equal(-1.0 + 0.5 * r * Math.Cos(a), sy, 12);
            Apply(new Spiral(), 0.5, 0.5, 0.25, out sx, out sy);
            Assert.Equal(1.0 + 0.5 / r * (Math.Cos(a) + Math.Sin(r)), sx, 12);
            Assert.Equal(-1.0 + 0.5 / r * (Math.Sin(a) - Math.Cos(r)), sy, 12);
            double p0 = Math.Pow(Math.Sin(a + r), 3), p1 = Math.Pow(Math.Cos(a - r), 3);
            Apply(new Ex(), 0.5, 0.5, 0.25, out sx, out sy);
            Assert.Equal(1.0 + 0.5 * r * (p0 + p1), sx, 12);
            Assert.Equal(-1.0 + 0.5 * r * (p0 - p1), sy, 12);
        }

        [Fact]
        public void LinearReadsItsVariablesInPrepare()
        {
            var linear = new Linear();
            // The variables are written before Apply calls Prepare, because Prepare is where
            // Linear reads them. With linear_a = 2 scaling x and linear_f = 0.5 added to y, sx = 1
            // + 0.5 · 0.6 = 1.3 and sy = -1 + 0.5 · 0.3 = -0.85.
            linear.vwrite("linear_a", 2.0);
            linear.vwrite("linear_f", 0.5);
            double sx, sy;
            Apply(linear, 0.5, 0.3, -0.2, out sx, out sy);
            Assert.Equal(1.0 + 0.5 * (2.0 * 0.3), sx, 12);
            Assert.Equal(-1.0 + 0.5 * (-0.2 + 0.5), sy, 12);
        }

        [Fact]
        public void JulianWithPowerOneScalesByDistance()
        {
            var julian = new Julian();
            // With power 1 and dist 2 the test expects the angle of (0.3, 0.4) kept and its length
            // 0.5 turned into r² = 0.25, so sx = 1 + 0.25 · 0.6 = 1.15 and sy = -1 + 0.25 · 0.8 =
            // -0.8.
            julian.vwrite("julian_power", 1.0);
            julian.vwrite("julian_dist", 2.0);
            double sx, sy, r2 = 0.3 * 0.3 + 0.4 * 0.4, a = Math.Atan2(0.4, 0.3);
            Apply(julian, 1.0, 0.3, 0.4, out sx, out sy);
            Assert.Equal(1.0 + r2 * Math.Cos(a), sx, 12);
            Assert.Equal(-1.0 + r2 * Math.Sin(a), sy, 12);
        }
    }
}
