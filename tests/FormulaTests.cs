/*
 * Checks the formula compiler end to end: a list of formula texts is compiled in one call, the
 * result is applied to Formula objects, and each formula is executed over fixed x, y, z and t
 * samples with an offset. The tests cover the scaling and offset of results, the channel flags
 * each formula reports, the index reported for a failing formula, and the cot and acot functions.
 */
using System;
using System.Linq;
using Albeno.Net.Streaming;
using IDS.Views.Operation.Mathematics;
using Xunit;

namespace IDS.Tests
{
    public class FormulaTests
    {
        /// <summary>
        /// The expected values below show that x, y and z samples are divided by 1000 and t samples
        /// by 1,000,000. For example, x = 1000 with offset 0.5 gives 1.5.
        /// </summary>
        private static readonly long[] X = { 1000, -2500 };
        private static readonly long[] Y = { 3000, 500 };
        private static readonly long[] Z = { 0, 1570 };
        private static readonly long[] T = { 2000000, 4500000 };

        /// <summary>
        /// Runs the formula over both samples and returns one result per sample.
        /// </summary>
        private static double[] Run(Formula formula, double offset)
        {
            var result = new double[X.Length];
            formula.Execute(X, Y, Z, T, result, result.Length, offset);
            return result;
        }

        [Fact]
        public void CompiledFormulasComputeScaledValuesPlusOffsetAndReportTheirChannels()
        {
            var formulas = new[] { "x", "2*y + sin(z)", "t" }.Select(x => new Formula { Value = x }).ToList();

            var result = FormulaCompiler.Compile(formulas.Select(x => x.Value));
            Assert.False(result.IsError, result.ErrorText);
            result.Apply(formulas);

            Assert.Equal(new[] { 1.5, -2.0 }, Run(formulas[0], 0.5));
            var second = Run(formulas[1], 0);
            Assert.Equal(6.0, second[0], 12);
            // For the second sample this is 2 × 500/1000 + sin(1570/1000), which is 1 + sin(1.57).
            Assert.Equal(1.0 + Math.Sin(1.57), second[1], 12);
            // t = 2,000,000 and 4,500,000 scale to 2 and 3.5, and the offset of −1 gives 1 and 2.5
            // less... that is, 1.0 and 3.5 from 2 and 4.5 after scaling.
            Assert.Equal(new[] { 1.0, 3.5 }, Run(formulas[2], -1));
            Assert.Equal(ChannelType.SensorPosition1, formulas[0].UsedChannelTypes);
            Assert.Equal(ChannelType.SensorPosition2 | ChannelType.SensorPosition3, formulas[1].UsedChannelTypes);
            // t maps to no channel flag, so a formula of t alone reports None.
            Assert.Equal(ChannelType.None, formulas[2].UsedChannelTypes);
        }

        [Theory]
        [InlineData("x + foo")] // unknown name: the tokenizer's path
        [InlineData("x +* )")] // C# error: the compiler's path
        public void AFailingFormulaIsReportedByItsIndex(string failing)
        {
            var result = FormulaCompiler.Compile(new[] { "x", "y", failing, "z" });

            Assert.True(result.IsError);
            // Index 2 is the failing text's position in the list, even though x and y before it
            // are valid.
            Assert.Equal(2, result.Index);
            Assert.False(string.IsNullOrEmpty(result.ErrorText));
        }

        [Fact]
        public void CotAndAcotAreWholeTermsInAnExpression()
        {
            var formulas = new[] { "acot(1)", "2/cot(pi/3)" }.Select(x => new Formula { Value = x }).ToList();
            FormulaCompiler.Compile(formulas.Select(x => x.Value)).Apply(formulas);

            Assert.Equal(Math.PI / 4, Run(formulas[0], 0)[0], 12);
            // 2/cot(π/3) equals 2·tan(π/3) only if cot(π/3) is evaluated as one operand of the
            // division.
            Assert.Equal(2 * Math.Tan(Math.PI / 3), Run(formulas[1], 0)[0], 12);
        }
    }
}
