using System;
using System.Collections.Generic;
using Metaphysis.Core.Data;

namespace Metaphysis.Core.Renderer
{
    public sealed partial class ManagedRenderer
    {
        #region Loading flame data
        /// <summary>
        /// Copies the current layer into the arrays one rendering thread iterates over. Matrices
        /// are stored as A, B, C, D, E, F. Every thread gets its own variation instances, carrying
        /// the transform's weights and variables and prepared before use, so the loop shares no
        /// variation state with other threads or with the editor.
        /// </summary>
        private void LoadFlameDataIntoMemory(out double[,] coefs, out double[,] postCoefs, out double[] finalCoefs, out double[] finalPostCoefs,
                                             out double[] transformColors, out double[] symmetry, out int[] numvars, out CalculationCallback[,] varnumProc,
                                             out int finalVariationsCount, out CalculationCallback[] finalvarnumProc, out double[,] finalPreVars,
                                             out double[] cprob, out double[] prob, out int colorCount, out byte[,] colors, out double colorShift)
        {
            int count = _currentLayer.Transforms.Count;
            CalculationCallback[][] callbacks = new CalculationCallback[count][];
            int maxVariations = 0;
            double weightSum = 0;
            for (int i = 0; i < count; i++)
            {
                callbacks[i] = PrepareVariations(_currentLayer.Transforms[i]);
                maxVariations = Math.Max(maxVariations, callbacks[i].Length);
                weightSum += _currentLayer.Transforms[i].Weight;
            }

            coefs = new double[count, 6];
            postCoefs = new double[count, 6];
            transformColors = new double[count];
            symmetry = new double[count];
            numvars = new int[count];
            varnumProc = new CalculationCallback[count, maxVariations];
            cprob = new double[count];
            prob = new double[count];

            double weightSoFar = 0;
            for (int i = 0; i < count; i++)
            {
                TransformObject transform = _currentLayer.Transforms[i];
                double[] pre = CoefficientsOf(transform.Transform);
                double[] post = CoefficientsOf(transform.PostTransform);
                for (int c = 0; c < 6; c++)
                {
                    coefs[i, c] = pre[c];
                    postCoefs[i, c] = post[c];
                }
                transformColors[i] = transform.Color;
                symmetry[i] = transform.Symmetry;
                // The opacity is the chance that a point of this transform is plotted.
                prob[i] = transform.Opacity;
                weightSoFar += transform.Weight;
                cprob[i] = weightSum > 0 ? weightSoFar / weightSum : 0;
                numvars[i] = callbacks[i].Length;
                for (int v = 0; v < callbacks[i].Length; v++)
                    varnumProc[i, v] = callbacks[i][v];
            }

            // A disabled final transform lets the point pass unchanged: identity matrices and no
            // variations.
            TransformObject final = _currentLayer.FinalTransform;
            bool finalEnabled = (bool)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.EnableFinalTransformProperty, _threadDispatcher);
            if (finalEnabled && final != null)
            {
                finalCoefs = CoefficientsOf(final.Transform);
                finalPostCoefs = CoefficientsOf(final.PostTransform);
                finalvarnumProc = PrepareVariations(final);
            }
            else
            {
                finalCoefs = new double[] { 1, 0, 0, 0, 1, 0 };
                finalPostCoefs = new double[] { 1, 0, 0, 0, 1, 0 };
                finalvarnumProc = new CalculationCallback[0];
            }
            finalVariationsCount = finalvarnumProc.Length;
            // The final transform has no pre-variations in the layer data.
            finalPreVars = new double[0, 0];

            MetaphysisColorMap colorMap = _currentLayer.ColorMap;
            colorCount = colorMap.Count;
            // A layer without a palette (a new blank flame's) plots black.
            colors = new byte[Math.Max(colorCount, 1), 3];
            for (int i = 0; i < colorCount; i++)
            {
                colors[i, 0] = colorMap[i].R;
                colors[i, 1] = colorMap[i].G;
                colors[i, 2] = colorMap[i].B;
            }
            // The gradient editor shifts the palette itself, so the layer carries no shift.
            colorShift = 0.0;
        }

        private static double[] CoefficientsOf(TransformMatrix matrix)
        {
            return new double[] { matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F };
        }

        /// <summary>
        /// New instances of the transform's variations with its weights and variable values, each
        /// prepared, in the transform's order.
        /// </summary>
        private static CalculationCallback[] PrepareVariations(TransformObject transform)
        {
            List<CalculationCallback> callbacks = new List<CalculationCallback>();
            foreach (VariationBase source in transform.Variations)
            {
                VariationBase variation = VariationBase.InstanceFromName(VariationBase.NameOf(source));
                variation.Value = source.Value;
                foreach (string variable in TransformObject.PossibleVariables)
                    if (variation.HasVariable(variable))
                        variation.vwrite(variable, transform.VariableValueByName(variable));
                variation.Prepare();
                callbacks.Add(variation.Calculate);
            }
            return callbacks.ToArray();
        }
        #endregion
    }
}
