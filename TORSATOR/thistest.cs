/*
 * Plain data holder with one string and two integers.
 */
namespace TORSATOR
{
    public class thistest
    {
        /// <summary>
        /// Stays null until assigned, since the constructor leaves it unset.
        /// </summary>
        public string add;
        public int value1 = 3;
        public int value2 = 3;

        public thistest()
        {
        }
    }
}
