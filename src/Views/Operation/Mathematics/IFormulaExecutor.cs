namespace IDS.Views.Operation.Mathematics
{
    /// <summary>
    /// Implemented by the class that FormulaCompiler generates: runs the formula at functionIndex over the first length
    /// samples.
    /// </summary>
    public interface IFormulaExecutor
    {
        void Execute(int functionIndex, long[] x, long[] y, long[] z, long[] t, double[] destinationArray, int length, double offset);
    }
}
