/*
 * Orders doubles in descending order, so larger values sort first.
 */
using System.Collections.Generic;

namespace BririRo
{
    public class SpeedComparer : IComparer<double>
    {
        public int Compare(double X, double Y)
        {
            // NaN compares equal to everything here, which yields zero.
            if (X > Y)
                return -1;
            else if (X < Y)
                return 1;
            else
                return 0;
        }
    }
}
