/*
 * Holds one progress snapshot for a merge: a status line, step and total pairs for the current
 * item and for the whole job, and a flag.
 */
using System;

namespace PS3Merge
{
    class MergeFileTaskProgress 
    {
        public String StateLine = string.Empty;
        public double GeneralStep = 0;
        public double GeneralTotal = 0;
        public double SingleStep = 0;
        public double SingleTotal = 0;
        public MergeFileTaskProgressFlag Flag = MergeFileTaskProgressFlag.None;

        /// <summary>
        /// Arguments take the single pair before the general pair, the reverse of the field order,
        /// so callers must not swap them.
        /// </summary>
        public MergeFileTaskProgress(String stateLine, double singleStep, double singleTotal, double generalStep, double generalTotal, MergeFileTaskProgressFlag flag)
        {
            this.StateLine = stateLine;
            this.SingleStep = singleStep;
            this.SingleTotal = singleTotal;
            this.GeneralStep = generalStep;
            this.GeneralTotal = generalTotal;
            this.Flag = flag;
        }
    }
}
